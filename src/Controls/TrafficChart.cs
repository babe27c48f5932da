using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace NetLens.Controls;

/// <summary>
/// The traffic over time as a filled line, one value a second, stretched over the control's size. The
/// top of the scale is the largest value, labelled through <see cref="FormatValue"/>.
/// </summary>
public sealed class TrafficChart : FrameworkElement
{
    private static readonly CultureInfo Sv = CultureInfo.GetCultureInfo("sv-SE");

    /// <summary>One value a second; each assignment redraws the chart.</summary>
    public IReadOnlyList<double> Values
    {
        get;
        set { field = value; InvalidateVisual(); }
    } = [];

    /// <summary>Turns the top value into its label, such as "1,2 Mbit/s".</summary>
    public Func<double, string> FormatValue { get; set; } = v => v.ToString("N0", Sv);

    protected override void OnRender(DrawingContext dc)
    {
        if (Values.Count == 0) return;

        double width = ActualWidth, height = ActualHeight;
        // The floor of 1 keeps a series of zeros on the bottom line instead of dividing by zero.
        double max = Math.Max(1, Values.Max());
        // A single value is drawn as a level line over the whole width.
        double step = Values.Count > 1 ? width / (Values.Count - 1) : width;

        var area = new StreamGeometry();
        var line = new StreamGeometry();
        using (var areaContext = area.Open())
        using (var lineContext = line.Open())
        {
            areaContext.BeginFigure(new Point(0, height), true, true);
            for (int i = 0; i < Math.Max(2, Values.Count); i++)
            {
                var point = new Point(i * step, height - Values[Math.Min(i, Values.Count - 1)] / max * height);
                areaContext.LineTo(point, false, false);
                if (i == 0) lineContext.BeginFigure(point, false, false);
                else lineContext.LineTo(point, true, true);
            }
            areaContext.LineTo(new Point(width, height), false, false);
        }

        var accent = (Brush)FindResource("AccentBrush");
        dc.DrawRectangle((Brush)FindResource("SurfaceBrush"), new Pen((Brush)FindResource("Surface2Brush"), 1), new Rect(RenderSize));
        dc.DrawGeometry((Brush)FindResource("AccentTintBrush"), null, area);
        dc.DrawGeometry(null, new Pen(accent, 1.5), line);

        var label = new FormattedText(FormatValue(max), Sv, FlowDirection.LeftToRight,
            new Typeface(TextElement.GetFontFamily(this), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
            TextElement.GetFontSize(this), (Brush)FindResource("MutedBrush"), VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(label, new Point(4, 2));
    }
}

using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace NetLens.Controls;

/// <summary>
/// A packet's bytes, 16 a line: the offset, the bytes in hex and the same bytes as text. The selected
/// bytes are highlighted in both columns, and a click on a byte reports its offset.
/// </summary>
public sealed class HexView : FrameworkElement
{
    private const int BytesPerLine = 16;

    public byte[]? Data
    {
        get;
        set { field = value; InvalidateMeasure(); InvalidateVisual(); }
    }

    public int SelectionStart
    {
        get;
        set { field = value; InvalidateVisual(); }
    }

    /// <summary>0 means no selection.</summary>
    public int SelectionLength
    {
        get;
        set { field = value; InvalidateVisual(); }
    }

    /// <summary>Raised with the offset of the byte that was clicked, in either column.</summary>
    public event Action<int>? ByteClicked;

    /// <summary>Digits of the offset column: 4, or more for data over 64 kB.</summary>
    private int OffsetDigits => Math.Max(4, ((Data?.Length ?? 1) - 1).ToString("X").Length);

    /// <summary>The first character of the hex column (after the offset and two spaces).</summary>
    private int HexColumn => OffsetDigits + 2;

    /// <summary>The first character of the text column (after 16 "xx " and one more space).</summary>
    private int TextColumn => HexColumn + BytesPerLine * 3 + 1;

    private int LineCount => ((Data?.Length ?? 0) + BytesPerLine - 1) / BytesPerLine;

    /// <summary>Text in the app's MonoFont at the inherited font size.</summary>
    private FormattedText Text(string text, Brush brush) =>
        new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface((FontFamily)FindResource("MonoFont"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
            TextElement.GetFontSize(this), brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <summary>The width of one character and the height of one line.</summary>
    private Size Cell
    {
        get
        {
            var sample = Text("0", Brushes.Black);
            return new Size(sample.WidthIncludingTrailingWhitespace, sample.Height);
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        if (Data is null) return new Size();
        var cell = Cell;
        return new Size((TextColumn + BytesPerLine) * cell.Width, LineCount * cell.Height);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // A transparent background so that clicks between the characters reach the control.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        if (Data is not { } data) return;

        var cell = Cell;
        var highlight = (Brush)FindResource("AccentTintBrush");
        var muted = (Brush)FindResource("MutedBrush");
        var foreground = TextElement.GetForeground(this);

        for (int line = 0; line < LineCount; line++)
        {
            int start = line * BytesPerLine;
            int count = Math.Min(BytesPerLine, data.Length - start);
            double y = line * cell.Height;

            var hex = new StringBuilder();
            var text = new StringBuilder();
            for (int i = 0; i < count; i++)
            {
                byte b = data[start + i];
                hex.Append(b.ToString("X2")).Append(' ');
                text.Append(b is >= 0x20 and < 0x7F ? (char)b : '.');

                if (start + i >= SelectionStart && start + i < SelectionStart + SelectionLength)
                {
                    dc.DrawRectangle(highlight, null, new Rect((HexColumn + i * 3) * cell.Width, y, 2 * cell.Width, cell.Height));
                    dc.DrawRectangle(highlight, null, new Rect((TextColumn + i) * cell.Width, y, cell.Width, cell.Height));
                }
            }

            dc.DrawText(Text(start.ToString("X" + OffsetDigits), muted), new Point(0, y));
            dc.DrawText(Text(hex.ToString(), foreground), new Point(HexColumn * cell.Width, y));
            dc.DrawText(Text(text.ToString(), foreground), new Point(TextColumn * cell.Width, y));
        }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        if (Data is null) return;

        var cell = Cell;
        var point = e.GetPosition(this);
        int column = (int)(point.X / cell.Width);
        // In the hex column the space after a byte counts as part of it.
        int index = column >= HexColumn && column < HexColumn + BytesPerLine * 3 ? (column - HexColumn) / 3
            : column >= TextColumn && column < TextColumn + BytesPerLine ? column - TextColumn
            : -1;
        int offset = (int)(point.Y / cell.Height) * BytesPerLine + index;
        if (index >= 0 && offset < Data.Length) ByteClicked?.Invoke(offset);
    }

    /// <summary>Scrolls the enclosing ScrollViewer so that the selected lines show.</summary>
    public void ScrollToSelection()
    {
        if (Data is null || SelectionLength <= 0) return;
        var cell = Cell;
        int first = SelectionStart / BytesPerLine;
        int last = (SelectionStart + SelectionLength - 1) / BytesPerLine;
        BringIntoView(new Rect(0, first * cell.Height, (TextColumn + BytesPerLine) * cell.Width, (last - first + 1) * cell.Height));
    }
}

using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NetLens.Infrastructure;

/// <summary>Programs' icons from the Windows shell, cached per path.</summary>
public static class FileIcons
{
    private const uint SHGFI_ICON = 0x100, SHGFI_USEFILEATTRIBUTES = 0x10, FILE_ATTRIBUTE_NORMAL = 0x80;

    private static readonly Dictionary<string, ImageSource> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static ImageSource? _plain;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public nint hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SHGetFileInfo(string path, uint attributes, ref SHFILEINFO info, uint size, uint flags);
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);

    /// <summary>
    /// The icon of the program at <paramref name="exePath"/>; the plain program icon when the path is
    /// null or its icon can't be read.
    /// </summary>
    public static ImageSource For(string? exePath)
    {
        if (exePath is null) return Plain;
        if (!Cache.TryGetValue(exePath, out var icon))
            Cache[exePath] = icon = Load(exePath, 0) ?? Plain;
        return icon;
    }

    /// <summary>
    /// Windows' icon for any .exe (asked by its extension only), or an empty square if even that fails.
    /// </summary>
    private static ImageSource Plain => _plain ??= Load(".exe", SHGFI_USEFILEATTRIBUTES)
        ?? new DrawingImage(new GeometryDrawing(Brushes.LightGray, null, new RectangleGeometry(new Rect(0, 0, 32, 32), 4, 4)));

    /// <summary>The shell's large icon for a path as a frozen image; null on any failure.</summary>
    private static ImageSource? Load(string path, uint flags)
    {
        try
        {
            var info = new SHFILEINFO();
            if (SHGetFileInfo(path, FILE_ATTRIBUTE_NORMAL, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(), SHGFI_ICON | flags) == 0
                || info.hIcon == 0)
                return null;
            try
            {
                var image = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                image.Freeze();
                return image;
            }
            finally { DestroyIcon(info.hIcon); }
        }
        catch { return null; }
    }
}

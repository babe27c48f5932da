using System.Reflection;
using System.Runtime.InteropServices;

namespace NetLens.Infrastructure;

/// <summary>The program's name, version and where it keeps its files.</summary>
public static class AppInfo
{
    private static readonly Assembly Asm = typeof(AppInfo).Assembly;

    public const string Name = "NetLens";

    /// <summary>Major.minor.patch, as CHANGELOG.md's headings write it.</summary>
    public static string Version { get; } = (Asm.GetName().Version ?? new System.Version(1, 0, 0)).ToString(3);

    /// <summary>When the program file was built (local time).</summary>
    public static System.DateTime BuildDate =>
        Asm.Location.Length > 0 ? File.GetLastWriteTime(Asm.Location) : File.GetLastWriteTime(System.Environment.ProcessPath ?? "");

    public static string Description { get; } =
        Asm.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description ?? "";

    public static string Runtime => $"{RuntimeInformation.FrameworkDescription}, {RuntimeInformation.OSDescription} ({RuntimeInformation.ProcessArchitecture})";

    public static string Copyright { get; } =
        Asm.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";

    /// <summary>The per-user folder of settings, known devices, the vendor cache and TLS keys; created when asked for.</summary>
    public static string DataFolder
    {
        get
        {
            string dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), Name);
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}

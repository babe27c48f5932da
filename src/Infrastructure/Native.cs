using System.Diagnostics;

namespace NetLens.Infrastructure;

/// <summary>Hands things to the operating system's shell.</summary>
public static class Native
{
    /// <summary>Opens a web address in the browser, or a folder in Explorer; a failure is ignored.</summary>
    public static void Open(string target)
    {
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); } catch { }
    }
}

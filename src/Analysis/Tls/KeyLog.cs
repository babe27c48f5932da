using System.IO;
using NetLens.Services;

namespace NetLens.Analysis.Tls;

/// <summary>
/// Nycklar ur en keylog-fil – alltså rader med <c>SECRETNAMN  &lt;client_random&gt;  &lt;hemlighet&gt;</c>,
/// så som webbläsaren och curl skriver dem om miljövariabeln <c>SSLKEYLOGFILE</c> är satt. Med dem kan TLS-
/// trafiken dekrypteras även när nyckeln aldrig skickas.
/// Filen läses varje gång, för den håller på att fyllas på medan webbläsaren är öppen och man vill kunna
/// dekryptera det som händer NU.
/// </summary>
public sealed class KeyLog
{
    /// <summary>
    /// Keyed by client random in hex and compared without case, because Convert.ToHexString gives
    /// uppercase while files may hold lowercase. Inner keys are labels, compared exactly.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, byte[]>> _byRandom = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Counts distinct client randoms, not lines or secrets.
    /// </summary>
    public int Count => _byRandom.Count;

    /// <summary>Standardsökvägen för nyckelfilen i programmets datamapp.</summary>
    public static string DefaultPath => Path.Combine(NetLens.Infrastructure.AppInfo.DataFolder, "tls-nycklar.txt");

    /// <summary>
    /// Sökvägarna som läses: standardfilen, filen i inställningarna och de filer som SSLKEYLOGFILE pekar ut
    /// för processen, användaren och datorn.
    /// </summary>
    public static IEnumerable<string> Paths()
    {
        // Paths are compared without case, so a file named in both settings and SSLKEYLOGFILE is
        // read once.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { DefaultPath };
        if (!string.IsNullOrWhiteSpace(AppSettings.Current.KeyLogFile)) paths.Add(AppSettings.Current.KeyLogFile!.Trim());
        //External sslkeylog file that isn't the default created by this app
        foreach (var target in new[] { EnvironmentVariableTarget.Process, EnvironmentVariableTarget.User, EnvironmentVariableTarget.Machine })
        {
            // A target that cannot be read is ignored, so the other targets still count.
            try { var p = Environment.GetEnvironmentVariable("SSLKEYLOGFILE", target); if (!string.IsNullOrWhiteSpace(p)) paths.Add(p.Trim()); }
            catch { }
        }
        return paths;
    }

    /// <summary>Läser av alla kända sökvägar – dels filen NetLens hanterar själv, dels eventuella egna som standardmiljövariabeln SSLKEYLOGFILE pekar ut.</summary>
    public static KeyLog Load()
    {
        var log = new KeyLog();
        foreach (var path in Paths())
        {
            try
            {
                if (!File.Exists(path)) continue;
                // Sharing ReadWrite and Delete lets the file be read while a browser still has it
                // open for writing.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(fs);
                string? line;
                while ((line = reader.ReadLine()) is not null) log.Parse(line);
            }
            catch { }
        }
        return log;
    }

    private void Parse(string line)
    {
        if (line.Length < 20 || line[0] == '#') return;
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Fields are split on spaces only, and a line needs exactly three of them.
        if (parts.Length != 3) return;
        try
        {
            var secret = Convert.FromHexString(parts[2]);
            // A repeated label for the same random overwrites the earlier secret, so later lines
            // and later files win.
            if (!_byRandom.TryGetValue(parts[1], out var d)) _byRandom[parts[1]] = d = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            d[parts[0]] = secret;
        }
        catch (FormatException) { }
    }

    public byte[]? Get(byte[] clientRandom, string label)
        => _byRandom.TryGetValue(Convert.ToHexString(clientRandom), out var d) && d.TryGetValue(label, out var s) ? s : null;

    public bool Has(byte[] clientRandom) => _byRandom.ContainsKey(Convert.ToHexString(clientRandom));
}

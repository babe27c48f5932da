using System.Text.Json;

namespace NetLens.Devices;

/// <summary>
/// The names the user gave devices, by MAC address, kept in a JSON file that the maker's other
/// programs read and write too. Another program's write is picked up by a
/// file watcher.
/// </summary>
public sealed class SharedNames
{
    /// <summary>The shared file: a folder of its own under the user's application data, not NetLens' own folder.</summary>
    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ralrodex", "enhetsnamn.json");

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly object _writeLock = new();
    /// <summary>Replaced whole on every change and never edited, so readers on any thread need no lock.</summary>
    private volatile Dictionary<string, string> _names;
    private readonly FileSystemWatcher? _watcher;

    /// <summary>Raised when the names change, on the thread that changed them (a watcher thread for another program's write).</summary>
    public event Action? Changed;

    public SharedNames()
    {
        _names = LoadOrNull() ?? [];
        try
        {
            var dir = Path.GetDirectoryName(FilePath)!;
            // The watcher needs the folder to exist.
            Directory.CreateDirectory(dir);
            _watcher = new FileSystemWatcher(dir, Path.GetFileName(FilePath))
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size
            };
            _watcher.Changed += (_, _) => Reload();
            _watcher.Created += (_, _) => Reload();
            _watcher.Deleted += (_, _) => Reload();
            _watcher.Renamed += (_, _) => Reload();
            _watcher.EnableRaisingEvents = true;
        }
        catch
        {
            // Without a watcher the names still work; other programs' changes show after a restart.
            _watcher = null;
        }
    }

    /// <summary>The user's name for the device, or null.</summary>
    public string? Get(string mac) => _names.TryGetValue(Key(mac), out var name) ? name : null;

    /// <summary>Sets the user's name for the device and writes the file; an empty name removes it.</summary>
    public void Set(string mac, string name)
    {
        lock (_writeLock)
        {
            var names = new Dictionary<string, string>(_names);
            if (string.IsNullOrWhiteSpace(name)) names.Remove(Key(mac));
            else names[Key(mac)] = name.Trim();
            _names = names;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(names, Json));
            }
            catch { /* the name is kept in memory for this session */ }
        }
        Changed?.Invoke();
    }

    private void Reload()
    {
        // While another program is still writing the file, LoadOrNull fails and keeps nothing; that
        // program's next write event reloads again.
        var names = LoadOrNull();
        if (names is null) return;
        _names = names;
        Changed?.Invoke();
    }

    /// <summary>The file's names, an empty set when there is no file, or null when it can't be read.</summary>
    private static Dictionary<string, string>? LoadOrNull()
    {
        try
        {
            if (!File.Exists(FilePath)) return [];
            var names = new Dictionary<string, string>();
            // Other programs may write the MAC in another form ("AA-BB-…").
            foreach (var (mac, name) in JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? [])
                names[Key(mac)] = name;
            return names;
        }
        catch { return null; }
    }

    /// <summary>"AA-BB-CC-DD-EE-FF" and "aa:bb:cc:dd:ee:ff" are the same device.</summary>
    private static string Key(string mac) => mac.Replace('-', ':').ToLowerInvariant();
}

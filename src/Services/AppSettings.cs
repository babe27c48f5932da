/*
 * Keeps user preferences in a JSON file in the app data folder. They are loaded once into the
 * shared Current instance, and Save rewrites the whole file.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace NetLens.Services
{
    /// <summary>Small JSON file with remembered choices.</summary>
    public sealed class AppSettings
    {
        /// <summary>
        /// Moves path to the front of the recent list and saves at once. Matching ignores case, so
        /// a file appears only once. The list is capped at eight entries, so a ninth distinct path
        /// drops the oldest.
        /// </summary>
        public void AddRecent(string path)
        {
            RecentFiles.RemoveAll(p => string.Equals(p, path, System.StringComparison.OrdinalIgnoreCase));
            RecentFiles.Insert(0, path);
            if (RecentFiles.Count > 8) RecentFiles.RemoveRange(8, RecentFiles.Count - 8);
            Save();
        }

        private static readonly string FilePath = Path.Combine(AppInfo.DataFolder, "settings.json");
        private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

        public static AppSettings Current { get; } = Load();

        public bool CheckForUpdates { get; set; } = true;
        public string UpdateUrl { get; set; } = "";
        public string SkippedVersion { get; set; } = "";
        public string LastDevice { get; set; } = "";
        public string LastFilter { get; set; } = "";
        public bool Promiscuous { get; set; } = true;
        public int MaxPackets { get; set; } = 500_000;
        public bool AutoScroll { get; set; } = true;
        public bool ShowNames { get; set; } = true;
        public bool OnlineVendorLookup { get; set; } = true;
        public string KeyLogFile { get; set; } = "";
        public List<string> SavedFilters { get; set; } = [];
        public string LastDisplayFilter { get; set; } = "";
        public List<string> RecentFiles { get; set; } = [];

        private static AppSettings Load()
        {
            // A missing, unreadable or malformed file, or a JSON null, yields default settings
            // instead of an exception.
            try { if (File.Exists(FilePath)) return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new(); }
            catch { }
            return new();
        }

        public void Save()
        {
            // Write failures are swallowed, so unsaved changes then live only in memory for this
            // session.
            try { File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json)); }
            catch { }
        }
    }
}

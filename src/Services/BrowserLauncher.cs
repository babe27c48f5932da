/*
 * Finds installed Chrome and Edge executables so a caller can pick one and pass it to Start. Start
 * launches that browser with its own profile folder. It gives the browser the shared TLS key log
 * path both as a command-line switch and as the SSLKEYLOGFILE environment variable. DeleteKeys
 * removes that same key log file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using NetLens.Analysis.Tls;

namespace NetLens.Services
{
    /// <summary>
    /// Hittar installerade Chromium-baserade webbläsare och startar dem med den gemensamma
    /// nyckelloggen, så att NetLens kan avkoda deras trafik.
    /// </summary>
    public static class BrowserLauncher
    {
        public sealed record Browser(string Name, string Path);

        /// <summary>En separat datamapp, så att vi kan starta detta fönster medan en riktig Chrome redan kör.</summary>
        public static string ProfileFolder
            => Path.Combine(AppInfo.DataFolder, "webblasarprofil");

        /// <summary>
        /// Returns at most one entry per browser, Chrome before Edge. Each entry uses the first
        /// candidate path that exists, and the App Paths registry entry is tried before the fixed
        /// install folders.
        /// </summary>
        public static List<Browser> Find()
        {
            var list = new List<Browser>();
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            Add("Google Chrome", AppPath("chrome.exe"),
                Path.Combine(pf, @"Google\Chrome\Application\chrome.exe"),
                Path.Combine(pf86, @"Google\Chrome\Application\chrome.exe"),
                Path.Combine(local, @"Google\Chrome\Application\chrome.exe"));
            Add("Microsoft Edge", AppPath("msedge.exe"),
                Path.Combine(pf86, @"Microsoft\Edge\Application\msedge.exe"),
                Path.Combine(pf, @"Microsoft\Edge\Application\msedge.exe"));

            return list;

            // Null or empty candidates, such as an App Paths miss, are skipped. If no candidate
            // exists, the browser is left out of the list.
            void Add(string name, params string?[] candidates)
            {
                foreach (var c in candidates)
                {
                    if (!string.IsNullOrEmpty(c) && File.Exists(c))
                    {
                        list.Add(new Browser(name, c));
                        return;
                    }
                }
            }
        }

        /// <summary>Leta även i registrets "App Paths".</summary>
        private static string? AppPath(string exe)
        {
            // The current user hive is checked before the local machine hive. A hive that throws
            // is skipped rather than ending the search.
            foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                try
                {
                    using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe);
                    // The default value may be quoted, so the surrounding quotes are stripped
                    // before Add checks that the file exists.
                    if (key?.GetValue(null) is string s) return s.Trim('"');
                }
                catch { }
            }
            return null;
        }

        public static void Start(Browser browser, string url = "https://ralrodex.se/")
        {
            string keyLog = KeyLog.DefaultPath;
            // The profile folder is created before launch; the key log file itself is not created
            // here.
            Directory.CreateDirectory(ProfileFolder);

            var psi = new ProcessStartInfo(browser.Path)
            {
                UseShellExecute = false
            };
            // ArgumentList quotes each argument on its own, so profile or key log paths containing
            // spaces stay intact.
            foreach (var arg in new[]
                {
                    $"--user-data-dir={ProfileFolder}",
                    $"--ssl-key-log-file={keyLog}",
                    "--disable-quic",            // QUIC/HTTP-3 över UDP kan inte avkodas ännu
                    "--disable-http2",           // tving HTTP/1.1 så all applikationsdata syns
                    "--no-first-run",
                    "--no-default-browser-check",
                    url
                })
                psi.ArgumentList.Add(arg);
            psi.Environment["SSLKEYLOGFILE"] = keyLog;
            // The returned process handle is released at once, while the browser keeps running.
            Process.Start(psi)?.Dispose();
        }

        /// <summary>Töm nyckelloggen. Efter detta kan inget fångat samtal längre avkodas.</summary>
        public static void DeleteKeys()
        {
            try { File.Delete(KeyLog.DefaultPath); } catch { }
        }
    }
}

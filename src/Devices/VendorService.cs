/*
 * Looks up a MAC's vendor by its first six hex digits, first in a dictionary loaded lazily from a
 * JSON file, then, when online is true, from a public web service. One semaphore lets only one
 * lookup run at a time, so the cache, the last-call time and the file write are never used
 * concurrently. Answers, including an empty string for a 404, are cached and saved. Failed or
 * timed-out requests are not, so they are retried on a later lookup.
 */
using System.IO;
using System.Net;
using System.Text.Json;
using NetLens.Infrastructure;

namespace NetLens.Devices;

/// <summary>
/// Resolves a MAC address to a vendor using a local JSON cache and, when
/// <c>online</c> is set, a rate-limited query to a public MAC-vendor service.
/// </summary>
public static class VendorService
{
    private static readonly string CachePath = Path.Combine(AppInfo.DataFolder, "oui-cache.json");

    private static readonly SemaphoreSlim Gate = new(1);
    private static DateTime _lastCall = DateTime.MinValue;
    private static Dictionary<string, string>? _cache;

    public static async Task<string?> LookupAsync(string mac, bool online, CancellationToken ct)
    {
        var hex = mac.Replace(":", "").Replace("-", "").ToUpperInvariant();
        if (hex.Length < 6) return null;
        var oui = hex[..6];

        await Gate.WaitAsync(ct);
        try
        {
            _cache ??= Load();
            if (_cache.TryGetValue(oui, out var cached))
                return cached.Length == 0 ? null : cached;
            if (!online) return null;

            // Keep at least 1.1 s between calls to the public service.
            var wait = TimeSpan.FromMilliseconds(1100) - (DateTime.Now - _lastCall);
            // Example: if the last call was 300 ms ago, the wait is 800 ms.
            if (wait > TimeSpan.Zero)
                await Task.Delay(wait, ct);
            // This is set before the request, so failed calls also count toward the spacing.
            _lastCall = DateTime.Now;

            string? vendor = null;
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // A timeout from this 4 s limit falls to the bare catch. Only cancellation by the
                // caller is rethrown.
                cts.CancelAfter(4000);
                // For example, "001A2B" becomes "00-1A-2B".
                var formatted = $"{oui[..2]}-{oui.Substring(2, 2)}-{oui.Substring(4, 2)}";
                using var resp = await Http.Client.GetAsync("https://api.macvendors.com/" + formatted, cts.Token);
                if (resp.IsSuccessStatusCode)
                    vendor = (await resp.Content.ReadAsStringAsync(cts.Token)).Trim();
                else if (resp.StatusCode == HttpStatusCode.NotFound)
                    vendor = "";
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch { }

            if (vendor != null)
            {
                _cache[oui] = vendor;
                Save();
            }
            return string.IsNullOrEmpty(vendor) ? null : vendor;
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// A missing or unreadable cache file yields an empty dictionary.
    /// </summary>
    private static Dictionary<string, string> Load()
    {
        try
        {
            if (File.Exists(CachePath))
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(CachePath))
                       ?? new();
        }
        catch { }
        return new();
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
            File.WriteAllText(CachePath, JsonSerializer.Serialize(_cache));
        }
        catch { }
    }
}

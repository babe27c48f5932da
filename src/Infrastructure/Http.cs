using System.Net.Http;

namespace NetLens.Infrastructure;

/// <summary>The program's one HttpClient, shared so that connections are reused.</summary>
public static class Http
{
    public static HttpClient Client { get; } = new() { DefaultRequestHeaders = { { "User-Agent", AppInfo.Name + "/" + AppInfo.Version } } };
}

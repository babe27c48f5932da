/*
 * Describes an available update: the version and download link must be set, while notes and page
 * link default to empty.
 */
namespace NetLens.Services
{
    public sealed class UpdateInfo
    {
        public required string Version { get; init; }
        public required string DownloadUrl { get; init; }
        public string Notes { get; init; } = "";
        public string PageUrl { get; init; } = "";
    }
}

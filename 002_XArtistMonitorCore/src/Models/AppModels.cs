/*
 * Defines immutable data records: one bundles an artist summary with its posts, media, download
 * queue and events, and one describes a browser store link.
 */
namespace XArtistMonitor.Core.Models;

public sealed record ArtistDetailRecord
{
    public ArtistSummaryRow Artist { get; init; } = new();
    public IReadOnlyList<PostRecord> Posts { get; init; } = [];
    public IReadOnlyList<MediaItemRecord> Media { get; init; } = [];
    public IReadOnlyList<DownloadQueueRecord> DownloadQueue { get; init; } = [];
    public IReadOnlyList<AppEventRecord> Events { get; init; } = [];
}

public sealed record StoreLinkRecord
{
    public string BrowserKey { get; init; } = string.Empty;
    public string BrowserName { get; init; } = string.Empty;
    public string StoreLabel { get; init; } = string.Empty;
    public string StoreUrl { get; init; } = string.Empty;
    /// <summary>
    /// Unless set at init, a new link is enabled with status "active".
    /// </summary>
    public bool Enabled { get; init; } = true;
    public string Status { get; init; } = "active";
}

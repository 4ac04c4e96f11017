/*
 * Immutable aggregate of counters, sync state and lists for a dashboard view. Every list defaults
 * to an empty array, so readers need no null checks.
 */
namespace XArtistMonitor.Core.Models;

public sealed record DashboardSnapshot
{
    public int ArtistCount { get; init; }

    public int NewPostCount { get; init; }

    public int NewMediaCount { get; init; }

    public int FailedArtistCount { get; init; }

    public DateTimeOffset? NextSyncAt { get; init; }

    /// <summary>
    /// The status text is "Idle" unless the creator sets another value.
    /// </summary>
    public string SyncStatus { get; init; } = "Idle";

    public IReadOnlyList<ActivityFeedItem> RecentActivities { get; init; } = Array.Empty<ActivityFeedItem>();

    public IReadOnlyList<ArtistSummaryRow> HotArtists { get; init; } = Array.Empty<ArtistSummaryRow>();

    public IReadOnlyList<AppEventRecord> Alerts { get; init; } = Array.Empty<AppEventRecord>();

    public IReadOnlyList<DownloadQueueRecord> ActiveDownloads { get; init; } = Array.Empty<DownloadQueueRecord>();
}

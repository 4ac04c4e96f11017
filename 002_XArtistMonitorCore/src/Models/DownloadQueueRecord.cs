/*
 * Immutable record of one queued media download: source URL, target paths, owning artist and post,
 * media type, status, progress, retries and timing. Text fields default to empty strings rather
 * than null, and a new record starts Queued with zero progress and retries.
 */
using XArtistMonitor.Core.Enums;

namespace XArtistMonitor.Core.Models;

public sealed record DownloadQueueRecord
{
    /// <summary>
    /// Same "N" GUID default as run ids: 32 hex digits, no hyphens.
    /// </summary>
    public string QueueId { get; init; } = Guid.NewGuid().ToString("N");

    public string MediaId { get; init; } = string.Empty;

    public string ArtistId { get; init; } = string.Empty;

    public string PostId { get; init; } = string.Empty;

    public string ScreenNameLower { get; init; } = string.Empty;

    public string DownloadUrl { get; init; } = string.Empty;

    public string TargetRelativePath { get; init; } = string.Empty;

    public string TargetLocalPath { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public MediaType MediaType { get; init; } = MediaType.Unknown;

    public DownloadStatus Status { get; init; } = DownloadStatus.Queued;

    /// <summary>
    /// Progress and Retries start at zero; the record itself enforces no range on either.
    /// </summary>
    public int Progress { get; init; }

    public int Retries { get; init; }

    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Stamped at construction, while StartedAt and FinishedAt stay null until set.
    /// </summary>
    public DateTimeOffset QueuedAt { get; init; } = DateTimeOffset.UtcNow;

    public DateTimeOffset? StartedAt { get; init; }

    public DateTimeOffset? FinishedAt { get; init; }
}

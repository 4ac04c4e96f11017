/*
 * Immutable snapshot of one collection run: its type, status, timing, per-artist counters and the
 * artist being processed, with defaults so a new instance starts as a pending run with zero
 * counts.
 */
using XArtistMonitor.Core.Enums;

namespace XArtistMonitor.Core.Models;

public sealed record CollectionRunRecord
{
    /// <summary>
    /// Defaults to a fresh GUID in "N" format, 32 hex digits without hyphens, so each record gets a
    /// distinct id unless one is supplied.
    /// </summary>
    public string RunId { get; init; } = Guid.NewGuid().ToString("N");

    public string RunType { get; init; } = "sync";

    public CollectionRunStatus Status { get; init; } = CollectionRunStatus.Pending;

    public DateTimeOffset? ScheduledAt { get; init; }

    /// <summary>
    /// Each timestamp default reads the clock separately, so these can differ by a few ticks; a
    /// with-expression copy keeps them unless reassigned.
    /// </summary>
    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.UtcNow;

    public DateTimeOffset? FinishedAt { get; init; }

    public int TotalArtists { get; init; }

    public int ProcessedArtists { get; init; }

    public int NewPosts { get; init; }

    public int NewMedia { get; init; }

    public int FailedArtists { get; init; }

    public int DeferredArtists { get; init; }

    public string? CurrentArtistId { get; init; }

    public string? CurrentScreenName { get; init; }

    public string? ErrorMessage { get; init; }

    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;

    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UtcNow;
}

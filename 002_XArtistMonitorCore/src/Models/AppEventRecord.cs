/*
 * Immutable log entry for an application event, optionally linked by id to an artist, post, media
 * item or run.
 */
namespace XArtistMonitor.Core.Models;

public sealed record AppEventRecord
{
    /// <summary>
    /// Each instance gets a fresh 32-hex-digit id without dashes unless one is set.
    /// </summary>
    public string EventId { get; init; } = Guid.NewGuid().ToString("N");

    public string EventType { get; init; } = string.Empty;

    public string Severity { get; init; } = "info";

    public string Title { get; init; } = string.Empty;

    public string? Detail { get; init; }

    public string? RelatedArtistId { get; init; }

    public string? RelatedPostId { get; init; }

    public string? RelatedMediaId { get; init; }

    public string? RelatedRunId { get; init; }

    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
}

/*
 * Describes one collected post as an immutable record, tied to its artist by ArtistId and
 * ScreenNameLower.
 */
namespace XArtistMonitor.Core.Models;

public sealed record PostRecord
{
    public string PostId { get; init; } = string.Empty;

    public string ArtistId { get; init; } = string.Empty;

    public string ScreenNameLower { get; init; } = string.Empty;

    public string PostUrl { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public DateTimeOffset? CreatedAt { get; init; } = null;

    public string Text { get; init; } = string.Empty;

    public bool IsPinned { get; init; } = false;

    public string ReplyOrRepostHint { get; init; } = string.Empty;

    public string MetricsText { get; init; } = string.Empty;

    public bool HasMedia { get; init; } = false;

    public string RawText { get; init; } = string.Empty;

    /// <summary>
    /// This default is taken when each instance is constructed, so a record built without an
    /// explicit value is stamped with its creation time in UTC.
    /// </summary>
    public DateTimeOffset CollectedAt { get; init; } = DateTimeOffset.UtcNow;

    public bool IsNew { get; init; } = false;

    /// <summary>
    /// Unlike the other flags, this one defaults to true.
    /// </summary>
    public bool Visible { get; init; } = true;
}

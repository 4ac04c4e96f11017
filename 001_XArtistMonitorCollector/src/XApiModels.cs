/*
 * Records that carry collected data: the posts, media and warnings read from one network reply,
 * and the result that CollectorService returns for one artist. String and list members default to
 * empty values rather than null, and each record is immutable after init.
 */
using System.Collections.Generic;

namespace XArtistMonitor.Collector;

/// <summary>
/// One captured network reply: its URL, its content type and whatever posts, media and warnings
/// were read from it.
/// </summary>
public sealed record CollectedResponseSnapshot
{
    public string Url { get; init; } = string.Empty;
    public string ContentType { get; init; } = string.Empty;
    public IReadOnlyList<CollectedPostSnapshot> Posts { get; init; } = [];
    public IReadOnlyList<CollectedMediaSnapshot> Media { get; init; } = [];
    public IReadOnlyList<string> Warnings { get; init; } = [];
}

/// <summary>
/// Returned by CollectorService.CollectArtistAsync; Posts and MediaItems use the Core model records
/// rather than the snapshot types here.
/// </summary>
public sealed record CollectorResult
{
    public string ScreenName { get; init; } = string.Empty;
    public IReadOnlyList<XArtistMonitor.Core.Models.PostRecord> Posts { get; init; } = [];
    public IReadOnlyList<XArtistMonitor.Core.Models.MediaItemRecord> MediaItems { get; init; } = [];
    public int ArticleCount { get; init; }
    public int TimeCount { get; init; }
    public int TweetTextCount { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = [];
}

/// <summary>
/// One post as read from a network reply, with the media found under it.
/// </summary>
public sealed record CollectedPostSnapshot
{
    /// <summary>
    /// Defaults to an empty string; nothing in this record checks that an id was set.
    /// </summary>
    public string PostId { get; init; } = string.Empty;
    public string? PostUrl { get; init; }
    public DateTimeOffset? CreatedAt { get; init; }
    public string? Text { get; init; }
    public bool IsPinned { get; init; }
    public string? ReplyOrRepostHint { get; init; }
    public string? MetricsText { get; init; }
    public string? RawText { get; init; }
    public IReadOnlyList<CollectedMediaSnapshot> Media { get; init; } = [];
}

/// <summary>
/// One photo or video as read from a network reply or from the page.
/// </summary>
public sealed record CollectedMediaSnapshot
{
    public string MediaId { get; init; } = string.Empty;
    public string? MediaKey { get; init; }
    public string Url { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to "photo" while IsVideo defaults to false; the two are set separately, so nothing
    /// here keeps them consistent.
    /// </summary>
    public string Type { get; init; } = "photo";
    public string? AltText { get; init; }
    public string? ThumbnailUrl { get; init; }
    public bool IsVideo { get; init; }
    public bool VideoPreviewDetected { get; init; }
    /// <summary>
    /// Width, Height and DurationMs are nullable, so a missing value stays distinct from zero.
    /// </summary>
    public int? Width { get; init; }
    public int? Height { get; init; }
    public int? DurationMs { get; init; }
    public string? RawJson { get; init; }
}

using System.Collections.Generic;

namespace XArtistMonitor.Collector;

/// <summary>
/// Per-response result of parsing one captured network reply; parse problems go into Warnings
/// instead of failing the whole collection.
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
/// Counts are kept next to the parsed records so a caller can compare page markup found against
/// records produced.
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

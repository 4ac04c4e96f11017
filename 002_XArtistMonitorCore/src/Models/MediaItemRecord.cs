/*
 * One stored media item of a post: its ids, owner keys, type, source and thumbnail URLs, alt text
 * and new-item flag.
 */
using XArtistMonitor.Core.Enums;

namespace XArtistMonitor.Core.Models;

public sealed record MediaItemRecord
{
    public string MediaId { get; init; } = string.Empty;

    /// <summary>
    /// ArtistId stays empty unless set; ProfileCollector's ToMediaItem leaves it so.
    /// </summary>
    public string ArtistId { get; init; } = string.Empty;

    public string PostId { get; init; } = string.Empty;

    public string ScreenNameLower { get; init; } = string.Empty;

    public MediaType MediaType { get; init; } = MediaType.Unknown;

    public string? MediaKey { get; init; }

    public string? MediaUrl { get; init; }

    public string? ThumbnailUrl { get; init; }

    public string? AltText { get; init; }

    public bool IsNew { get; init; }
}

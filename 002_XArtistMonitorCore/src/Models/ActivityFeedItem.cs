/*
 * Immutable feed entry for one artist post, with display values derived on each read from
 * ScreenName, DisplayName and PostId rather than stored.
 */
namespace XArtistMonitor.Core.Models;

public sealed record ActivityFeedItem
{
    public string ArtistId { get; init; } = string.Empty;

    public string ScreenName { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public string HandleLabel => "@" + ScreenName.TrimStart('@');

    public string Initial
    {
        get
        {
            var source = string.IsNullOrWhiteSpace(DisplayName) ? ScreenName.TrimStart('@') : DisplayName.Trim();
            // A blank source falls back to "?". Otherwise the first character is upper-cased, e.g.
            // a display name of " mika " gives "M".
            return string.IsNullOrWhiteSpace(source) ? "?" : source[..1].ToUpperInvariant();
        }
    }

    public string? AvatarUrl { get; init; }

    public string? AvatarSource { get; init; }

    public string? PreviewText { get; init; }

    public string? PostId { get; init; }

    /// <summary>
    /// Without both a post id and a screen name, this links to the home timeline instead of a
    /// status page.
    /// </summary>
    public string? PostUrl => !string.IsNullOrWhiteSpace(PostId) && !string.IsNullOrWhiteSpace(ScreenName)
        ? $"https://x.com/{ScreenName.Trim().TrimStart('@')}/status/{PostId}"
        : "https://x.com/home";

    public DateTimeOffset? CreatedAt { get; init; }

    public int MediaCount { get; init; }

    public IReadOnlyList<MediaItemRecord> Media { get; init; } = Array.Empty<MediaItemRecord>();

    public bool IsPinned { get; init; }

    public bool IsUnread { get; init; } = true;
}

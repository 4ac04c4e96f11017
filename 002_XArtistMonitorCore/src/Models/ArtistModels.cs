/*
 * Defines two immutable record shapes for monitored artists: a full stored record, and a flattened
 * summary row that adds counts, string timestamps and derived display labels. ArtistRecord fills
 * its id and timestamps at construction, while a summary row with a blank ArtistId switches its
 * labels to placeholder forms.
 */
using XArtistMonitor.Core.Enums;

namespace XArtistMonitor.Core.Models;

public sealed record ArtistRecord
{
    /// <summary>
    /// Without an explicit id, each record gets a fresh GUID in "N" format, which is 32 hex digits
    /// with no hyphens.
    /// </summary>
    public string ArtistId { get; init; } = Guid.NewGuid().ToString("N");
    public string ScreenName { get; init; } = string.Empty;
    public string ScreenNameLower { get; init; } = string.Empty;
    public string? DisplayName { get; init; }
    public string? AvatarUrl { get; init; }
    public string? Bio { get; init; }
    public string ProfileUrl { get; init; } = string.Empty;
    public ArtistStatus Status { get; init; }
    public bool IsFavorite { get; init; }
    public bool IsPinned { get; init; }
    public bool IsExcludedFromAutoSync { get; init; }
    public bool ImportedFromExtension { get; init; }
    public DateTimeOffset? ExtensionLastUpdatedAt { get; init; }
    /// <summary>
    /// Each timestamp default reads UtcNow separately, so these values can differ by a few ticks
    /// unless set together.
    /// </summary>
    public DateTimeOffset FirstImportedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? LastSeenAt { get; init; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UtcNow;
}

public sealed record ArtistSummaryRow
{
    public string ArtistId { get; init; } = string.Empty;
    public string ScreenName { get; init; } = string.Empty;
    public string ScreenNameLower { get; init; } = string.Empty;
    public string? DisplayName { get; init; }
    public string? AvatarUrl { get; init; }
    public string? Bio { get; init; }
    public ArtistStatus Status { get; init; }
    public bool IsFavorite { get; init; }
    public bool IsPinned { get; init; }
    public int SavedCount { get; init; }
    public int NewPostCount { get; init; }
    public int NewMediaCount { get; init; }
    public string? LastPostAt { get; init; }
    public string? LastSeenAt { get; init; }
    public string? LastSyncStatus { get; init; }
    public string? ProfileUrl { get; init; }
    public string? AvatarSource { get; init; }

    /// <summary>
    /// Uses ScreenName when DisplayName is null, empty or whitespace.
    /// </summary>
    public string DisplayLabel => !string.IsNullOrWhiteSpace(DisplayName) ? DisplayName! : ScreenName;
    public string HandleLabel => string.IsNullOrWhiteSpace(ArtistId) ? string.Empty : $"@{ScreenName.TrimStart('@')}";
    /// <summary>
    /// A blank id gives "全"; otherwise the label's first character is upper-cased, so "bob" gives
    /// "B", and an empty label gives "?".
    /// </summary>
    public string Initial => string.IsNullOrWhiteSpace(ArtistId)
        ? "全"
        : DisplayLabel.Length > 0
            ? DisplayLabel[..1].ToUpperInvariant()
            : "?";
}

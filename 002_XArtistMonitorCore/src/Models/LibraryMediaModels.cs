/*
 * Records that carry one saved media item for a library view, a count tied to a date, and counts
 * of download states. Only the deletion-selection flag can change after construction, and it
 * raises PropertyChanged so a bound view can update. Every other value is set at init, and the
 * display strings and the initial are computed each time they are read.
 */
using XArtistMonitor.Core.Enums;

namespace XArtistMonitor.Core.Models;

public sealed record LibraryMediaRecord : System.ComponentModel.INotifyPropertyChanged
{
    private bool isSelectedForDeletion;

    public string MediaId { get; init; } = string.Empty;

    public string ArtistId { get; init; } = string.Empty;

    public string ScreenName { get; init; } = string.Empty;

    public string ArtistInitial =>
        !string.IsNullOrWhiteSpace(ScreenName)
            ? ScreenName.TrimStart('@')[..1].ToUpperInvariant()
            : "?";

    public string? AvatarSource { get; init; }

    public string? DisplayName { get; init; }

    public string PostId { get; init; } = string.Empty;

    public MediaType MediaType { get; init; } = MediaType.Unknown;

    public string? ThumbnailPath { get; init; }

    public string? LocalPath { get; init; }

    public string? DisplayThumbnailPath => ThumbnailPath;

    public string RelativePath { get; init; } = string.Empty;

    public string FileName { get; init; } = string.Empty;

    public long? FileSizeBytes { get; init; }

    public int? Width { get; init; }

    public int? Height { get; init; }

    public string? PostText { get; init; }

    public DateTimeOffset? PostCreatedAt { get; init; }

    public DateTimeOffset? SavedAt { get; init; }

    public string PostCreatedAtDisplay => FormatDisplayDate(PostCreatedAt);

    public string SavedAtDisplay => FormatDisplayDate(SavedAt);

    public bool IsFavorite { get; init; }

    /// <summary>
    /// Defaults to true, so a record built without setting this flag counts as unread.
    /// </summary>
    public bool IsUnread { get; init; } = true;

    public bool IsMissing { get; init; }

    public bool IsSelectedForDeletion
    {
        get => isSelectedForDeletion;
        set
        {
            // Returning early on an unchanged value stops a repeated assignment from raising
            // PropertyChanged.
            if (isSelectedForDeletion == value)
            {
                return;
            }

            isSelectedForDeletion = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelectedForDeletion)));
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Converts to the machine's local time zone, then formats with the invariant culture so the
    /// output does not depend on the user's culture settings; a null value gives "--".
    /// </summary>
    private static string FormatDisplayDate(DateTimeOffset? value)
    {
        return value.HasValue
            ? value.Value.ToLocalTime().ToString("yyyy/MM/dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)
            : "--";
    }
}

public sealed record SavedMediaTimelinePoint
{
    public DateOnly Date { get; init; }

    public int Count { get; init; }
}

public sealed record DownloadQueueSummary
{
    public int Queued { get; init; }

    public int Downloading { get; init; }

    public int Complete { get; init; }

    public int Failed { get; init; }

    public int DeferredStorageMissing { get; init; }
}

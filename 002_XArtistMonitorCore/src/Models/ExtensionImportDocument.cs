/*
 * Data shapes for the browser extension's export. Almost every field is nullable text or a
 * nullable value, so a field the export leaves out stays null instead of failing the read. The
 * import code turns these into typed records.
 */
namespace XArtistMonitor.Core.Models;

/// <summary>
/// A document exported by the browser extension: its download root, saved folders, followed artists
/// and saved media items. Dates are kept as the text the extension wrote.
/// </summary>
public sealed record ExtensionImportDocument
{
    public string? DownloadRoot { get; init; }
    public IReadOnlyList<ExtensionSavedFolderDto>? Folders { get; init; }
    public IReadOnlyList<ExtensionArtistDto>? Artists { get; init; }
    /// <summary>
    /// Any of the four sections may be null, so readers must handle null as well as an empty list.
    /// </summary>
    public IReadOnlyList<ExtensionHistoryItemDto>? History { get; init; }
}

public sealed record ExtensionSavedFolderDto
{
    public string? SavedFolderId { get; init; }
    /// <summary>
    /// FolderPath is the only non-nullable text here besides ScreenName and defaults to empty,
    /// never null.
    /// </summary>
    public string FolderPath { get; init; } = string.Empty;
    public string? FolderLabel { get; init; }
    public string? FolderKind { get; init; }
    public bool? IsDefault { get; init; }
    public bool? IsReadable { get; init; }
    public string? ScanStatus { get; init; }
    /// <summary>
    /// The three counts are plain ints, so a missing value reads as 0 and cannot be told apart from
    /// a real zero.
    /// </summary>
    public int FilesFoundCount { get; init; }
    public int MediaScannedCount { get; init; }
    public int MissingMediaCount { get; init; }
    public string? LastError { get; init; }
    public string? CreatedAt { get; init; }
    public string? UpdatedAt { get; init; }
}

public sealed record ExtensionArtistDto
{
    public string? ArtistId { get; init; }
    public string? Platform { get; init; }
    /// <summary>
    /// ScreenName defaults to empty, so an entry without one still needs a check before it can be
    /// keyed.
    /// </summary>
    public string ScreenName { get; init; } = string.Empty;
    /// <summary>
    /// The export may carry its own lower-case form next to ScreenName; the two are separate fields
    /// and are not checked against each other.
    /// </summary>
    public string? ScreenNameLower { get; init; }
    public string? DisplayName { get; init; }
    public string? ProfileUrl { get; init; }
    public string? AvatarUrl { get; init; }
    public string? LastSeenAt { get; init; }
    public string? FollowedAt { get; init; }
    public string? Status { get; init; }
    public string? Notes { get; init; }
    public string? CreatedAt { get; init; }
    public string? UpdatedAt { get; init; }
    public ExtensionArtistProfileDto? Profile { get; init; }
}

/// <summary>
/// Has no members, so it holds no profile data.
/// </summary>
public sealed record ExtensionArtistProfileDto;

public sealed record ExtensionHistoryItemDto
{
    public string? ArtistId { get; init; }
    public string? ScreenName { get; init; }
    public string? PostId { get; init; }
    public string? MediaId { get; init; }
    /// <summary>
    /// Up to five separate URL fields may hold addresses for one item; each is kept as written.
    /// </summary>
    public string? Url { get; init; }
    public string? PhotoUrl { get; init; }
    public string? MediaUrl { get; init; }
    public string? ImageUrl { get; init; }
    public string? ThumbnailUrl { get; init; }
    public string? SuggestedFileName { get; init; }
    public string? Extension { get; init; }
    public string? MediaType { get; init; }
    public string? MediaStatus { get; init; }
    /// <summary>
    /// Nullable flags tell an absent value apart from false.
    /// </summary>
    public bool? IsSaved { get; init; }
    public bool? Selected { get; init; }
    public int? OrderIndex { get; init; }
    public string? Title { get; init; }
    public string? CommentaryText { get; init; }
    public string? CanonicalSortValue { get; init; }
    public string? SourcePageType { get; init; }
    public string? SourcePageUrl { get; init; }
    public string? SavedFolderId { get; init; }
    public string? LocalFilePath { get; init; }
    public string? FileHash { get; init; }
    /// <summary>
    /// A long holds file sizes beyond the int range.
    /// </summary>
    public long? FileSizeBytes { get; init; }
    public int? Width { get; init; }
    public int? Height { get; init; }
    public string? CreatedAt { get; init; }
    public string? UpdatedAt { get; init; }
    public string? FirstSeenAt { get; init; }
    public string? LastSeenAt { get; init; }
}

/*
 * Holds immutable, init-only records for an extension export, its library sources and saved files,
 * and media deletion entries. They contain no logic: each property has a non-null default, so an
 * object built with only some properties set still has empty strings, empty collections or a
 * timestamp instead of nulls.
 */
using XArtistMonitor.Core.Enums;

namespace XArtistMonitor.Core.Models;

/// <summary>
/// Record equality compares the dictionary properties by reference, so two exports with equal
/// contents but separate dictionary instances are not equal.
/// </summary>
public sealed record ExtensionExportDocument
{
    public string SourcePath { get; init; } = string.Empty;
    /// <summary>
    /// The default is read once for each new instance, at creation time, not at serialization.
    /// </summary>
    public DateTimeOffset ExportedAt { get; init; } = DateTimeOffset.UtcNow;
    public IReadOnlyDictionary<string, ExtensionUserRecord> Users { get; init; } = new Dictionary<string, ExtensionUserRecord>();
    /// <summary>
    /// Each key maps to its own read-only map of string keys to long values.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, long>> History { get; init; } = new Dictionary<string, IReadOnlyDictionary<string, long>>();
    public IReadOnlyDictionary<string, ExtensionFolderRecord> Folders { get; init; } = new Dictionary<string, ExtensionFolderRecord>();
    /// <summary>
    /// Defaults to an empty JSON object rather than an empty string.
    /// </summary>
    public string RawJson { get; init; } = "{}";
}

public sealed record ExtensionLibrarySourceRecord
{
    public string ArtistId { get; init; } = string.Empty;
    public string ScreenName { get; init; } = string.Empty;
    /// <summary>
    /// Stored separately and never derived from ScreenName here, so a caller must set both.
    /// </summary>
    public string ScreenNameLower { get; init; } = string.Empty;
    public string LastAbsoluteDir { get; init; } = string.Empty;
    public IReadOnlyList<string> AbsoluteDirs { get; init; } = [];
    public IReadOnlyList<ExtensionRecentFileRecord> RecentFiles { get; init; } = [];
    public IReadOnlyList<string> HistoryMediaKeys { get; init; } = [];
}

public sealed record ExtensionLibraryFileRecord
{
    public string MediaId { get; init; } = string.Empty;
    public string PostId { get; init; } = string.Empty;
    public string ArtistId { get; init; } = string.Empty;
    public string ScreenName { get; init; } = string.Empty;
    public string ScreenNameLower { get; init; } = string.Empty;
    /// <summary>
    /// Stays Unknown unless the caller sets a type.
    /// </summary>
    public MediaType MediaType { get; init; } = MediaType.Unknown;
    public string MediaKey { get; init; } = string.Empty;
    public string PostUrl { get; init; } = string.Empty;
    public string LocalPath { get; init; } = string.Empty;
    public string RelativePath { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public string FileExtension { get; init; } = string.Empty;
    public long FileSizeBytes { get; init; }
    public DateTimeOffset SavedAt { get; init; } = DateTimeOffset.UtcNow;
}

public sealed record MediaDeletionRecord
{
    public string DeletionId { get; init; } = string.Empty;
    public string MediaId { get; init; } = string.Empty;
    public string OriginalPath { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public DateTimeOffset DeletedAt { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Left null until a value is assigned; nothing here ties it to Status, which defaults to
    /// "deleted".
    /// </summary>
    public DateTimeOffset? RestoredAt { get; init; }
    public string Status { get; init; } = "deleted";
}

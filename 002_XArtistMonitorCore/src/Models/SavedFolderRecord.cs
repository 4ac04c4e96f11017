/*
 * A saved folder with its kind, flags, scan state, file counts and last error, as written by
 * UpsertSavedFolderAsync.
 */
using XArtistMonitor.Core.Enums;

namespace XArtistMonitor.Core.Models;

public sealed record SavedFolderRecord
{
    public string SavedFolderId { get; init; } = string.Empty;
    public string FolderPath { get; init; } = string.Empty;
    public string? FolderLabel { get; init; }
    /// <summary>
    /// The enum properties default to their first members, Save and Idle.
    /// </summary>
    public SavedFolderKind FolderKind { get; init; }
    public bool IsDefault { get; init; }
    public bool IsReadable { get; init; }
    public SavedFolderScanStatus ScanStatus { get; init; }
    public int FilesFoundCount { get; init; }
    public int MediaScannedCount { get; init; }
    public int MissingMediaCount { get; init; }
    public string? LastError { get; init; }
    /// <summary>
    /// The dates have no initializer, so an unset one is DateTimeOffset's default;
    /// UpsertSavedFolderAsync writes both as "O" text.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}

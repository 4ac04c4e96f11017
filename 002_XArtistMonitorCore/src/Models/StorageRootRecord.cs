/*
 * A storage root record: its path and any earlier path, state, active and shared flags, recovery
 * confidence and timestamps, with a wrapper for the active root after a switch.
 */
using XArtistMonitor.Core.Enums;

namespace XArtistMonitor.Core.Models;

public sealed record StorageRootRecord
{
    /// <summary>
    /// Each new record gets a random 32-character hex id with no dashes. The import helpers build
    /// stable path-based ids in SQL instead.
    /// </summary>
    public string RootId { get; init; } = Guid.NewGuid().ToString("N");
    public string RootKind { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string FolderName { get; init; } = string.Empty;
    public string AbsolutePath { get; init; } = string.Empty;
    public string? PreviousAbsolutePath { get; init; }
    public StorageRootState State { get; init; } = StorageRootState.Active;
    public bool IsActive { get; init; }
    public bool IsExtensionShared { get; init; }
    public int RecoveryConfidence { get; init; }
    /// <summary>
    /// Both timestamps default to UtcNow when the record is created, not when it is saved.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// The root that is active after a switch.
/// </summary>
public sealed record StorageRootChangeResult
{
    /// <summary>
    /// The default is a fresh record, so Root is never null, but unless it is set it carries a new
    /// random id and the current times.
    /// </summary>
    public StorageRootRecord Root { get; init; } = new();
}

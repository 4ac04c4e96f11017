/*
 * Defines the bookmark sync payload: a versioned envelope carrying string-keyed users, history and
 * folders, plus removed screen names mapped to long values.
 */
namespace XArtistMonitor.Core.Models;

public sealed record ArtistBookmarkSyncPayload
{
    public int SchemaVersion { get; init; } = 1;
    public string Source { get; init; } = "windows-app";
    /// <summary>
    /// The timestamp is set to the current UTC time at construction unless it is given at init.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UtcNow;
    public ArtistBookmarkSyncRecords Records { get; init; } = new();
    public IReadOnlyDictionary<string, long> RemovedScreenNames { get; init; } = new Dictionary<string, long>();
}

public sealed record ArtistBookmarkSyncRecords
{
    public IReadOnlyDictionary<string, ExtensionUserRecord> Users { get; init; } = new Dictionary<string, ExtensionUserRecord>();
    /// <summary>
    /// History nests string-keyed maps of long values, and both levels default to empty.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, long>> History { get; init; } = new Dictionary<string, IReadOnlyDictionary<string, long>>();
    public IReadOnlyDictionary<string, ExtensionFolderRecord> Folders { get; init; } = new Dictionary<string, ExtensionFolderRecord>();
}

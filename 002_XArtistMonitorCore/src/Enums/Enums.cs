/*
 * The enumerations the app uses for media, artists, collection runs, downloads, screensaver,
 * recovery, updates, imports, storage roots and saved folders.
 */
namespace XArtistMonitor.Core.Enums;

/// <summary>
/// Unknown is first, so a default MediaType value is Unknown; ToMediaItem only ever picks Image or
/// Video.
/// </summary>
public enum MediaType
{
    Unknown,
    Image,
    Video
}

public enum ArtistStatus
{
    Active,
    Removed
}

public enum CollectionRunStatus
{
    Pending
}

/// <summary>
/// Stored as snake_case text, e.g. DeferredStorageMissing is 'deferred_storage_missing'.
/// </summary>
public enum DownloadStatus
{
    Queued,
    Downloading,
    Complete,
    Failed,
    DeferredStorageMissing,
    Paused,
    SkippedDuplicate
}

public enum ScreensaverMode
{
    Slideshow
}

public enum RecoveryCandidateType
{
    Directory
}

public enum RecoveryScope
{
    StorageRoot
}

public enum UpdateChannel
{
    Latest,
    Stable,
    Beta,
    Dev
}

public enum ImportSourceType
{
    ChromeExtension
}

public enum StorageRootState
{
    Active,
    Ok,
    Moved
}

public enum SavedFolderKind
{
    Save
}

public enum SavedFolderScanStatus
{
    Idle
}

public enum MediaStatus
{
    Complete,
    Removed
}

public enum MediaVisibility
{
    Visible,
    Hidden,
    Deleted,
    Missing
}

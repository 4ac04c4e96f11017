/*
 * Immutable, init-only records carry one import's data: ExtensionImportResult gives counts and
 * outcome, ExtensionUserRecord holds profile fields per screen name, and ExtensionFolderRecord
 * groups directories and ExtensionRecentFileRecord entries under one screen name.
 */
namespace XArtistMonitor.Core.Models;

public sealed record ExtensionImportResult
{
    public string ImportId { get; init; } = string.Empty;

    public int ImportedArtists { get; init; }

    public int ImportedHistoryItems { get; init; }

    public int ImportedFolders { get; init; }

    public int IndexedLibraryFiles { get; init; }

    /// <summary>
    /// A result built without setting Status reads as "success", even when ErrorMessage is filled
    /// in.
    /// </summary>
    public string Status { get; init; } = "success";

    public string? ErrorMessage { get; init; }
}

public sealed record ExtensionUserRecord
{
    public string ScreenName { get; init; } = string.Empty;

    public string? DisplayName { get; init; }

    public string? AvatarUrl { get; init; }

    public string? Bio { get; init; }

    public long? LastUpdated { get; init; }
}

public sealed record ExtensionRecentFileRecord
{
    public int? DownloadId { get; init; }

    public string Filename { get; init; }

    public string RelativeFilename { get; init; }

    public long? RecordedAt { get; init; }

    public long? StartTime { get; init; }

    public bool Exists { get; init; }
}

public sealed record ExtensionFolderRecord
{
    public string ScreenName { get; init; } = string.Empty;

    public int? LastDownloadId { get; init; }

    public string? LastRelativeDir { get; init; }

    public string? LastAbsoluteDir { get; init; }

    /// <summary>
    /// These list properties default to empty collection expressions, so a folder record created
    /// without them yields empty lists rather than null.
    /// </summary>
    public IReadOnlyList<string> RelativeDirs { get; init; } = [];

    public IReadOnlyList<string> AbsoluteDirs { get; init; } = [];

    public IReadOnlyList<ExtensionRecentFileRecord> RecentFiles { get; init; } = [];
}

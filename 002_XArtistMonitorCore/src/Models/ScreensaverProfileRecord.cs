using XArtistMonitor.Core.Enums;

namespace XArtistMonitor.Core.Models;

/// <summary>
/// A screensaver profile with its own playback mode, artist selection, and display interval.
/// </summary>
public sealed record ScreensaverProfileRecord
{
    /// <summary>
    /// A new 32-character hex id without hyphens is generated for each profile unless one is
    /// supplied.
    /// </summary>
    public string ProfileId { get; init; } = Guid.NewGuid().ToString("N");

    public string ProfileName { get; init; } = string.Empty;

    public ScreensaverMode Mode { get; init; }

    /// <summary>
    /// Defaults to "all" artists.
    /// </summary>
    public string ArtistScope { get; init; } = "all";

    public bool IsEnabled { get; init; } = true;

    public int IntervalSeconds { get; init; } = 10;

    public bool ShuffleOrder { get; init; } = true;

    /// <summary>
    /// Both timestamps take the creation moment in UTC unless set; UpdatedAt is never changed here.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;

    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UtcNow;
}

/*
 * Immutable record of a single update check, holding the manifest URLs used, the installed, latest
 * and minimum versions, outcome flags and status text, the expected download hash and size, the
 * raw manifest JSON or error text, and start and finish times.
 */
using XArtistMonitor.Core.Enums;

namespace XArtistMonitor.Core.Models;

public sealed record UpdateCheckRecord
{
    /// <summary>
    /// Defaults to a new GUID in "N" format (32 hex digits, no hyphens), so each record gets its
    /// own id unless one is supplied.
    /// </summary>
    public string CheckId { get; init; } = Guid.NewGuid().ToString("N");
    public string ManifestUrl { get; init; } = string.Empty;
    public string? FallbackManifestUrl { get; init; }
    public UpdateChannel Channel { get; init; } = UpdateChannel.Latest;
    public string InstalledVersion { get; init; } = string.Empty;
    public string LatestVersion { get; init; } = string.Empty;
    public string MinimumSupportedVersion { get; init; } = string.Empty;
    public bool UpdateAvailable { get; init; }
    public bool StrongUpdateRecommended { get; init; }
    public string Status { get; init; } = "checked";
    public string? ReleasePageUrl { get; init; }
    public string? RemoteUrl { get; init; }
    public string? ExpectedSha256 { get; init; }
    public long? ExpectedSizeBytes { get; init; }
    public string? ManifestJson { get; init; }
    public string? ErrorMessage { get; init; }
    /// <summary>
    /// Captured in UTC when the record is created; FinishedAt stays null until set.
    /// </summary>
    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? FinishedAt { get; init; }
}

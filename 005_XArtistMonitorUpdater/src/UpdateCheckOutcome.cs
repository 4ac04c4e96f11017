/*
 * Carries the result of one update check as init-only properties. CheckedAt defaults to the UTC
 * time of creation unless it is set explicitly.
 */
using XArtistMonitor.Core.Models;

namespace XArtistMonitor.Updater;

public sealed record UpdateCheckOutcome
{
    public bool IsUpdateAvailable { get; init; }
    public bool IsStronglyRecommended { get; init; }
    public string InstalledVersion { get; init; } = string.Empty;
    public Uri? ManifestUri { get; init; }
    public UpdateManifest? Manifest { get; init; }
    public string? DownloadUrl { get; init; }
    public string? ErrorMessage { get; init; }
    public DateTimeOffset CheckedAt { get; init; } = DateTimeOffset.UtcNow;
}

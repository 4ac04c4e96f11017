/*
 * Immutable record describing a published update manifest: app identity, latest and minimum
 * supported versions, release channel, flags for auto-update, hash requirement and user
 * confirmation, the download file's name, URL, SHA-256 and size, and release notes.
 */
using XArtistMonitor.Core.Enums;

namespace XArtistMonitor.Core.Models;

public sealed record UpdateManifest
{
    public int SchemaVersion { get; init; } = 1;
    /// <summary>
    /// Both identity fields default to the AppInfo values, so a manifest built without them carries
    /// this app's identity.
    /// </summary>
    public string ProductName { get; init; } = AppInfo.ProductName;
    public string AppId { get; init; } = AppInfo.AppId;
    /// <summary>
    /// Version strings default to "0.0.0" rather than empty when not set.
    /// </summary>
    public string LatestAppVersion { get; init; } = "0.0.0";
    public string MinimumSupportedVersion { get; init; } = "0.0.0";
    public UpdateChannel ReleaseChannel { get; init; } = UpdateChannel.Latest;
    public DateTimeOffset PublishedAt { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// All three policy flags default to true and stay true unless explicitly set to false.
    /// </summary>
    public bool AutoUpdateEnabled { get; init; } = true;
    public bool Sha256Required { get; init; } = true;
    public bool UserConfirmationRequired { get; init; } = true;
    public string ManifestUrl { get; init; } = string.Empty;
    public string? ReleaseTag { get; init; }
    public string? ReleasePageUrl { get; init; }
    public string? FileName { get; init; }
    public string? RemoteUrl { get; init; }
    public string? Sha256 { get; init; }
    public long? SizeBytes { get; init; }
    public string? ReleaseNotesJa { get; init; }
    public string? ReleaseNotesEn { get; init; }
}

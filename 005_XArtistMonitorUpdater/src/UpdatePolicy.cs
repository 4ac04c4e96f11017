/*
 * Decides from version strings whether a newer release exists, whether the installed build is
 * still supported, and whether a manifest's update should be offered on a channel. Both
 * comparisons parse through TryParseVersion, which drops one leading v before System.Version
 * parsing.
 */
using XArtistMonitor.Core.Enums;
using XArtistMonitor.Core.Models;

namespace XArtistMonitor.Updater;

public sealed class UpdatePolicy
{
    public bool IsNewerVersion(string installedVersion, string latestVersion)
    {
        return TryParseVersion(installedVersion, out var installed)
               && TryParseVersion(latestVersion, out var latest)
               && latest > installed;
    }

    public bool IsSupported(string installedVersion, string minimumSupportedVersion)
    {
        if (!TryParseVersion(installedVersion, out var installed)
            || !TryParseVersion(minimumSupportedVersion, out var minimum))
        {
            // An unparseable installed or minimum version counts as supported, so bad input never
            // raises a forced-upgrade signal.
            return true;
        }

        return installed >= minimum;
    }

    public bool ShouldOfferUpdate(UpdateManifest manifest, string installedVersion, UpdateChannel channel = UpdateChannel.Stable)
    {
        return manifest.AutoUpdateEnabled
               && manifest.ReleaseChannel == channel
               && IsNewerVersion(installedVersion, manifest.LatestAppVersion);
    }

    private static bool TryParseVersion(string value, out Version parsed)
    {
        var normalized = value.StartsWith("v", StringComparison.OrdinalIgnoreCase)
            ? value[1..]
            : value;
        return Version.TryParse(normalized, out parsed!);
    }
}

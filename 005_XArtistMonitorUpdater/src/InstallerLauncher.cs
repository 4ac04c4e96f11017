/*
 * Starts the installer at the given path through the operating system shell and returns without
 * waiting for it to exit.
 */
using System.Diagnostics;

namespace XArtistMonitor.Updater;

public sealed class InstallerLauncher
{
    public void Launch(string installerPath)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = installerPath,
            UseShellExecute = true
        });
    }
}

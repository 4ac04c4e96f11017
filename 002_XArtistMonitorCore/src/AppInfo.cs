/*
 * Supplies the product name, app id and a three-part version read from the entry assembly, or this
 * one, defaulting to 0.0.0.
 */
namespace XArtistMonitor.Core;

public static class AppInfo
{
    public static string ProductName => "Media Saver & Downloader for X";
    public static string AppId => "x_artist_monitor";
    public static string CurrentVersion => (System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetExecutingAssembly()).GetName().Version?.ToString(3) ?? "0.0.0";
    public static string VersionLabel => $"v{CurrentVersion}";
}

/*
 * Builds every storage location under one per-user application data folder, plus a default media
 * root under the user's Downloads folder. Each path is recomputed on every access, and nothing is
 * cached. EnsureCreated makes the folders exist before other code writes into them.
 */
namespace XArtistMonitor.Core;

public static class AppPaths
{
    public static string AppDataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "XArtistActivityMonitor");
    /// <summary>
    /// DbPath names a file rather than a folder, so EnsureCreated only guarantees its parent
    /// AppDataDir.
    /// </summary>
    public static string DbPath => Path.Combine(AppDataDir, "app.db");
    public static string BrowserProfileDir => Path.Combine(AppDataDir, "browser_profile");
    public static string LogsDir => Path.Combine(AppDataDir, "logs");
    public static string ScreenshotsDir => Path.Combine(AppDataDir, "screenshots");
    public static string UpdatesDir => Path.Combine(AppDataDir, "updates");
    public static string ThumbnailsDir => Path.Combine(AppDataDir, "thumbnails");
    public static string ArtistAvatarsDir => Path.Combine(AppDataDir, "artist-avatars");
    public static string ActivityMediaPreviewsDir => Path.Combine(AppDataDir, "activity-media-previews");
    public static string ConfigDir => Path.Combine(AppDataDir, "config");
    public static string ExtensionImportDir => Path.Combine(AppDataDir, "imports");
    public static string DefaultScreensaverDir => Path.Combine(AppDataDir, "screensaver");
    /// <summary>
    /// This is nested two levels deep, and creating it also creates the intermediate "backups"
    /// folder.
    /// </summary>
    public static string DatabaseBackupsDir => Path.Combine(AppDataDir, "backups", "database");
    /// <summary>
    /// Both maintenance JSON files live inside ConfigDir, so writing them depends on ConfigDir
    /// having been created.
    /// </summary>
    public static string DatabaseMaintenancePendingPath => Path.Combine(ConfigDir, "database-maintenance-pending.json");
    public static string DatabaseMaintenanceStatusPath => Path.Combine(ConfigDir, "database-maintenance-status.json");
    /// <summary>
    /// This sits outside AppDataDir, and EnsureCreated does not create it.
    /// </summary>
    public static string DefaultStorageRootPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "X-Media-Saver");

    /// <summary>
    /// CreateDirectory does nothing for a folder that already exists and creates any missing
    /// parents, so repeated calls are harmless.
    /// </summary>
    public static void EnsureCreated()
    {
        Directory.CreateDirectory(AppDataDir);
        Directory.CreateDirectory(BrowserProfileDir);
        Directory.CreateDirectory(LogsDir);
        Directory.CreateDirectory(ScreenshotsDir);
        Directory.CreateDirectory(UpdatesDir);
        Directory.CreateDirectory(ThumbnailsDir);
        Directory.CreateDirectory(ArtistAvatarsDir);
        Directory.CreateDirectory(ActivityMediaPreviewsDir);
        Directory.CreateDirectory(ConfigDir);
        Directory.CreateDirectory(ExtensionImportDir);
        Directory.CreateDirectory(DefaultScreensaverDir);
        Directory.CreateDirectory(DatabaseBackupsDir);
    }
}

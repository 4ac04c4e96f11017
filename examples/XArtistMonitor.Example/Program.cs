// Does a front end's part: migrates the database, imports a downloader report, and prints the
// artists and the dashboard's counts.
// Usage: dotnet run --project examples/XArtistMonitor.Example -- DATABASE_PATH REPORT_JSON
using System.Text.Json;
using XArtistMonitor.Core.Models;
using XArtistMonitor.Data;

// Anything but exactly two arguments prints the usage to standard error and exits with 2; a full
// run ends with 0.
if (args.Length != 2)
{
    Console.Error.WriteLine("Usage: XArtistMonitor.Example DATABASE_PATH REPORT_JSON");
    return 2;
}

var reportPath = Path.GetFullPath(args[1]);
var json = await File.ReadAllTextAsync(reportPath);
var sections = JsonDocument.Parse(json).RootElement;
// Each of the three sections must be present, or GetProperty throws KeyNotFoundException. The Web
// options match property names case-insensitively and expect camelCase.
var document = new ExtensionExportDocument
{
    SourcePath = reportPath,
    RawJson = json,
    Users = sections.GetProperty("xmk_dl_users").Deserialize<Dictionary<string, ExtensionUserRecord>>(JsonSerializerOptions.Web)!,
    History = sections.GetProperty("xmk_dl_history").Deserialize<Dictionary<string, IReadOnlyDictionary<string, long>>>(JsonSerializerOptions.Web)!,
    Folders = sections.GetProperty("xmk_dl_folders").Deserialize<Dictionary<string, ExtensionFolderRecord>>(JsonSerializerOptions.Web)!
};

var db = new AppDb(args[0]);
// Migration runs before the repository is used, so the tables the import writes to exist even on a
// new database file.
await new MigrationRunner(db).MigrateAsync();
var repository = new AppRepository(db);
var imported = await repository.ImportDownloaderReportAsync(document, reportPath, CancellationToken.None);
Console.WriteLine($"Imported {imported} entries from {reportPath}");

Console.WriteLine("Artists:");
foreach (var artist in await repository.GetArtistsAsync())
{
    // The handle is left-aligned in a 20-character column so the display labels line up.
    Console.WriteLine($"  {artist.HandleLabel,-20} {artist.DisplayLabel}");
}

var dashboard = await repository.GetDashboardSnapshotAsync();
Console.WriteLine($"Dashboard: {dashboard.ArtistCount} artists, {dashboard.NewPostCount} new posts, {dashboard.NewMediaCount} new media, {dashboard.FailedArtistCount} failed, sync {dashboard.SyncStatus}");
return 0;

/*
 * Tests the repository's two import paths, each against a fresh TestDatabase. The downloader
 * report holds users, per-user history keyed by media key with millisecond timestamps, and
 * folders. The extension document holds folders, artists and saved-media history. Each builder
 * returns a new document, so a test can derive its reimport variant with a with expression. The
 * tests check that a reimport updates existing rows instead of adding new ones, that edits made
 * between imports survive, and that one bad history entry rolls back the whole report import.
 */
using XArtistMonitor.Core.Models;
using XArtistMonitor.Storage;

namespace XArtistMonitor.Tests;

public class ImportTests
{
    private static ExtensionExportDocument Report(long aliceSecondKey = 2_000) => new()
    {
        SourcePath = "/exports/report.json",
        RawJson = """{"xmk_dl_users":{}}""",
        Users = new Dictionary<string, ExtensionUserRecord>
        {
            ["@Alice"] = new() { ScreenName = "Alice", DisplayName = "Alice Art", LastUpdated = 1_700_000_000_000 },
            ["bob"] = new() { ScreenName = "", DisplayName = "Bob" }
        },
        History = new Dictionary<string, IReadOnlyDictionary<string, long>>
        {
            ["alice"] = new Dictionary<string, long> { ["k\"1"] = 1_000, ["k2"] = aliceSecondKey },
            ["Carol"] = new Dictionary<string, long> { ["k3"] = 3_000 }
        },
        Folders = new Dictionary<string, ExtensionFolderRecord>
        {
            ["alice"] = new() { ScreenName = "Alice", LastDownloadId = 7, LastRelativeDir = "X-Media-Saver/alice", LastAbsoluteDir = "/media/X-Media-Saver/alice", RelativeDirs = ["X-Media-Saver/alice"] }
        }
    };

    [Fact]
    public async Task DownloaderReport_ImportsArtistsHistoryAndFoldersAndUpdatesInPlaceOnReimport()
    {
        var database = await TestDatabase.CreateAsync();

        var first = await database.Repository.ImportDownloaderReportAsync(Report(), "/exports/report.json", CancellationToken.None);
        // These edits stand in for user changes made between imports. The later assertions show
        // the reimport keeps the renamed display name and the pin.
        await database.ExecAsync("UPDATE artists SET display_name = 'Renamed by user', is_pinned = 1 WHERE screen_name_lower = 'alice';");
        var moved = Path.Combine(database.Folder, "Moved", "X-Media-Saver");
        // After the root is moved, the reimport still leaves exactly one storage root, holding the
        // moved path and marked inactive, even though the report's folder names the old absolute
        // directory.
        await new StorageRootService(database.Repository, new PathSignatureService()).UpdateRootPathAsync((string)(await database.ScalarAsync("SELECT root_id FROM storage_roots;"))!, moved);
        // Only Users changes in the second report. Alice is now spelled in lower case, while
        // History and Folders are unchanged.
        var second = await database.Repository.ImportDownloaderReportAsync(Report() with { Users = new Dictionary<string, ExtensionUserRecord> { ["alice"] = new() { ScreenName = "alice" } } }, "/exports/report.json", CancellationToken.None);

        Assert.Equal((6, 5), (first, second));
        var artists = await database.Repository.GetArtistsAsync();
        // Artists come back in name order. Alice keeps the edited display name, bob falls back to
        // the key because his ScreenName is empty, and carol has no display name because she
        // appears only in History.
        Assert.Equal(new[] { ("alice", "Renamed by user"), ("bob", "Bob"), ("carol", null) }, artists.Select(a => (a.ScreenNameLower, a.DisplayName)));
        Assert.Equal(new[] { "alice", "bob", "Carol" }, artists.Select(a => a.ScreenName));
        var alice = await database.Repository.GetArtistRecordAsync(artists[0].ArtistId);
        Assert.True(alice!.ImportedFromExtension && alice.IsPinned);
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1_700_000_000_000), alice.ExtensionLastUpdatedAt);
        // Three rows remain after two imports of the same keys (k"1, k2, k3), so history is keyed
        // by media key and not duplicated.
        Assert.Equal(3L, await database.CountAsync("extension_download_history"));
        // The embedded quote is escaped in the stored raw JSON, and the timestamp is kept as a
        // number.
        Assert.Equal("""{"source_media_key":"k\"1","timestamp_ms":1000}""", await database.ScalarAsync("SELECT raw_json FROM extension_download_history WHERE source_media_key = 'k\"1';"));
        Assert.Equal(2L, await database.CountAsync("artist_screen_name_history"));
        Assert.Equal(1L, await database.CountAsync("extension_folders"));
        // Each of the two imports writes one success entry to the log.
        Assert.Equal(2L, await database.CountAsync("import_log", "status = 'success'"));
        Assert.Equal(6L, await database.CountAsync("import_raw_snapshots"));
        Assert.Equal(moved, await database.ScalarAsync("SELECT absolute_path FROM storage_roots WHERE is_active = 0 AND folder_name = 'X-Media-Saver';"));
        Assert.Equal(1L, await database.CountAsync("storage_roots"));
    }

    [Fact]
    public async Task DownloaderReport_RollsBackEverythingWhenAnEntryFails()
    {
        var database = await TestDatabase.CreateAsync();

        // A timestamp of long.MaxValue milliseconds is beyond what DateTimeOffset can represent,
        // so converting alice's second key throws partway through the import.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => database.Repository.ImportDownloaderReportAsync(Report(long.MaxValue), "/exports/report.json", CancellationToken.None));

        // Every table is empty, including artists and log rows that were written before the
        // failing entry, so the whole import runs in one transaction.
        foreach (var table in new[] { "artists", "import_log", "import_raw_snapshots", "extension_download_history", "extension_folders", "storage_roots" })
        {
            Assert.Equal(0L, await database.CountAsync(table));
        }
    }

    /// <summary>
    /// The document mixes good and bad input. One folder has an unknown scan status and another has
    /// a blank path. One artist name has a trailing space and another is blank. One history entry
    /// has neither an artist nor a post URL, one names an artist only through its post URL, and one
    /// is marked not saved.
    /// </summary>
    private static ExtensionImportDocument Document() => new()
    {
        DownloadRoot = "/media/saved",
        Folders =
        [
            new() { FolderPath = "/media/other", FolderKind = "save", ScanStatus = "bogus", FilesFoundCount = 4 },
            new() { FolderPath = " " }
        ],
        Artists =
        [
            new() { ArtistId = "fa1", ScreenName = "Alice ", DisplayName = "Alice", Status = "active", CreatedAt = "2026-01-01T00:00:00Z" },
            new() { ScreenName = "Bob", Notes = "n" },
            new() { ScreenName = "  " }
        ],
        History =
        [
            new() { ArtistId = "fa1", PhotoUrl = "https://x.com/alice/status/1", ImageUrl = "https://pbs.twimg.com/media/one?format=png&name=orig", ThumbnailUrl = "https://pbs.twimg.com/media/one?name=thumb", CreatedAt = "2026-02-01T09:00:00Z", FirstSeenAt = "2026-02-01T09:00:00Z" },
            new() { PhotoUrl = "https://x.com/dave/status/2", MediaUrl = "https://video.twimg.com/two.mp4", CreatedAt = "2026-02-01T10:00:00Z" },
            new() { ArtistId = "fa1", PhotoUrl = "https://x.com/alice/status/3", ImageUrl = "https://pbs.twimg.com/media/three.jpg", IsSaved = false, CreatedAt = "2026-02-02T10:00:00Z" },
            new() { ImageUrl = "https://pbs.twimg.com/media/orphan.jpg" },
            new() { PhotoUrl = "https://x.com/alice/status/4", ImageUrl = "https://pbs.twimg.com/media/four.jpg", CreatedAt = "2026-02-01T11:00:00Z" }
        ]
    };

    [Fact]
    public async Task ExtensionDocument_ImportsFoldersArtistsAndSavedMediaAndUpdatesInPlaceOnReimport()
    {
        var database = await TestDatabase.CreateAsync();

        var first = await database.Repository.ImportExtensionDocumentAsync(Document());
        var counts = await CountsAsync(database);
        // The second import reuses alice's name under a new artist id and replays post 1 with a
        // new file name and first-seen time. This checks which fields the upsert overwrites and
        // which it keeps.
        var second = await database.Repository.ImportExtensionDocumentAsync(Document() with
        {
            Artists = [new() { ArtistId = "other-id", ScreenName = "alice", DisplayName = "Alice 2", CreatedAt = "2030-01-01T00:00:00Z" }],
            History = [new() { ArtistId = "fa1", PhotoUrl = "https://x.com/alice/status/1", ImageUrl = "https://pbs.twimg.com/media/one?format=png&name=orig", SuggestedFileName = "renamed.png", FirstSeenAt = "2030-01-01T00:00:00Z" }]
        });

        // Two of the three artists and four of the five history entries are imported, because the
        // blank name and the entry with no post are skipped.
        Assert.Equal((2, 4, 2, "success"), (first.ImportedArtists, first.ImportedHistoryItems, first.ImportedFolders, first.Status));
        // Identical row counts across seven tables show that the reimport added nothing.
        Assert.Equal(counts, await CountsAsync(database));
        Assert.Equal(2L, await database.CountAsync("import_jobs", "status = 'success'"));
        // The artist keeps its first id and creation time and takes only the new display name.
        Assert.Equal(("fa1", "Alice 2", "2026-01-01T00:00:00.0000000+00:00"), ((string)(await database.ScalarAsync("SELECT artist_id FROM followed_artists WHERE screen_name_lower = 'alice';"))!, (string)(await database.ScalarAsync("SELECT display_name FROM followed_artists WHERE screen_name_lower = 'alice';"))!, (string)(await database.ScalarAsync("SELECT created_at FROM followed_artists WHERE screen_name_lower = 'alice';"))!));
        // The entry without an artist id creates an artist named from its post URL.
        Assert.Equal(1L, await database.CountAsync("followed_artists", "screen_name_lower = 'dave' AND profile_url = 'https://x.com/dave/status/2'"));
        Assert.Equal(0L, await database.CountAsync("posts", "artist_id NOT IN (SELECT artist_id FROM followed_artists)"));
        // first_seen_at keeps the earlier value instead of taking the reimported one.
        Assert.Equal(1L, await database.CountAsync("posts", "post_url = 'https://x.com/alice/status/1' AND first_seen_at = '2026-02-01T09:00:00.0000000+00:00'"));
        // The new suggested name replaces the old one, and the extension comes from the format
        // query parameter.
        Assert.Equal(1L, await database.CountAsync("media_files", "suggested_file_name = 'renamed.png' AND extension = 'png' AND original_url IS NULL"));
        // With no suggested name, the file name is taken from the last segment of the media URL.
        Assert.Equal(1L, await database.CountAsync("media_files", "media_type = 'video' AND suggested_file_name = 'two.mp4'"));
        // The entry marked not saved is stored hidden and removed instead of being dropped.
        Assert.Equal(1L, await database.CountAsync("media_files", "visibility = 'hidden' AND media_status = 'removed'"));
        Assert.Equal(1L, await database.CountAsync("saved_folders", "is_default = 1 AND folder_path = '/media/saved'"));
        // The unknown scan status is stored as idle, and the folder's file count is kept.
        Assert.Equal(1L, await database.CountAsync("saved_folders", "scan_status = 'idle' AND files_found_count = 4"));
        Assert.Equal("/media/saved", await database.ScalarAsync("SELECT download_root FROM workspace_settings;"));
        // Entries one, two and four share a day and give a count of three. The unsaved third entry
        // is left out of the timeline.
        Assert.Equal(new[] { (new DateOnly(2026, 2, 1), 3) }, (await database.Repository.GetSavedMediaTimelineAsync(new DateOnly(2026, 1, 1))).Select(p => (p.Date, p.Count)));
    }

    /// <summary>
    /// Joining the counts into one string lets two snapshots be compared in a single assertion.
    /// </summary>
    private static async Task<string> CountsAsync(TestDatabase database)
    {
        var counts = new List<long>();
        foreach (var table in new[] { "followed_artists", "posts", "media_files", "thumbnails", "saved_folders", "app_state", "workspace_settings" })
        {
            counts.Add(await database.CountAsync(table));
        }

        return string.Join(",", counts);
    }
}

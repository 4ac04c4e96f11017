/*
 * Exercises the SQLite repository through TestDatabase, which seeds rows with raw SQL or helpers;
 * the tests then read those rows back through the repository's query methods. Each test builds its
 * own fresh database and writes only the rows one area needs: artists, dashboard, selector
 * diagnostics, download queue, library timeline, events, screensaver profiles or update records.
 * It then checks the ordering, filtering, defaults and upsert rules the repository applies.
 * Several tests compare whole records using with-copies, so a change in which columns a query
 * fills shows up as an inequality.
 */
using XArtistMonitor.Core.Enums;
using XArtistMonitor.Core.Models;

namespace XArtistMonitor.Tests;

public class RepositoryTests
{
    [Fact]
    public async Task Artists_SearchListDetailAndAutoSync()
    {
        var database = await TestDatabase.CreateAsync();
        var repository = database.Repository;
        // Three artists: a1 has a display name, a2 is pinned and a3 is removed. Together they test
        // ordering, search and status parsing.
        await database.AddArtistAsync("a1", "Alice", displayName: "Alice Art");
        await database.AddArtistAsync("a2", "Bob", pinned: 1);
        await database.AddArtistAsync("a3", "Gone", status: "removed");
        await database.ExecAsync("INSERT INTO artist_collection_status(artist_id, last_status, new_media_count, media_count) VALUES('a1', 'success', 3, 7);");
        await database.AddQueueAsync("q1", "a1", "queued", "2026-01-01T00:00:00Z", "m1");
        await database.AddQueueAsync("q2", "a1", "complete", "2026-01-02T00:00:00Z", "m2");
        await database.ExecAsync("INSERT INTO posts(post_id, artist_id, text, created_at) VALUES('p1', 'a1', 'hello', '2026-01-01T00:00:00Z');");
        await database.ExecAsync("INSERT INTO media_items(media_id, artist_id, post_id, media_type) VALUES('m1', 'a1', 'p1', 'photo');");
        await repository.SaveAppEventAsync(new AppEventRecord { EventType = "sync", Title = "Synced", RelatedArtistId = "a1" });

        // The removed artist is left out of the default list, and the pinned one comes first.
        Assert.Equal(new[] { "a2", "a1" }, (await repository.GetArtistsAsync()).Select(a => a.ArtistId));
        // The search term is matched after trimming and regardless of case; here it hits only a1's
        // display name.
        var found = Assert.Single(await repository.GetArtistsAsync(" ART "));
        // SavedCount is read from media_count and NewMediaCount from new_media_count, and the
        // profile URL uses the lowercased screen name.
        Assert.Equal((7, 3, "https://x.com/alice"), (found.SavedCount, found.NewMediaCount, found.ProfileUrl));
        Assert.Empty(await repository.GetArtistsAsync("nobody"));

        // Returns whether a row was changed, so an unknown id gives false instead of an error.
        Assert.True(await repository.SetArtistAutoSyncEnabledAsync("a2", false));
        Assert.False(await repository.SetArtistAutoSyncEnabledAsync("missing", false));
        var statuses = await repository.GetArtistQueueStatusesAsync();
        // Unlike the artist list, queue statuses include the removed a3. a2, whose auto sync was
        // just turned off, is expected last.
        Assert.Equal(new[] { "a1", "a3", "a2" }, statuses.Select(s => s.ArtistId));
        // Only the queued entry counts as pending; the complete one does not.
        Assert.Equal(1, statuses[0].PendingMediaCount);
        Assert.False(statuses[2].IsAutoSyncEnabled);

        var detail = await repository.GetArtistDetailAsync("a1");
        Assert.NotNull(detail);
        Assert.Equal("hello", Assert.Single(detail.Posts).Text);
        // The stored media_type photo maps to MediaType.Image.
        Assert.Equal(MediaType.Image, Assert.Single(detail.Media).MediaType);
        // Queue entries are expected newest queued_at first, so q2 comes before q1.
        Assert.Equal(new[] { "q2", "q1" }, detail.DownloadQueue.Select(q => q.QueueId));
        // The event is tied to the artist through RelatedArtistId.
        Assert.Equal("Synced", Assert.Single(detail.Events).Title);
        Assert.Null(await repository.GetArtistDetailAsync("missing"));

        var removed = await repository.GetArtistRecordAsync("a3");
        Assert.Equal((ArtistStatus.Removed, "Gone"), (removed!.Status, removed.ScreenName));
        // Turning off auto sync for a2 reads back as IsExcludedFromAutoSync.
        Assert.True((await repository.GetArtistRecordAsync("a2"))!.IsExcludedFromAutoSync);
    }

    [Fact]
    public async Task Dashboard_CountsAlertsActiveDownloadsAndTheActivityFeed()
    {
        var database = await TestDatabase.CreateAsync();
        var repository = database.Repository;
        await database.AddArtistAsync("a1", "alice");
        await database.AddArtistAsync("a2", "bob");
        // Both failed and selector_error count toward FailedArtistCount, and NewMediaCount sums to
        // 2 + 1 = 3. Only a1 has a next eligible sync time, and that becomes NextSyncAt.
        await database.ExecAsync("INSERT INTO artist_collection_status(artist_id, last_status, new_media_count, next_eligible_sync_at) VALUES('a1', 'failed', 2, '2026-03-01T00:00:00+00:00'), ('a2', 'selector_error', 1, NULL);");
        // One run has a NULL status, and the dashboard is still expected to report Idle.
        await database.ExecAsync("INSERT INTO collection_runs(run_id, status, started_at) VALUES('r1', 'done', '2026-01-01T00:00:00Z'), ('r2', NULL, '2026-01-02T00:00:00Z');");
        // Seven entries, one per status, with queued_at increasing along with the index.
        foreach (var (status, index) in new[] { "queued", "downloading", "deferred_storage_missing", "failed", "paused", "complete", "skipped_duplicate" }.Select((s, i) => (s, i)))
        {
            await database.AddQueueAsync($"q{index}", "a1", status, $"2026-01-0{index + 1}T00:00:00Z", $"m{index}");
        }

        // Alerts take warn and error events in any casing and skip info. The warning, one minute
        // old, is listed before the two-minute-old error.
        await repository.SaveAppEventAsync(new AppEventRecord { EventType = "x", Severity = "WARN", Title = "warned", CreatedAt = DateTimeOffset.UtcNow.AddMinutes(-1) });
        await repository.SaveAppEventAsync(new AppEventRecord { EventType = "x", Severity = "info", Title = "fine" });
        await repository.SaveAppEventAsync(new AppEventRecord { EventType = "x", Severity = "error", Title = "broke", CreatedAt = DateTimeOffset.UtcNow.AddMinutes(-2) });

        await database.ExecAsync("""
INSERT INTO activity_posts(post_id, artist_id, post_url, text, created_at, collected_at) VALUES
  ('p1', 'a1', 'u', 'older', '2026-01-01T00:00:00Z', 'now'),
  ('p2', 'a2', 'u', 'newer', '2026-01-02T00:00:00Z', 'now');
INSERT INTO activity_media_items(media_id, artist_id, post_id, media_type, media_key, media_url, thumbnail_url, collected_at) VALUES
  ('m1', 'a1', 'p1', 'photo', NULL, 'https://pbs.twimg.com/media/abc?format=jpg', NULL, 'now'),
  ('m2', 'a1', 'p1', 'photo', '3_1', 'https://pbs.twimg.com/media/abc.jpg', NULL, 'now'),
  ('m3', 'a1', 'p1', 'photo', NULL, 'https://pbs.twimg.com/profile_images/me.jpg', NULL, 'now'),
  ('m4', 'a1', 'p1', 'video', NULL, 'https://video.twimg.com/v.mp4', NULL, 'now');
""");

        var snapshot = await repository.GetDashboardSnapshotAsync();

        Assert.Equal((2, 3, 2, "Idle"), (snapshot.ArtistCount, snapshot.NewMediaCount, snapshot.FailedArtistCount, snapshot.SyncStatus));
        Assert.Equal(DateTimeOffset.Parse("2026-03-01T00:00:00+00:00"), snapshot.NextSyncAt);
        Assert.Equal(new[] { "warned", "broke" }, snapshot.Alerts.Select(a => a.Title));
        // Complete and skipped_duplicate entries are not active. deferred_storage_missing leads,
        // and the rest keep queued_at order: q0, q1, q3, q4.
        Assert.Equal(
            new[] { DownloadStatus.DeferredStorageMissing, DownloadStatus.Queued, DownloadStatus.Downloading, DownloadStatus.Failed, DownloadStatus.Paused },
            snapshot.ActiveDownloads.Select(d => d.Status));
        // Activities are ordered by post creation time, newest first.
        Assert.Equal(new[] { "p2", "p1" }, snapshot.RecentActivities.Select(a => a.PostId));
        var post = snapshot.RecentActivities[1];
        // m1 and m2 point at the same image in two URL forms, and only m2, the one with a media
        // key, is expected. The profile image m3 is dropped and the video m4 is kept.
        Assert.Equal(new[] { "m2", "m4" }, post.Media.Select(m => m.MediaId));
        // MediaCount is the number of media left after that filtering, 2, not the four stored
        // rows.
        Assert.Equal((2, MediaType.Video), (post.MediaCount, post.Media[1].MediaType));
        // The argument caps the number of activities returned.
        Assert.Single(await repository.GetRecentActivitiesAsync(1));
    }

    [Fact]
    public async Task SelectorDiagnostics_UpsertReplacesAndListsNewestFirst()
    {
        var repository = (await TestDatabase.CreateAsync()).Repository;
        // This is created an hour back, so that the later-saved time diagnostic sorts ahead of it.
        var first = new SelectorDiagnosticRecord { SelectorName = "article", MatchCount = 1, CreatedAt = DateTimeOffset.UtcNow.AddHours(-1) };
        await repository.SaveSelectorDiagnosticAsync(first);
        await repository.SaveSelectorDiagnosticAsync(new SelectorDiagnosticRecord { SelectorName = "time", Status = "warn" });
        // Saving a copy of the same record again replaces its row instead of adding one, and keeps
        // the earlier CreatedAt that the copy carries.
        await repository.SaveSelectorDiagnosticAsync(first with { MatchCount = 5, Status = "ok" });

        var diagnostics = await repository.GetSelectorDiagnosticsAsync();

        // time is the newest, so it leads, and its unset MatchCount reads back as 0; article shows
        // the replacing values.
        Assert.Equal(new[] { ("time", 0, "warn"), ("article", 5, "ok") }, diagnostics.Select(d => (d.SelectorName, d.MatchCount, d.Status)));
        // The argument limits how many diagnostics are returned.
        Assert.Single(await repository.GetSelectorDiagnosticsAsync(1));
    }

    [Fact]
    public async Task DownloadQueue_ListsByStatusRankWithSummaryAndRecentPerArtist()
    {
        var database = await TestDatabase.CreateAsync();
        await database.AddQueueAsync("q1", "a1", "complete", "2026-01-01T00:00:00Z", "m1", "/lib/a.jpg");
        await database.AddQueueAsync("q2", "a1", "queued", "2026-01-02T00:00:00Z", "m2");
        await database.AddQueueAsync("q3", "a2", "queued", "2026-01-03T00:00:00Z", "m3");
        await database.AddQueueAsync("q4", "a2", "deferred_storage_missing", "2026-01-04T00:00:00Z", "m4");
        // Gives q1 a retry count and a start time, to check that these columns are mapped.
        await database.ExecAsync("UPDATE download_queue SET retries = 2, started_at = '2026-01-05T00:00:00Z' WHERE queue_id = 'q1';");

        var queue = await database.Repository.GetDownloadQueueAsync();
        var summary = await database.Repository.GetDownloadQueueSummaryAsync();
        await using var connection = await database.Db.OpenConnectionAsync();
        // This query runs on a connection that the caller opens and disposes, and lists the
        // entries of one artist.
        var recent = await database.Repository.GetRecentDownloadQueueAsync(connection, "a1");

        // Entries are ordered by status rank, deferred first and complete last, with the two
        // queued entries newest first.
        Assert.Equal(new[] { "q4", "q3", "q2", "q1" }, queue.Select(q => q.QueueId));
        var complete = queue[3];
        // DisplayName is expected to be q1.jpg even though the target file is a.jpg.
        Assert.Equal((DownloadStatus.Complete, 2, "/lib/a.jpg", "q1.jpg"), (complete.Status, complete.Retries, complete.TargetLocalPath, complete.DisplayName));
        Assert.Equal(DateTimeOffset.Parse("2026-01-05T00:00:00Z"), complete.StartedAt);
        // The summary counts entries per status; nothing is downloading or failed here.
        Assert.Equal((2, 0, 1, 0, 1), (summary.Queued, summary.Downloading, summary.Complete, summary.Failed, summary.DeferredStorageMissing));
        Assert.Equal(new[] { "q2", "q1" }, recent.Select(q => q.QueueId));
        // The per-artist row must equal the full-queue row once the fields that only one of the
        // two queries fills are aligned. MediaType and PostId are copied over, and
        // ScreenNameLower, Progress and FinishedAt are reset.
        Assert.Equal(queue[3] with { MediaType = recent[1].MediaType, PostId = recent[1].PostId }, recent[1] with { ScreenNameLower = "", Progress = 0, FinishedAt = null });
    }

    [Fact]
    public async Task Library_TimelineCountsVisibleFilesAndHideSkipsBlankIds()
    {
        var database = await TestDatabase.CreateAsync();
        // Five files: two visible on the start date, one visible two days later, one hidden on
        // that same later day, and one visible before the start date.
        await database.ExecAsync("""
INSERT INTO media_files(media_id, visibility, created_at, updated_at) VALUES
  ('m1', 'visible', '2026-01-01T10:00:00Z', 'now'),
  ('m2', 'visible', '2026-01-01T12:00:00Z', 'now'),
  ('m3', 'visible', '2026-01-03T12:00:00Z', 'now'),
  ('m4', 'hidden', '2026-01-03T12:00:00Z', 'now'),
  ('m5', 'visible', '2025-12-31T12:00:00Z', 'now');
""");
        var repository = database.Repository;

        // The timeline counts visible files per day from the start date on. m4 is hidden, m5 is
        // too early, and days with no files are absent.
        Assert.Equal(
            new[] { (new DateOnly(2026, 1, 1), 2), (new DateOnly(2026, 1, 3), 1) },
            (await repository.GetSavedMediaTimelineAsync(new DateOnly(2026, 1, 1))).Select(p => (p.Date, p.Count)));
        // Blank or whitespace ids are skipped and hide nothing.
        Assert.Equal(0, await repository.HideUnavailableLibraryMediaAsync(new[] { "", "  " }));
        // Only m1 and m3 are newly hidden, so the count is 2: M1 adds nothing beyond m1, and m4 is
        // already hidden.
        Assert.Equal(2, await repository.HideUnavailableLibraryMediaAsync(new[] { "m1", "M1", "m3", "m4" }));
        // Hiding a file that is already hidden counts 0.
        Assert.Equal(0, await repository.HideUnavailableLibraryMediaAsync(new[] { "m1" }));
        // Only m2 remains visible in range.
        Assert.Equal(new[] { 1 }, (await repository.GetSavedMediaTimelineAsync(new DateOnly(2026, 1, 1))).Select(p => p.Count));
    }

    [Fact]
    public async Task Events_NewestFirstWithLimitAndDuplicateIdsRefused()
    {
        var repository = (await TestDatabase.CreateAsync()).Repository;
        var old = new AppEventRecord { EventType = "a", Title = "old", Detail = "d", CreatedAt = DateTimeOffset.UtcNow.AddDays(-1) };
        await repository.SaveAppEventAsync(old);
        await repository.SaveAppEventAsync(new AppEventRecord { EventType = "b", Title = "new", Severity = "warn" });

        // Events are listed newest CreatedAt first.
        Assert.Equal(new[] { "new", "old" }, (await repository.GetEventsAsync()).Select(e => e.Title));
        Assert.Equal("new", Assert.Single(await repository.GetEventsAsync(1)).Title);
        // A negative limit returns every event. The stored time round-trips through the O format,
        // so the expected record is normalised the same way before the records are compared.
        Assert.Equal(old with { CreatedAt = DateTimeOffset.Parse(old.CreatedAt.ToString("O")) }, (await repository.GetEventsAsync(-1))[1]);
        // Saving an event whose id already exists throws instead of replacing it.
        await Assert.ThrowsAsync<Microsoft.Data.Sqlite.SqliteException>(() => repository.SaveAppEventAsync(old));
    }

    [Fact]
    public async Task ScreensaverProfiles_UpsertKeepsPlaceAndCreatedAt()
    {
        var repository = (await TestDatabase.CreateAsync()).Repository;
        var first = new ScreensaverProfileRecord { ProfileName = "One", CreatedAt = DateTimeOffset.Parse("2026-01-01T00:00:00Z") };
        await repository.UpsertScreensaverProfileAsync(first);
        await repository.UpsertScreensaverProfileAsync(new ScreensaverProfileRecord { ProfileName = "Two", ArtistScope = null, IsEnabled = false });
        // This has the same id as the first profile. The new name and interval are saved, but
        // CreatedAt stays the original one and the profile keeps its first place in the list.
        await repository.UpsertScreensaverProfileAsync(first with { ProfileName = "One again", IntervalSeconds = 30, CreatedAt = DateTimeOffset.UtcNow });

        var profiles = await repository.GetScreensaverProfilesAsync();

        // Two was saved without an interval, so the default of 10 applies, and its IsEnabled false
        // is kept.
        Assert.Equal(new[] { ("One again", 30, true), ("Two", 10, false) }, profiles.Select(p => (p.ProfileName, p.IntervalSeconds, p.IsEnabled)));
        // These are the defaults for an unset profile: Slideshow mode and artist scope all.
        Assert.Equal((DateTimeOffset.Parse("2026-01-01T00:00:00Z"), ScreensaverMode.Slideshow, "all"), (profiles[0].CreatedAt, profiles[0].Mode, profiles[0].ArtistScope));
        // An explicit null scope is stored as null and not replaced by all.
        Assert.Null(profiles[1].ArtistScope);
    }

    [Fact]
    public async Task UpdateRecords_TwoPhaseWritesAndLatestReads()
    {
        var repository = (await TestDatabase.CreateAsync()).Repository;
        // With no checks saved, the latest check is null.
        Assert.Null(await repository.GetLatestUpdateCheckAsync());
        var check = new UpdateCheckRecord { ManifestUrl = "https://github.com/m.json", Channel = UpdateChannel.Beta, InstalledVersion = "1.0.0", StartedAt = DateTimeOffset.UtcNow.AddMinutes(-1) };
        await repository.SaveUpdateCheckAsync(check);
        // The second save of the same check id fills in the result fields. Its ManifestUrl of
        // ignored is not applied, so the URL from the first save stays.
        await repository.SaveUpdateCheckAsync(check with { ManifestUrl = "ignored", Status = "update_available", LatestVersion = "1.1.0", UpdateAvailable = true, FinishedAt = DateTimeOffset.UtcNow });
        var download = new UpdateDownloadRecord { CheckId = check.CheckId, RemoteUrl = "https://github.com/s.exe", FileName = "s.exe", TargetPath = "/tmp/s.exe", ExpectedSizeBytes = 3 };
        await repository.SaveUpdateDownloadAsync(download);
        // A download that has not been verified is not returned as the latest verified one.
        Assert.Null(await repository.GetLatestVerifiedUpdateDownloadAsync());
        await repository.SaveUpdateDownloadAsync(download with { Status = "verified", ActualSizeBytes = 3, ActualSha256 = "ab", FinishedAt = DateTimeOffset.UtcNow });
        // A later failed download without a check id must not displace the verified one.
        await repository.SaveUpdateDownloadAsync(new UpdateDownloadRecord { RemoteUrl = "u", FileName = "f", TargetPath = "t", Status = "failed" });

        var latest = await repository.GetLatestUpdateCheckAsync();
        var verified = await repository.GetLatestVerifiedUpdateDownloadAsync();

        Assert.Equal(("https://github.com/m.json", UpdateChannel.Beta, "update_available", "1.1.0", true), (latest!.ManifestUrl, latest.Channel, latest.Status, latest.LatestVersion, latest.UpdateAvailable));
        Assert.NotNull(latest.FinishedAt);
        Assert.Equal((download.DownloadId, check.CheckId, 3L, "ab"), (verified!.DownloadId, verified.CheckId, verified.ActualSizeBytes, verified.ActualSha256));
    }
}

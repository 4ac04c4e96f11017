/*
 * Reads and writes the app's SQLite tables: daily counts of saved media, the download queue and
 * its summary, app events, screensaver profiles, selector diagnostics and update checks and
 * downloads. The central operation imports an extension document, merging folders, artists and
 * history items into the folder, artist, post, media and thumbnail tables. Every method runs its
 * SQL inside a callback passed to WithConnectionAsync, so none of them opens or keeps a connection
 * itself. Write callbacks return 0 only because the helper's callback yields a value, which their
 * callers discard. Almost every write is an upsert, so saving the same record again updates its
 * row instead of adding another.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Text.Json;
using XArtistMonitor.Core.Enums;
using XArtistMonitor.Core.Models;

namespace XArtistMonitor.Data;

public sealed partial class AppRepository
{
    /// <summary>
    /// Returns one point per calendar day from startDate onward on which visible media rows were
    /// created, in ascending date order. Days with no saved media produce no point at all, so a
    /// caller drawing a continuous timeline has to fill those gaps itself.
    /// </summary>
    public async Task<IReadOnlyList<SavedMediaTimelinePoint>> GetSavedMediaTimelineAsync(DateOnly startDate, CancellationToken cancellationToken = default)
    {
        return await WithConnectionAsync(async connection =>
        {
            var points = new List<SavedMediaTimelinePoint>();
            await using var command = connection.CreateCommand();
            // Both sides of the filter are "yyyy-MM-dd" text, so SQLite's string comparison
            // follows calendar order. Grouping by date(created_at) collapses every row created on
            // the same day into one count.
            command.CommandText =
"""
SELECT date(created_at) AS saved_date, COUNT(*) AS saved_count
FROM media_files
WHERE visibility = 'visible' AND date(created_at) >= @start_date
GROUP BY date(created_at)
ORDER BY saved_date;
""";
            // The fixed pattern keeps the bound value the same four-two-two digit form that date()
            // produces; a different shape would break the text comparison in the WHERE clause.
            command.Parameters.AddWithValue("@start_date", startDate.ToString("yyyy-MM-dd"));

            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // A day whose text does not parse as a date is skipped silently instead of failing
                // the whole timeline.
                if (DateOnly.TryParse(reader.GetString(0), out var parsed))
                {
                    points.Add(new SavedMediaTimelinePoint
                    {
                        Date = parsed,
                        Count = reader.GetInt32OrZero(1)
                    });
                }
            }

            return points;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns every download queue row, mapped onto DownloadQueueRecord under different names:
    /// final_image_url becomes DownloadUrl, suggested_file_name becomes DisplayName,
    /// suggested_output_path becomes TargetRelativePath, downloaded_file_path becomes
    /// TargetLocalPath, last_attempted_at becomes StartedAt and created_at becomes QueuedAt.
    /// </summary>
    public async Task<IReadOnlyList<DownloadQueueRecord>> GetDownloadQueueAsync(CancellationToken cancellationToken = default)
    {
        return await WithConnectionAsync(async connection =>
        {
            var records = new List<DownloadQueueRecord>();
            await using var command = connection.CreateCommand();
            // Rows are grouped by a fixed status rank, then newest first within each group. For
            // example, a 'failed' row created after a 'queued' row still sorts below it, because
            // rank 3 comes after rank 1; any status outside the listed five gets rank 5 and lands
            // last.
            command.CommandText =
"""
SELECT download_queue_id, artist_id, post_id, media_id, final_image_url, suggested_file_name,
       suggested_output_path, download_status, downloaded_file_path, file_hash, file_size_bytes,
       width, height, error_message, retry_count, last_attempted_at, created_at, updated_at
FROM download_queue
ORDER BY
  CASE download_status
    WHEN 'deferred_storage_missing' THEN 0
    WHEN 'queued' THEN 1
    WHEN 'downloading' THEN 2
    WHEN 'failed' THEN 3
    WHEN 'complete' THEN 4
    ELSE 5
  END,
  created_at DESC;
""";

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // Columns are read by position, so the ordinals here must stay in step with the
                // SELECT list. The hash, size and dimension columns in positions 9 to 12 are
                // selected but not read into the record. Queue id, URL, file name, status, retry
                // count and created_at are read without a null check, so a NULL in any of them
                // throws.
                records.Add(new DownloadQueueRecord
                {
                    QueueId = reader.GetString(0),
                    ArtistId = reader.IsDBNull(1) ? null : reader.GetString(1),
                    PostId = reader.IsDBNull(2) ? null : reader.GetString(2),
                    MediaId = reader.IsDBNull(3) ? null : reader.GetString(3),
                    DownloadUrl = reader.GetString(4),
                    DisplayName = reader.GetString(5),
                    TargetRelativePath = reader.IsDBNull(6) ? null : reader.GetString(6),
                    Status = DbEnumMapper.ParseDownloadStatus(reader.GetString(7)),
                    TargetLocalPath = reader.IsDBNull(8) ? null : reader.GetString(8),
                    ErrorMessage = reader.IsDBNull(13) ? null : reader.GetString(13),
                    Retries = reader.GetInt32(14),
                    StartedAt = reader.IsDBNull(15) ? null : DateTimeOffset.Parse(reader.GetString(15), CultureInfo.InvariantCulture),
                    QueuedAt = DateTimeOffset.Parse(reader.GetString(16), CultureInfo.InvariantCulture)
                });
            }

            return records;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the single row of the v_download_queue_summary view; each NULL count becomes 0.
    /// </summary>
    public async Task<DownloadQueueSummary> GetDownloadQueueSummaryAsync(CancellationToken cancellationToken = default)
    {
        return await WithConnectionAsync(async connection =>
        {
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT queued, downloading, complete, failed, deferred_storage_missing FROM v_download_queue_summary;";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // If the view returns no row at all, the method falls through to an empty summary
            // instead of returning null.
            if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                return new DownloadQueueSummary
                {
                    Queued = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                    Downloading = reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
                    Complete = reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
                    Failed = reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
                    DeferredStorageMissing = reader.IsDBNull(4) ? 0 : reader.GetInt32(4)
                };
            }

            return new DownloadQueueSummary();
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns at most limit events, newest first by created_at; the limit is bound as a parameter,
    /// not built into the SQL text.
    /// </summary>
    public async Task<IReadOnlyList<AppEventRecord>> GetEventsAsync(int limit = 100, CancellationToken cancellationToken = default)
    {
        return await WithConnectionAsync(async connection =>
        {
            var rows = new List<AppEventRecord>();
            await using var command = connection.CreateCommand();
            command.CommandText =
"""
SELECT event_id, event_type, severity, title, detail, related_artist_id, related_post_id,
       related_media_id, related_run_id, created_at
FROM app_events
ORDER BY created_at DESC
LIMIT @limit;
""";
            command.Parameters.AddWithValue("@limit", limit);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                rows.Add(ReadAppEvent(reader));
            }

            return rows;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the column order of GetEventsAsync.
    /// </summary>
    private static AppEventRecord ReadAppEvent(SqliteDataReader reader) => new()
    {
        EventId = reader.GetString(0),
        EventType = reader.GetString(1),
        Severity = reader.GetString(2),
        Title = reader.GetString(3),
        Detail = reader.IsDBNull(4) ? null : reader.GetString(4),
        RelatedArtistId = reader.IsDBNull(5) ? null : reader.GetString(5),
        RelatedPostId = reader.IsDBNull(6) ? null : reader.GetString(6),
        RelatedMediaId = reader.IsDBNull(7) ? null : reader.GetString(7),
        RelatedRunId = reader.IsDBNull(8) ? null : reader.GetString(8),
        CreatedAt = DateTimeOffset.Parse(reader.GetString(9), CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Returns all screensaver profiles in rowid order. An upsert that updates an existing profile
    /// keeps its rowid, so editing a profile does not move it in the list.
    /// </summary>
    public async Task<IReadOnlyList<ScreensaverProfileRecord>> GetScreensaverProfilesAsync(CancellationToken cancellationToken = default)
    {
        return await WithConnectionAsync(async connection =>
        {
            var rows = new List<ScreensaverProfileRecord>();
            await using var command = connection.CreateCommand();
            command.CommandText =
"""
SELECT profile_id, profile_name, mode, artist_scope, is_enabled, interval_seconds, shuffle_order, created_at, updated_at
FROM screensaver_profiles
ORDER BY rowid;
""";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // Flags are stored as integers, and only the value 1 reads as true. A mode value
                // the mapper cannot read falls back to Slideshow instead of failing the whole
                // list.
                rows.Add(new ScreensaverProfileRecord
                {
                    ProfileId = reader.GetString(0),
                    ProfileName = reader.GetString(1),
                    Mode = DbEnumMapper.FromDbValue(reader.GetString(2), ScreensaverMode.Slideshow),
                    ArtistScope = reader.IsDBNull(3) ? null : reader.GetString(3),
                    IsEnabled = reader.GetInt64(4) == 1,
                    IntervalSeconds = reader.GetInt32(5),
                    ShuffleOrder = reader.GetInt64(6) == 1,
                    CreatedAt = DateTimeOffset.Parse(reader.GetString(7), CultureInfo.InvariantCulture),
                    UpdatedAt = DateTimeOffset.Parse(reader.GetString(8), CultureInfo.InvariantCulture)
                });
            }

            return rows;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Inserts a profile or, when its profile_id already exists, overwrites every column except
    /// profile_id and created_at, so the original creation time survives later saves.
    /// </summary>
    public async Task UpsertScreensaverProfileAsync(ScreensaverProfileRecord profile, CancellationToken cancellationToken = default)
    {
        _ = await WithConnectionAsync(async connection =>
        {
            await using var command = connection.CreateCommand();
            command.CommandText =
"""
INSERT INTO screensaver_profiles(
  profile_id, profile_name, mode, artist_scope, is_enabled, interval_seconds, shuffle_order, created_at, updated_at
)
VALUES(
  @profile_id, @profile_name, @mode, @artist_scope, @is_enabled, @interval_seconds, @shuffle_order, @created_at, @updated_at
)
ON CONFLICT(profile_id) DO UPDATE SET
  profile_name = excluded.profile_name,
  mode = excluded.mode,
  artist_scope = excluded.artist_scope,
  is_enabled = excluded.is_enabled,
  interval_seconds = excluded.interval_seconds,
  shuffle_order = excluded.shuffle_order,
  updated_at = excluded.updated_at;
""";
            // Timestamps are stored as round-trip "O" strings and flags as 1 or 0, the same forms
            // GetScreensaverProfilesAsync parses back.
            command.Parameters.AddWithValue("@profile_id", profile.ProfileId);
            command.Parameters.AddWithValue("@profile_name", profile.ProfileName);
            command.Parameters.AddWithValue("@mode", DbEnumMapper.ToDbValue(profile.Mode));
            // A null scope is sent as DBNull, so the column stores SQL NULL and the reader maps it
            // back to null.
            command.Parameters.AddWithValue("@artist_scope", (object?)profile.ArtistScope ?? DBNull.Value);
            command.Parameters.AddWithValue("@is_enabled", profile.IsEnabled ? 1 : 0);
            command.Parameters.AddWithValue("@interval_seconds", profile.IntervalSeconds);
            command.Parameters.AddWithValue("@shuffle_order", profile.ShuffleOrder ? 1 : 0);
            command.Parameters.AddWithValue("@created_at", profile.CreatedAt.ToString("O"));
            command.Parameters.AddWithValue("@updated_at", profile.UpdatedAt.ToString("O"));
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            return 0;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Merges an extension export into the database in a fixed order: app state and workspace
    /// settings, the download root as a folder, listed folders, artists, then history items as
    /// posts, media and thumbnails, and finally one import_jobs row. Blank folder paths, blank
    /// screen names and history items with no resolvable artist are skipped and not counted. The
    /// returned status is always "success"; an exception thrown inside the callback propagates to
    /// the caller instead.
    /// </summary>
    public async Task<ExtensionImportResult> ImportExtensionDocumentAsync(
        ExtensionImportDocument document,
        ImportSourceType sourceType = ImportSourceType.ChromeExtension,
        CancellationToken cancellationToken = default)
    {
        // The import id and start time are fixed once, so every default timestamp written during
        // this import and the import_jobs row share the same start value.
        var importId = Guid.NewGuid().ToString("N");
        var startedAt = DateTimeOffset.UtcNow;
        var importedArtists = 0;
        var importedHistory = 0;
        var importedFolders = 0;

        // The three counters are locals captured by the callback; they are updated inside it and
        // read after it completes to build the result.
        await WithConnectionAsync(async connection =>
        {
            // Workspace settings are written with DownloadRoot even when that value is blank; only
            // the saved-folder step below depends on it being non-blank.
            await UpsertAppStateAsync(connection, cancellationToken);
            await UpsertWorkspaceSettingsAsync(connection, document.DownloadRoot, cancellationToken);

            // A non-blank download root becomes the default Save folder with zeroed scan counts.
            // Its id is derived from the path, so repeating the import with the same root targets
            // the same folder id.
            if (!string.IsNullOrWhiteSpace(document.DownloadRoot))
            {
                await UpsertSavedFolderAsync(connection, new SavedFolderRecord
                {
                    SavedFolderId = StableId("saved_folder", document.DownloadRoot),
                    FolderPath = document.DownloadRoot,
                    FolderLabel = "Primary downloads",
                    FolderKind = SavedFolderKind.Save,
                    IsDefault = true,
                    IsReadable = true,
                    ScanStatus = SavedFolderScanStatus.Idle,
                    FilesFoundCount = 0,
                    MediaScannedCount = 0,
                    MissingMediaCount = 0,
                    CreatedAt = startedAt,
                    UpdatedAt = startedAt
                }, cancellationToken);
                importedFolders++;
            }

            // Each listed folder takes its own values where present, and fills the rest from
            // defaults. A missing id is derived from the path, a missing label becomes the last
            // path segment, and a missing IsDefault is true only when the path equals DownloadRoot
            // ignoring case.
            if (document.Folders is not null)
            {
                foreach (var folder in document.Folders)
                {
                    if (string.IsNullOrWhiteSpace(folder.FolderPath))
                    {
                        continue;
                    }

                    // Unparsed or missing timestamps fall back to the import start time; folder
                    // kind and scan status fall back to Save and Idle.
                    await UpsertSavedFolderAsync(connection, new SavedFolderRecord
                    {
                        SavedFolderId = folder.SavedFolderId ?? StableId("saved_folder", folder.FolderPath),
                        FolderPath = folder.FolderPath,
                        FolderLabel = folder.FolderLabel ?? Path.GetFileName(folder.FolderPath),
                        FolderKind = DbEnumMapper.ParseEnum(folder.FolderKind, SavedFolderKind.Save),
                        IsDefault = folder.IsDefault ?? string.Equals(folder.FolderPath, document.DownloadRoot, StringComparison.OrdinalIgnoreCase),
                        IsReadable = folder.IsReadable ?? true,
                        ScanStatus = DbEnumMapper.ParseEnum(folder.ScanStatus, SavedFolderScanStatus.Idle),
                        FilesFoundCount = folder.FilesFoundCount,
                        MediaScannedCount = folder.MediaScannedCount,
                        MissingMediaCount = folder.MissingMediaCount,
                        LastError = folder.LastError,
                        CreatedAt = SafeParseDateTimeOffset(folder.CreatedAt, startedAt),
                        UpdatedAt = SafeParseDateTimeOffset(folder.UpdatedAt, startedAt)
                    }, cancellationToken);
                    importedFolders++;
                }
            }

            // Artists are matched on the lowercase screen name, not on artist_id. When a row with
            // the same lowercase name exists, only its display name, URLs, status, notes and
            // updated_at change; its id, platform, creation time, last-seen and followed times
            // stay as stored.
            if (document.Artists is not null)
            {
                foreach (var artist in document.Artists)
                {
                    if (string.IsNullOrWhiteSpace(artist.ScreenName))
                    {
                        continue;
                    }

                    // The ?? operators fall back only on null; an empty ArtistId or
                    // ScreenNameLower from the document is used as it stands.
                    var artistId = artist.ArtistId ?? StableId("artist", artist.ScreenName);
                    // The key is trimmed and lowercased; for example " SomeName " becomes
                    // "somename", so differing case or surrounding spaces in the document map to
                    // one artist row.
                    var screenNameLower = artist.ScreenNameLower ?? artist.ScreenName.Trim().ToLowerInvariant();
                    var createdAt = SafeParseDateTimeOffset(artist.CreatedAt, startedAt);
                    var updatedAt = SafeParseDateTimeOffset(artist.UpdatedAt, startedAt);
                    // An absent profile is replaced by an empty DTO so later reads of its members
                    // need no null checks.
                    var profile = artist.Profile ?? new ExtensionArtistProfileDto();

                    // The status goes through ParseEnum with an Active fallback and then back to
                    // text, so any status the mapper cannot read is stored as the Active value.
                    // The platform defaults to a fixed literal when the document gives none.
                    await connection.ExecuteNonQueryAsync(
"""
INSERT INTO followed_artists(
  artist_id, platform, screen_name, screen_name_lower, display_name, profile_url, avatar_url,
  last_seen_at, followed_at, status, notes, created_at, updated_at
)
VALUES(
  @artist_id, @platform, @screen_name, @screen_name_lower, @display_name, @profile_url, @avatar_url,
  @last_seen_at, @followed_at, @status, @notes, @created_at, @updated_at
)
ON CONFLICT(screen_name_lower) DO UPDATE SET
  display_name = excluded.display_name,
  profile_url = excluded.profile_url,
  avatar_url = excluded.avatar_url,
  status = excluded.status,
  notes = excluded.notes,
  updated_at = excluded.updated_at;
""",
                        cancellationToken,
                        ("@artist_id", artistId),
                        ("@platform", artist.Platform ?? "xhamster"),
                        ("@screen_name", artist.ScreenName),
                        ("@screen_name_lower", screenNameLower),
                        ("@display_name", artist.DisplayName),
                        ("@profile_url", artist.ProfileUrl),
                        ("@avatar_url", artist.AvatarUrl),
                        ("@last_seen_at", artist.LastSeenAt),
                        ("@followed_at", artist.FollowedAt),
                        ("@status", DbEnumMapper.ToDbValue(DbEnumMapper.ParseEnum(artist.Status, ArtistStatus.Active))),
                        ("@notes", artist.Notes),
                        ("@created_at", createdAt.ToString("O")),
                        ("@updated_at", updatedAt.ToString("O")));

                    importedArtists++;
                }
            }

            // Each history item becomes one post row, one media row and, when it has a thumbnail
            // URL, one thumbnail row; all three share the resolved artist id.
            if (document.History is not null)
            {
                foreach (var item in document.History)
                {
                    var artistId = item.ArtistId;
                    // The screen-name lookup runs only when the item has no artist id but has a
                    // photo URL. When no screen name can be read from that URL, artistId stays
                    // blank and the item is skipped below.
                    if (string.IsNullOrWhiteSpace(artistId) && !string.IsNullOrWhiteSpace(item.PhotoUrl))
                    {
                        var screenName = ExtractScreenNameFromModelUrl(item.PhotoUrl);
                        if (!string.IsNullOrWhiteSpace(screenName))
                        {
                            artistId = StableId("artist", screenName);
                            // This minimal upsert changes only updated_at on an existing artist, and
                            // profile_url only where it has none, so display name, status, notes
                            // and profile link imported earlier in this run are kept.
                            await connection.ExecuteNonQueryAsync(
"""
INSERT INTO followed_artists(
  artist_id, platform, screen_name, screen_name_lower, display_name, profile_url, avatar_url,
  last_seen_at, followed_at, status, notes, created_at, updated_at
)
VALUES(
  @artist_id, 'xhamster', @screen_name, @screen_name_lower, NULL, @profile_url, NULL,
  NULL, NULL, 'active', NULL, @created_at, @updated_at
)
ON CONFLICT(screen_name_lower) DO UPDATE SET
  profile_url = COALESCE(followed_artists.profile_url, excluded.profile_url),
  updated_at = excluded.updated_at;
""",
                                cancellationToken,
                                ("@artist_id", artistId),
                                ("@screen_name", screenName),
                                ("@screen_name_lower", screenName.ToLowerInvariant()),
                                ("@profile_url", item.PhotoUrl),
                                ("@created_at", startedAt.ToString("O")),
                                ("@updated_at", startedAt.ToString("O")));

                            // A known artist keeps its stored id, which the post and media rows
                            // below must refer to.
                            await using var find = CreateCommand(connection, null, "SELECT artist_id FROM followed_artists WHERE screen_name_lower = @screen_name_lower;", ("@screen_name_lower", screenName.ToLowerInvariant()));
                            // The id read back replaces the one derived from StableId. For
                            // example, an artist imported earlier with its own ArtistId keeps that
                            // id, and this item's post and media rows reference it.
                            artistId = (string?)await find.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
                        }
                    }

                    // Items that still have no artist id are dropped here, before any post or
                    // media row is written, and importedHistory is not incremented.
                    if (string.IsNullOrWhiteSpace(artistId))
                    {
                        continue;
                    }

                    // First-seen falls back to the item's creation time and last-seen to its
                    // update time, which themselves fall back to the import start; a fully undated
                    // item gets the import start time everywhere.
                    var createdAt = SafeParseDateTimeOffset(item.CreatedAt, startedAt);
                    var updatedAt = SafeParseDateTimeOffset(item.UpdatedAt, startedAt);
                    var firstSeenAt = SafeParseDateTimeOffset(item.FirstSeenAt, createdAt);
                    var lastSeenAt = SafeParseDateTimeOffset(item.LastSeenAt, updatedAt);

                    // Missing post and media ids are derived from the URL, or from "artistId:url"
                    // when the primary URL is null. For example, artist "a1" with Url "u" and no
                    // PhotoUrl gives StableId("post", "a1:u"), so repeating the import hits the
                    // same row.
                    var postId = item.PostId ?? StableId("post", item.PhotoUrl ?? $"{artistId}:{item.Url}");
                    var mediaId = item.MediaId ?? StableId("media", item.MediaUrl ?? $"{artistId}:{item.ImageUrl}");
                    // The stored final image URL prefers a non-blank ImageUrl and otherwise uses
                    // MediaUrl, which may itself be null.
                    var finalImageUrl = string.IsNullOrWhiteSpace(item.ImageUrl) ? item.MediaUrl : item.ImageUrl;
                    var suggestedFileName = item.SuggestedFileName;
                    // Without a suggested name, one is guessed from the chosen URL and the item's
                    // screen name.
                    if (string.IsNullOrWhiteSpace(suggestedFileName))
                    {
                        var sourceForName = finalImageUrl;
                        if (string.IsNullOrWhiteSpace(sourceForName) && !string.IsNullOrWhiteSpace(item.MediaUrl))
                        {
                            sourceForName = item.MediaUrl;
                        }

                        suggestedFileName = GuessFileName(sourceForName, item.ScreenName);
                    }

                    // A supplied extension is only trimmed and lowercased. One derived from the
                    // file name also loses its dot: "photo.JPG" gives ".JPG", then ".jpg", then
                    // "jpg".
                    var extension = item.Extension?.Trim().ToLowerInvariant();
                    if (string.IsNullOrWhiteSpace(extension))
                    {
                        extension = Path.GetExtension(suggestedFileName).Trim().ToLowerInvariant();
                        if (!string.IsNullOrWhiteSpace(extension))
                        {
                            extension = extension.TrimStart('.');
                        }
                    }

                    // The fallback media type is Image when the item has no MediaUrl and Video
                    // when it has one. That fallback applies when the item's MediaType does not
                    // parse.
                    var mediaType = DbEnumMapper.ParseEnum(item.MediaType, string.IsNullOrWhiteSpace(item.MediaUrl) ? MediaType.Image : MediaType.Video);
                    var mediaStatus = DbEnumMapper.ParseEnum(item.MediaStatus, MediaStatus.Complete);
                    // Items count as saved unless IsSaved is explicitly false. An unsaved item is
                    // stored with Removed status and Hidden visibility whatever status the
                    // document gave, which also keeps it out of the visible-only timeline.
                    var isSaved = item.IsSaved ?? true;
                    if (!isSaved)
                    {
                        mediaStatus = MediaStatus.Removed;
                    }

                    // On conflict the post keeps its artist_id, first_seen_at and created_at, so a
                    // repeated import cannot move a post to another artist or reset when it was
                    // first seen.
                    await connection.ExecuteNonQueryAsync(
"""
INSERT INTO posts(
  post_id, artist_id, post_url, post_title, commentary_text, canonical_sort_value,
  first_seen_at, last_seen_at, source_page_type, source_page_url, created_at, updated_at
)
VALUES(
  @post_id, @artist_id, @post_url, @post_title, @commentary_text, @canonical_sort_value,
  @first_seen_at, @last_seen_at, @source_page_type, @source_page_url, @created_at, @updated_at
)
ON CONFLICT(post_id) DO UPDATE SET
  post_url = excluded.post_url,
  post_title = excluded.post_title,
  commentary_text = excluded.commentary_text,
  canonical_sort_value = excluded.canonical_sort_value,
  last_seen_at = excluded.last_seen_at,
  source_page_type = excluded.source_page_type,
  source_page_url = excluded.source_page_url,
  updated_at = excluded.updated_at;
""",
                        cancellationToken,
                        ("@post_id", postId),
                        ("@artist_id", artistId),
                        ("@post_url", item.PhotoUrl),
                        ("@post_title", item.Title),
                        ("@commentary_text", item.CommentaryText),
                        ("@canonical_sort_value", item.CanonicalSortValue),
                        ("@first_seen_at", firstSeenAt.ToString("O")),
                        ("@last_seen_at", lastSeenAt.ToString("O")),
                        ("@source_page_type", item.SourcePageType),
                        ("@source_page_url", item.SourcePageUrl),
                        ("@created_at", createdAt.ToString("O")),
                        ("@updated_at", updatedAt.ToString("O")));

                    // On conflict the media row keeps its artist, post, folder, type, original URL
                    // and creation time, and everything describing the file and its display state
                    // is replaced. Selected defaults to 1 when the item does not say.
                    await connection.ExecuteNonQueryAsync(
"""
INSERT INTO media_files(
  media_id, artist_id, post_id, saved_folder_id, media_type, original_url, final_image_url,
  suggested_file_name, local_file_path, file_hash, file_size_bytes, width, height, extension,
  media_status, visibility, selected, order_index, created_at, updated_at
)
VALUES(
  @media_id, @artist_id, @post_id, @saved_folder_id, @media_type, @original_url, @final_image_url,
  @suggested_file_name, @local_file_path, @file_hash, @file_size_bytes, @width, @height, @extension,
  @media_status, @visibility, @selected, @order_index, @created_at, @updated_at
)
ON CONFLICT(media_id) DO UPDATE SET
  final_image_url = excluded.final_image_url,
  suggested_file_name = excluded.suggested_file_name,
  local_file_path = excluded.local_file_path,
  file_hash = excluded.file_hash,
  file_size_bytes = excluded.file_size_bytes,
  width = excluded.width,
  height = excluded.height,
  extension = excluded.extension,
  media_status = excluded.media_status,
  visibility = excluded.visibility,
  selected = excluded.selected,
  order_index = excluded.order_index,
  updated_at = excluded.updated_at;
""",
                        cancellationToken,
                        ("@media_id", mediaId),
                        ("@artist_id", artistId),
                        ("@post_id", postId),
                        ("@saved_folder_id", item.SavedFolderId),
                        ("@media_type", DbEnumMapper.ToDbValue(mediaType)),
                        ("@original_url", item.MediaUrl),
                        ("@final_image_url", finalImageUrl),
                        ("@suggested_file_name", suggestedFileName),
                        ("@local_file_path", item.LocalFilePath),
                        ("@file_hash", item.FileHash),
                        ("@file_size_bytes", item.FileSizeBytes),
                        ("@width", item.Width),
                        ("@height", item.Height),
                        ("@extension", extension),
                        ("@media_status", DbEnumMapper.ToDbValue(mediaStatus)),
                        ("@visibility", DbEnumMapper.ToDbValue(isSaved ? MediaVisibility.Visible : MediaVisibility.Hidden)),
                        ("@selected", (item.Selected ?? true) ? 1 : 0),
                        ("@order_index", item.OrderIndex),
                        ("@created_at", createdAt.ToString("O")),
                        ("@updated_at", updatedAt.ToString("O")));

                    // Thumbnails are recorded by URL in thumbnail_path; width and height are left
                    // NULL.
                    if (!string.IsNullOrWhiteSpace(item.ThumbnailUrl))
                    {
                        // The id combines media id and thumbnail URL, so the same URL updates one
                        // row, while a new URL for the same media adds a second row.
                        var thumbnailId = StableId("thumb", $"{mediaId}:{item.ThumbnailUrl}");
                        await connection.ExecuteNonQueryAsync(
"""
INSERT INTO thumbnails(thumbnail_id, media_id, thumbnail_path, width, height, created_at)
VALUES(@thumbnail_id, @media_id, @thumbnail_path, NULL, NULL, @created_at)
ON CONFLICT(thumbnail_id) DO UPDATE SET
  thumbnail_path = excluded.thumbnail_path;
""",
                            cancellationToken,
                            ("@thumbnail_id", thumbnailId),
                            ("@media_id", mediaId),
                            ("@thumbnail_path", item.ThumbnailUrl),
                            ("@created_at", updatedAt.ToString("O")));
                    }

                    // The history counter counts items that reached this point, whether their rows
                    // were inserted or updated.
                    importedHistory++;
                }
            }

            // The job row records post_count and media_count with the same counter, since each
            // history item writes one post and one media row. It is written last, inside the same
            // callback, so it runs only when every earlier step completed without throwing.
            await connection.ExecuteNonQueryAsync(
"""
INSERT INTO import_jobs(
  import_id, source_type, status, artist_count, post_count, media_count, started_at, finished_at, error_message
)
VALUES(
  @import_id, @source_type, 'success', @artist_count, @post_count, @media_count, @started_at, @finished_at, NULL
);
""",
                cancellationToken,
                ("@import_id", importId),
                ("@source_type", DbEnumMapper.ToDbValue(sourceType)),
                ("@artist_count", importedArtists),
                ("@post_count", importedHistory),
                ("@media_count", importedHistory),
                ("@started_at", startedAt.ToString("O")),
                ("@finished_at", DateTimeOffset.UtcNow.ToString("O")));

            // The 0 only gives the callback a value for WithConnectionAsync; it is discarded.
            return 0;
        }, cancellationToken).ConfigureAwait(false);

        // Counts come from the captured counters, so ImportedFolders includes the download root
        // when it was non-blank.
        return new ExtensionImportResult
        {
            ImportId = importId,
            ImportedArtists = importedArtists,
            ImportedHistoryItems = importedHistory,
            ImportedFolders = importedFolders,
            Status = "success"
        };
    }

    /// <summary>
    /// Inserts one event row with nullable detail and related ids stored as NULL. Unlike most
    /// writers here, it has no conflict clause, so saving the same event twice attempts a second
    /// insert.
    /// </summary>
    public async Task SaveAppEventAsync(AppEventRecord record, CancellationToken cancellationToken = default)
    {
        await WithConnectionAsync(async connection =>
        {
            await using var command = connection.CreateCommand();
            command.CommandText =
"""
INSERT INTO app_events(
  event_id, event_type, severity, title, detail, related_artist_id, related_post_id,
  related_media_id, related_run_id, created_at
)
VALUES(
  @event_id, @event_type, @severity, @title, @detail, @related_artist_id, @related_post_id,
  @related_media_id, @related_run_id, @created_at
);
""";
            command.Parameters.AddWithValue("@event_id", record.EventId);
            command.Parameters.AddWithValue("@event_type", record.EventType);
            command.Parameters.AddWithValue("@severity", record.Severity);
            command.Parameters.AddWithValue("@title", record.Title);
            command.Parameters.AddWithValue("@detail", (object?)record.Detail ?? DBNull.Value);
            command.Parameters.AddWithValue("@related_artist_id", (object?)record.RelatedArtistId ?? DBNull.Value);
            command.Parameters.AddWithValue("@related_post_id", (object?)record.RelatedPostId ?? DBNull.Value);
            command.Parameters.AddWithValue("@related_media_id", (object?)record.RelatedMediaId ?? DBNull.Value);
            command.Parameters.AddWithValue("@related_run_id", (object?)record.RelatedRunId ?? DBNull.Value);
            command.Parameters.AddWithValue("@created_at", record.CreatedAt.ToString("O"));
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            return 0;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Upserts a selector diagnostic keyed by diagnostic_id. Every column, created_at included, is
    /// replaced on conflict, so the last save of an id fully describes it.
    /// </summary>
    public async Task SaveSelectorDiagnosticAsync(SelectorDiagnosticRecord record, CancellationToken cancellationToken = default)
    {
        await WithConnectionAsync(async connection =>
        {
            await using var command = connection.CreateCommand();
            command.CommandText =
"""
INSERT INTO selector_diagnostics(
  diagnostic_id, run_id, artist_id, screen_name_lower, page_url, selector_name,
  selector_value, match_count, status, detail_json, created_at
)
VALUES (
  @diagnostic_id, @run_id, @artist_id, @screen_name_lower, @page_url, @selector_name,
  @selector_value, @match_count, @status, @detail_json, @created_at
)
ON CONFLICT(diagnostic_id) DO UPDATE SET
  run_id = excluded.run_id,
  artist_id = excluded.artist_id,
  screen_name_lower = excluded.screen_name_lower,
  page_url = excluded.page_url,
  selector_name = excluded.selector_name,
  selector_value = excluded.selector_value,
  match_count = excluded.match_count,
  status = excluded.status,
  detail_json = excluded.detail_json,
  created_at = excluded.created_at;
""";
            command.Parameters.AddWithValue("@diagnostic_id", record.DiagnosticId);
            command.Parameters.AddWithValue("@run_id", (object?)record.RunId ?? DBNull.Value);
            command.Parameters.AddWithValue("@artist_id", (object?)record.ArtistId ?? DBNull.Value);
            command.Parameters.AddWithValue("@screen_name_lower", (object?)record.ScreenNameLower ?? DBNull.Value);
            command.Parameters.AddWithValue("@page_url", (object?)record.PageUrl ?? DBNull.Value);
            command.Parameters.AddWithValue("@selector_name", (object?)record.SelectorName ?? DBNull.Value);
            command.Parameters.AddWithValue("@selector_value", (object?)record.SelectorValue ?? DBNull.Value);
            command.Parameters.AddWithValue("@match_count", record.MatchCount);
            command.Parameters.AddWithValue("@status", record.Status);
            command.Parameters.AddWithValue("@detail_json", (object?)record.DetailJson ?? DBNull.Value);
            command.Parameters.AddWithValue("@created_at", record.CreatedAt.ToString("O"));
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            return 0;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Upserts an update check keyed by check_id. A later save of the same check replaces its
    /// result fields and finished_at, but keeps manifest URLs, channel, installed version and
    /// started_at from the first save.
    /// </summary>
    public async Task SaveUpdateCheckAsync(UpdateCheckRecord record, CancellationToken cancellationToken = default)
    {
        await WithConnectionAsync(async connection =>
        {
            await using var command = connection.CreateCommand();
            command.CommandText =
"""
INSERT INTO update_checks(
  check_id, manifest_url, fallback_manifest_url, channel, installed_version, latest_version,
  minimum_supported_version, update_available, strong_update_recommended, status,
  release_page_url, remote_url, expected_sha256, expected_size_bytes, manifest_json,
  error_message, started_at, finished_at
)
VALUES(
  @check_id, @manifest_url, @fallback_manifest_url, @channel, @installed_version, @latest_version,
  @minimum_supported_version, @update_available, @strong_update_recommended, @status,
  @release_page_url, @remote_url, @expected_sha256, @expected_size_bytes, @manifest_json,
  @error_message, @started_at, @finished_at
)
ON CONFLICT(check_id) DO UPDATE SET
  status = excluded.status,
  latest_version = excluded.latest_version,
  minimum_supported_version = excluded.minimum_supported_version,
  update_available = excluded.update_available,
  strong_update_recommended = excluded.strong_update_recommended,
  release_page_url = excluded.release_page_url,
  remote_url = excluded.remote_url,
  expected_sha256 = excluded.expected_sha256,
  expected_size_bytes = excluded.expected_size_bytes,
  manifest_json = excluded.manifest_json,
  error_message = excluded.error_message,
  finished_at = excluded.finished_at;
""";
            command.Parameters.AddWithValue("@check_id", record.CheckId);
            command.Parameters.AddWithValue("@manifest_url", record.ManifestUrl);
            command.Parameters.AddWithValue("@fallback_manifest_url", (object?)record.FallbackManifestUrl ?? DBNull.Value);
            command.Parameters.AddWithValue("@channel", DbEnumMapper.ToDbValue(record.Channel));
            command.Parameters.AddWithValue("@installed_version", record.InstalledVersion);
            command.Parameters.AddWithValue("@latest_version", (object?)record.LatestVersion ?? DBNull.Value);
            command.Parameters.AddWithValue("@minimum_supported_version", (object?)record.MinimumSupportedVersion ?? DBNull.Value);
            command.Parameters.AddWithValue("@update_available", record.UpdateAvailable ? 1 : 0);
            command.Parameters.AddWithValue("@strong_update_recommended", record.StrongUpdateRecommended ? 1 : 0);
            command.Parameters.AddWithValue("@status", record.Status);
            command.Parameters.AddWithValue("@release_page_url", (object?)record.ReleasePageUrl ?? DBNull.Value);
            command.Parameters.AddWithValue("@remote_url", (object?)record.RemoteUrl ?? DBNull.Value);
            command.Parameters.AddWithValue("@expected_sha256", (object?)record.ExpectedSha256 ?? DBNull.Value);
            command.Parameters.AddWithValue("@expected_size_bytes", (object?)record.ExpectedSizeBytes ?? DBNull.Value);
            command.Parameters.AddWithValue("@manifest_json", (object?)record.ManifestJson ?? DBNull.Value);
            command.Parameters.AddWithValue("@error_message", (object?)record.ErrorMessage ?? DBNull.Value);
            command.Parameters.AddWithValue("@started_at", record.StartedAt.ToString("O"));
            // The null-conditional call leaves a null FinishedAt null, which the ?? turns into
            // DBNull so an unfinished check stores SQL NULL.
            command.Parameters.AddWithValue("@finished_at", (object?)record.FinishedAt?.ToString("O") ?? DBNull.Value);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            return 0;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Upserts an update download keyed by download_id. A repeated save with the same id changes
    /// only the actual hash and size, status, error and finished_at; the URL, target, expected
    /// values and start time stay as first written.
    /// </summary>
    public async Task SaveUpdateDownloadAsync(UpdateDownloadRecord record, CancellationToken cancellationToken = default)
    {
        await WithConnectionAsync(async connection =>
        {
            await using var command = connection.CreateCommand();
            command.CommandText =
"""
INSERT INTO update_downloads(
  download_id, check_id, remote_url, file_name, target_path, expected_sha256, actual_sha256,
  expected_size_bytes, actual_size_bytes, status, error_message, started_at, finished_at
)
VALUES(
  @download_id, @check_id, @remote_url, @file_name, @target_path, @expected_sha256, @actual_sha256,
  @expected_size_bytes, @actual_size_bytes, @status, @error_message, @started_at, @finished_at
)
ON CONFLICT(download_id) DO UPDATE SET
  actual_sha256 = excluded.actual_sha256,
  actual_size_bytes = excluded.actual_size_bytes,
  status = excluded.status,
  error_message = excluded.error_message,
  finished_at = excluded.finished_at;
""";
            command.Parameters.AddWithValue("@download_id", record.DownloadId);
            command.Parameters.AddWithValue("@check_id", (object?)record.CheckId ?? DBNull.Value);
            command.Parameters.AddWithValue("@remote_url", record.RemoteUrl);
            command.Parameters.AddWithValue("@file_name", record.FileName);
            command.Parameters.AddWithValue("@target_path", record.TargetPath);
            command.Parameters.AddWithValue("@expected_sha256", (object?)record.ExpectedSha256 ?? DBNull.Value);
            command.Parameters.AddWithValue("@actual_sha256", (object?)record.ActualSha256 ?? DBNull.Value);
            command.Parameters.AddWithValue("@expected_size_bytes", (object?)record.ExpectedSizeBytes ?? DBNull.Value);
            command.Parameters.AddWithValue("@actual_size_bytes", (object?)record.ActualSizeBytes ?? DBNull.Value);
            command.Parameters.AddWithValue("@status", record.Status);
            command.Parameters.AddWithValue("@error_message", (object?)record.ErrorMessage ?? DBNull.Value);
            command.Parameters.AddWithValue("@started_at", record.StartedAt.ToString("O"));
            command.Parameters.AddWithValue("@finished_at", (object?)record.FinishedAt?.ToString("O") ?? DBNull.Value);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            return 0;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the most recently started download whose status is exactly 'verified', or null when
    /// there is none.
    /// </summary>
    public async Task<UpdateDownloadRecord?> GetLatestVerifiedUpdateDownloadAsync(CancellationToken cancellationToken = default)
    {
        return await WithConnectionAsync(async connection =>
        {
            await using var command = connection.CreateCommand();
            // ORDER BY compares the stored round-trip text of started_at, which follows time order
            // when the stored values carry the same offset.
            command.CommandText =
"""
SELECT download_id, check_id, remote_url, file_name, target_path, expected_sha256, actual_sha256,
       expected_size_bytes, actual_size_bytes, status, error_message, started_at, finished_at
FROM update_downloads
WHERE status = 'verified'
ORDER BY started_at DESC
LIMIT 1;
""";

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            if (await reader.ReadAsync(cancellationToken))
            {
                return new UpdateDownloadRecord
                {
                    DownloadId = reader.GetString(0),
                    CheckId = reader.IsDBNull(1) ? null : reader.GetString(1),
                    RemoteUrl = reader.GetString(2),
                    FileName = reader.GetString(3),
                    TargetPath = reader.GetString(4),
                    ExpectedSha256 = reader.IsDBNull(5) ? null : reader.GetString(5),
                    ActualSha256 = reader.IsDBNull(6) ? null : reader.GetString(6),
                    ExpectedSizeBytes = reader.IsDBNull(7) ? null : reader.GetInt64(7),
                    ActualSizeBytes = reader.IsDBNull(8) ? null : reader.GetInt64(8),
                    Status = reader.GetString(9),
                    ErrorMessage = reader.IsDBNull(10) ? null : reader.GetString(10),
                    StartedAt = DateTimeOffset.Parse(reader.GetString(11), CultureInfo.InvariantCulture),
                    FinishedAt = reader.IsDBNull(12) ? null : DateTimeOffset.Parse(reader.GetString(12), CultureInfo.InvariantCulture)
                };
            }

            return null;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the check with the latest started_at, whatever its status, or null when the table is
    /// empty.
    /// </summary>
    public async Task<UpdateCheckRecord?> GetLatestUpdateCheckAsync(CancellationToken cancellationToken = default)
    {
        return await WithConnectionAsync(async connection =>
        {
            await using var command = connection.CreateCommand();
            command.CommandText =
"""
SELECT check_id, manifest_url, fallback_manifest_url, channel, installed_version, latest_version,
       minimum_supported_version, update_available, strong_update_recommended, status,
       release_page_url, remote_url, expected_sha256, expected_size_bytes, manifest_json,
       error_message, started_at, finished_at
FROM update_checks
ORDER BY started_at DESC
LIMIT 1;
""";

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            if (await reader.ReadAsync(cancellationToken))
            {
                // An unknown channel value falls back to Stable; flags read true only for the
                // stored value 1, matching how SaveUpdateCheckAsync writes them.
                return new UpdateCheckRecord
                {
                    CheckId = reader.GetString(0),
                    ManifestUrl = reader.GetString(1),
                    FallbackManifestUrl = reader.IsDBNull(2) ? null : reader.GetString(2),
                    Channel = DbEnumMapper.FromDbValue(reader.GetString(3), UpdateChannel.Stable),
                    InstalledVersion = reader.GetString(4),
                    LatestVersion = reader.IsDBNull(5) ? null : reader.GetString(5),
                    MinimumSupportedVersion = reader.IsDBNull(6) ? null : reader.GetString(6),
                    UpdateAvailable = reader.GetInt64(7) == 1,
                    StrongUpdateRecommended = reader.GetInt64(8) == 1,
                    Status = reader.GetString(9),
                    ReleasePageUrl = reader.IsDBNull(10) ? null : reader.GetString(10),
                    RemoteUrl = reader.IsDBNull(11) ? null : reader.GetString(11),
                    ExpectedSha256 = reader.IsDBNull(12) ? null : reader.GetString(12),
                    ExpectedSizeBytes = reader.IsDBNull(13) ? null : reader.GetInt64(13),
                    ManifestJson = reader.IsDBNull(14) ? null : reader.GetString(14),
                    ErrorMessage = reader.IsDBNull(15) ? null : reader.GetString(15),
                    StartedAt = DateTimeOffset.Parse(reader.GetString(16), CultureInfo.InvariantCulture),
                    FinishedAt = reader.IsDBNull(17) ? null : DateTimeOffset.Parse(reader.GetString(17), CultureInfo.InvariantCulture)
                };
            }

            return null;
        }, cancellationToken).ConfigureAwait(false);
    }
}

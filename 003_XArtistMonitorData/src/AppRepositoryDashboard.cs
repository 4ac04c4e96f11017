/*
 * Assembles dashboard data and the recent-activity feed, and soft-deletes library media by id. The
 * snapshot runs several scalar counts on its own connection and then calls other public repository
 * methods, including GetRecentActivitiesAsync and GetArtistsAsync, which go through
 * WithConnectionAsync again instead of using the passed connection. It then trims and filters
 * their results in memory. The activity feed limits posts in SQL, joins their media, and folds the
 * one-row-per-media result back into one item per post before normalizing each post's media list.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using XArtistMonitor.Core.Enums;
using XArtistMonitor.Core.Models;

namespace XArtistMonitor.Data;

public sealed partial class AppRepository
{
    /// <summary>
    /// Builds the dashboard from a fixed set of queries; the limits here (8 activities, 8 hot
    /// artists, 5 events, 20 downloads) decide how much each panel shows.
    /// </summary>
    public async Task<DashboardSnapshot> GetDashboardSnapshotAsync(CancellationToken cancellationToken = default)
    {
        return await WithConnectionAsync(async connection =>
        {
            var artistCount = await ExecuteScalarIntAsync(connection, "SELECT COUNT(*) FROM artists WHERE status <> 'removed';", cancellationToken).ConfigureAwait(false);
            var newPostCount = await ExecuteScalarIntAsync(connection, "SELECT COUNT(*) FROM posts WHERE is_new = 1;", cancellationToken).ConfigureAwait(false);
            // Sums stored per-artist counters rather than counting media rows, so it relies on
            // artist_collection_status being kept current.
            var newMediaCount = await ExecuteScalarIntAsync(connection, "SELECT COALESCE(SUM(new_media_count), 0) FROM artist_collection_status;", cancellationToken).ConfigureAwait(false);
            var failedArtistCount = await ExecuteScalarIntAsync(connection, "SELECT COUNT(*) FROM artist_collection_status WHERE COALESCE(last_status, '') IN ('failed', 'selector_error');", cancellationToken).ConfigureAwait(false);
            var nextSyncAt = await ExecuteScalarDateTimeOffsetAsync(connection, "SELECT MIN(next_eligible_sync_at) FROM artist_collection_status WHERE next_eligible_sync_at IS NOT NULL;", cancellationToken).ConfigureAwait(false);
            // Ordering through datetime() compares started_at as a parsed time rather than as
            // text.
            var lastRunStatus = await ExecuteScalarStringAsync(connection, "SELECT COALESCE(status, 'Idle') FROM collection_runs ORDER BY datetime(started_at) DESC LIMIT 1;", cancellationToken).ConfigureAwait(false);
            // If the scalar helper returns null, for example when collection_runs has no rows and
            // the query yields no result, the status falls back to "Idle".
            var syncStatus = lastRunStatus ?? "Idle";
            var recentActivities = await GetRecentActivitiesAsync(8, cancellationToken).ConfigureAwait(false);
            // Reuses the artist list ordering (pinned, favorite, new media) so the first 8 become
            // the hot artists.
            var hotArtists = await GetArtistsAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            var events = await GetEventsAsync(5, cancellationToken).ConfigureAwait(false);
            var downloads = await GetDownloadQueueAsync(cancellationToken).ConfigureAwait(false);

            return new DashboardSnapshot
            {
                ArtistCount = artistCount,
                NewPostCount = newPostCount,
                NewMediaCount = newMediaCount,
                FailedArtistCount = failedArtistCount,
                NextSyncAt = nextSyncAt,
                SyncStatus = syncStatus,
                RecentActivities = recentActivities,
                HotArtists = hotArtists.Take(8).ToArray(),
                Alerts = events.Where(e => string.Equals(e.Severity, "warn", StringComparison.OrdinalIgnoreCase) || string.Equals(e.Severity, "error", StringComparison.OrdinalIgnoreCase)).Take(5).ToArray(),
                ActiveDownloads = downloads.Where(d => d.Status is DownloadStatus.Queued or DownloadStatus.Downloading or DownloadStatus.DeferredStorageMissing or DownloadStatus.Failed or DownloadStatus.Paused).Take(20).ToArray()
            };
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the newest selector diagnostics, at most limit rows, ordered by parsed created_at.
    /// </summary>
    public async Task<IReadOnlyList<SelectorDiagnosticRecord>> GetSelectorDiagnosticsAsync(int limit = 50, CancellationToken cancellationToken = default)
    {
        return await WithConnectionAsync(async connection =>
        {
            var items = new List<SelectorDiagnosticRecord>();
            await using var command = connection.CreateCommand();
            command.CommandText = @"
SELECT diagnostic_id, run_id, artist_id, screen_name_lower, page_url, selector_name,
       selector_value, match_count, status, detail_json, created_at
FROM selector_diagnostics
ORDER BY datetime(created_at) DESC
LIMIT @limit;";
            command.Parameters.AddWithValue("@limit", limit);

            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                items.Add(ReadSelectorDiagnostic(reader));
            return items;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns up to limit recent posts as feed items, each carrying its media, newest first.
    /// </summary>
    public async Task<IReadOnlyList<ActivityFeedItem>> GetRecentActivitiesAsync(int limit = 50, CancellationToken cancellationToken = default)
    {
        return await WithConnectionAsync(async connection =>
        {
            // Keyed by post id without case sensitivity, so rows for the same post merge into one
            // item.
            var items = new Dictionary<string, ActivityFeedItem>(StringComparer.OrdinalIgnoreCase);

            await using var command = connection.CreateCommand();
            // LIMIT sits inside the CTE so it caps posts, not joined rows: with limit 8, a post
            // with 3 media produces 3 rows but still counts once. Profile-image URLs are excluded
            // in the join condition, so such a post keeps its row with NULL media. Media with a
            // non-empty media_key sort before others within a post.
            command.CommandText = @"
WITH recent_posts AS (
    SELECT p.post_id, p.artist_id, a.screen_name, a.display_name, a.avatar_url,
           p.text, p.created_at, p.is_pinned
    FROM activity_posts p
    JOIN artists a ON a.artist_id = p.artist_id
    ORDER BY datetime(p.created_at) DESC, p.post_id DESC
    LIMIT @limit
)
SELECT p.post_id, p.artist_id, p.screen_name, p.display_name, p.avatar_url,
       p.text, p.created_at, p.is_pinned,
       m.media_id, m.media_type, m.media_url, m.thumbnail_url, m.alt_text
FROM recent_posts p
LEFT JOIN activity_media_items m ON m.post_id = p.post_id
    AND COALESCE(m.media_url, '') NOT LIKE '%/profile_images/%'
    AND COALESCE(m.thumbnail_url, '') NOT LIKE '%/profile_images/%'
ORDER BY datetime(p.created_at) DESC,
         p.post_id DESC,
         CASE WHEN NULLIF(TRIM(m.media_key), '') IS NOT NULL THEN 0 ELSE 1 END,
         m.media_id ASC;";
            command.Parameters.AddWithValue("@limit", limit);

            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var postId = reader.GetString(0);
                if (!items.TryGetValue(postId, out var activity))
                {
                    activity = new ActivityFeedItem
                    {
                        ArtistId = reader.GetString(1),
                        ScreenName = reader.GetString(2),
                        DisplayName = reader.GetNullableString(3),
                        AvatarUrl = reader.GetNullableString(4),
                        PreviewText = reader.GetNullableString(5),
                        PostId = postId,
                        CreatedAt = reader.GetNullableDateTimeOffset(6),
                        IsPinned = reader.GetBoolean(7)
                    };
                }

                // A post without media arrives as one row with NULL media columns; the
                // IsNullOrWhiteSpace check then adds no media item.
                var mediaId = reader.GetNullableString(8);
                var mediaType = DbEnumMapper.ParseMediaType(reader.GetNullableString(9));
                var previewUrl = reader.GetNullableString(10);
                var thumbnailUrl = reader.GetNullableString(11);
                var altText = reader.GetNullableString(12);
                if (!string.IsNullOrWhiteSpace(mediaId))
                {
                    // The item is a record whose Media list is replaced through "with", so each
                    // media row copies the list, appends, and stores the new item back.
                    var media = activity.Media.ToList();
                    media.Add(new MediaItemRecord
                    {
                        MediaId = mediaId,
                        ArtistId = activity.ArtistId,
                        PostId = postId,
                        ScreenNameLower = activity.ScreenName.ToLowerInvariant(),
                        MediaType = mediaType,
                        MediaUrl = previewUrl,
                        ThumbnailUrl = thumbnailUrl,
                        AltText = altText,
                        IsNew = true
                    });
                    activity = activity with { Media = media };
                }

                items[postId] = activity;
            }

            // The dictionary does not define enumeration order, so items are re-sorted by
            // CreatedAt; missing dates go last as MinValue.
            return items.Values
                .Select(NormalizeActivityMedia)
                .OrderByDescending(x => x.CreatedAt ?? DateTimeOffset.MinValue)
                .ToArray();
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Passes the post's media through MediaIdentity.NormalizeForPost with 4 and sets MediaCount
    /// from the returned list, so the count matches the normalized media rather than the raw joined
    /// rows.
    /// </summary>
    private static ActivityFeedItem NormalizeActivityMedia(ActivityFeedItem activity)
    {
        var media = MediaIdentity.NormalizeForPost(activity.Media, 4);
        return activity with
        {
            Media = media,
            MediaCount = media.Count
        };
    }

    /// <summary>
    /// Marks visible media_files rows as deleted and returns how many rows changed; rows already
    /// not visible are left alone and not counted.
    /// </summary>
    public async Task<int> HideUnavailableLibraryMediaAsync(IReadOnlyCollection<string> mediaIds, CancellationToken cancellationToken = default)
    {
        // Blank ids are dropped and duplicates removed ignoring case; if nothing remains, the
        // method returns 0 without opening a connection.
        var distinctIds = mediaIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (distinctIds.Length == 0) return 0;

        return await WithConnectionAsync(async connection =>
        {
            await using var command = connection.CreateCommand();
            var parameterNames = new List<string>(distinctIds.Length);
            // One named parameter per id keeps values out of the SQL text: three ids give
            // "@media_id_0, @media_id_1, @media_id_2" inside the IN list.
            for (var index = 0; index < distinctIds.Length; index++)
            {
                var parameterName = $"@media_id_{index}";
                parameterNames.Add(parameterName);
                command.Parameters.AddWithValue(parameterName, distinctIds[index]);
            }

            command.CommandText = @"
UPDATE media_files
SET visibility = 'deleted', updated_at = @updated_at
WHERE visibility = 'visible'
  AND media_id IN (" + string.Join(", ", parameterNames) + ");";
            command.Parameters.AddWithValue("@updated_at", DateTimeOffset.UtcNow.ToString("O"));
            return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }
}

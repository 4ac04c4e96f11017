/*
 * Reads artist rows from the SQLite store for list, queue-status and detail views, and flips one
 * artist's auto-sync flag. Each public method hands a lambda to WithConnectionAsync, builds a
 * parameterized command on the connection it receives, and maps result rows in SELECT column order
 * into row records. The detail lookup fetches the artist summary first and then loads posts,
 * media, download queue and events one after another on that same connection. Auto-sync is stored
 * inverted as an exclusion flag, so the write path and the queue-status read translate it in
 * opposite directions.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using XArtistMonitor.Core.Models;

namespace XArtistMonitor.Data;

public sealed partial class AppRepository
{
    /// <summary>
    /// Returns non-removed artists, optionally filtered by a substring of screen name or display
    /// name, with pinned, favorite and most-new-media artists first.
    /// </summary>
    public async Task<IReadOnlyList<ArtistSummaryRow>> GetArtistsAsync(string? search = null, CancellationToken cancellationToken = default)
    {
        return await WithConnectionAsync(async connection =>
        {
            var artists = new List<ArtistSummaryRow>();
            await using var command = connection.CreateCommand();
            command.CommandText = @"
SELECT artist_id, screen_name, screen_name_lower, display_name, avatar_url, bio, status,
       is_favorite, is_pinned, new_post_count, new_media_count, post_count, media_count,
       last_post_at, last_sync_status, profile_url
FROM v_artist_activity_summary
WHERE status <> 'removed'
  AND (@search IS NULL OR screen_name_lower LIKE @search OR display_name LIKE @search)
ORDER BY is_pinned DESC, is_favorite DESC, new_media_count DESC, COALESCE(last_post_at, '') DESC, screen_name_lower;";
            // Blank or null search binds DBNull, so the "@search IS NULL" branch disables the
            // filter; otherwise "  Foo " becomes "%foo%". The lowercased pattern suits
            // screen_name_lower, and SQLite's LIKE is ASCII case-insensitive by default, so
            // display_name also matches regardless of case.
            command.Parameters.AddWithValue("@search", string.IsNullOrWhiteSpace(search) ? DBNull.Value : "%" + search.Trim().ToLowerInvariant() + "%");

            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                artists.Add(ReadArtistSummary(reader));
            return artists;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds one row per artist with collection status and a count of unfinished downloads. Unlike
    /// GetArtistsAsync there is no status filter, so removed artists are included.
    /// </summary>
    public async Task<IReadOnlyList<ArtistQueueStatusRow>> GetArtistQueueStatusesAsync(CancellationToken cancellationToken = default)
    {
        return await WithConnectionAsync(async connection =>
        {
            var artists = new List<ArtistQueueStatusRow>();
            await using var command = connection.CreateCommand();
            // Both joins are LEFT, so an artist with no status or queue rows still appears with
            // zero counts. Joining download_queue multiplies rows per artist, which is why the
            // query groups and sums. A NULL or 0 exclusion flag counts as auto-sync enabled.
            // Missing last_collected_at sorts as the 1970 epoch, placing never-collected artists
            // last within their group.
            command.CommandText = @"
SELECT
  a.artist_id,
  a.screen_name,
  a.screen_name_lower,
  a.display_name,
  a.avatar_url,
  a.bio,
  COALESCE(NULLIF(a.profile_url, ''), 'https://x.com/' || a.screen_name_lower) AS profile_url,
  CASE WHEN COALESCE(a.is_excluded_from_auto_sync, 0) = 0 THEN 1 ELSE 0 END AS is_auto_sync_enabled,
  cs.last_status,
  cs.last_collected_at,
  cs.next_eligible_sync_at,
  COALESCE(cs.new_post_count, 0) AS new_post_count,
  COALESCE(cs.new_media_count, 0) AS new_media_count,
  COALESCE(SUM(CASE WHEN q.status IN ('queued', 'downloading', 'deferred_storage_missing') THEN 1 ELSE 0 END), 0) AS pending_media_count,
  cs.last_error_message
FROM artists a
LEFT JOIN artist_collection_status cs ON cs.artist_id = a.artist_id
LEFT JOIN download_queue q ON q.artist_id = a.artist_id
GROUP BY
  a.artist_id, a.screen_name, a.screen_name_lower, a.display_name, a.avatar_url, a.bio,
  a.profile_url, a.is_excluded_from_auto_sync, a.is_pinned, a.is_favorite,
  cs.last_status, cs.last_collected_at, cs.next_eligible_sync_at,
  cs.new_post_count, cs.new_media_count, cs.last_error_message
ORDER BY
  is_auto_sync_enabled DESC,
  a.is_pinned DESC,
  a.is_favorite DESC,
  datetime(COALESCE(cs.last_collected_at, '1970-01-01T00:00:00Z')) DESC,
  a.screen_name_lower;";

            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Ordinals 0 to 14 must stay aligned with the SELECT list; adding or reordering a
                // column means updating these indexes too.
                artists.Add(new ArtistQueueStatusRow
                {
                    ArtistId = reader.GetString(0),
                    ScreenName = reader.GetString(1),
                    ScreenNameLower = reader.GetString(2),
                    DisplayName = reader.GetNullableString(3),
                    AvatarUrl = reader.GetNullableString(4),
                    Bio = reader.GetNullableString(5),
                    ProfileUrl = reader.GetStringOrEmpty(6),
                    IsAutoSyncEnabled = reader.GetBoolean(7),
                    LastSyncStatus = reader.GetNullableString(8),
                    LastCollectedAt = reader.GetNullableDateTimeOffset(9),
                    NextEligibleSyncAt = reader.GetNullableDateTimeOffset(10),
                    NewPostCount = reader.GetInt32OrZero(11),
                    NewMediaCount = reader.GetInt32OrZero(12),
                    PendingMediaCount = reader.GetInt32OrZero(13),
                    LastErrorMessage = reader.GetNullableString(14)
                });
            }

            return artists;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false when no artist has the given id, since the UPDATE then affects zero rows.
    /// </summary>
    public async Task<bool> SetArtistAutoSyncEnabledAsync(string artistId, bool enabled, CancellationToken cancellationToken = default)
    {
        return await WithConnectionAsync(async connection =>
        {
            await using var command = connection.CreateCommand();
            command.CommandText = @"
UPDATE artists
SET is_excluded_from_auto_sync = @is_excluded,
    updated_at = @updated_at
WHERE artist_id = @artist_id;";
            command.Parameters.AddWithValue("@artist_id", artistId);
            // The column stores exclusion, the opposite of the argument: enabled true writes 0 and
            // false writes 1, matching the CASE inversion in GetArtistQueueStatusesAsync.
            command.Parameters.AddWithValue("@is_excluded", enabled ? 0 : 1);
            // Round-trip "O" format keeps an ISO 8601 UTC timestamp that SQLite's datetime() can
            // parse for ordering.
            command.Parameters.AddWithValue("@updated_at", DateTimeOffset.UtcNow.ToString("O"));

            var affected = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            return affected > 0;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null without running the post, media, queue or event queries when the summary lookup
    /// finds no artist.
    /// </summary>
    public async Task<ArtistDetailRecord?> GetArtistDetailAsync(string artistId, CancellationToken cancellationToken = default)
    {
        return await WithConnectionAsync(async connection =>
        {
            var artist = await GetArtistSummaryByIdAsync(connection, artistId, cancellationToken).ConfigureAwait(false);
            if (artist is null) return null;

            // These loads run one at a time because they share a single connection, which cannot
            // serve overlapping commands.
            var posts = await LoadPostsForArtistAsync(connection, artistId, cancellationToken).ConfigureAwait(false);
            var media = await LoadMediaForArtistAsync(connection, artistId, cancellationToken).ConfigureAwait(false);
            var queue = await GetRecentDownloadQueueAsync(connection, artistId, cancellationToken).ConfigureAwait(false);
            var events = await LoadEventsForArtistAsync(connection, artistId, cancellationToken).ConfigureAwait(false);

            return new ArtistDetailRecord
            {
                Artist = artist,
                Posts = posts,
                Media = media,
                DownloadQueue = queue,
                Events = events
            };
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the full stored artist row, including removed ones, since only artist_id is filtered.
    /// </summary>
    public async Task<ArtistRecord?> GetArtistRecordAsync(string artistId, CancellationToken cancellationToken = default)
    {
        return await WithConnectionAsync(async connection =>
        {
            await using var command = connection.CreateCommand();
            command.CommandText = @"
SELECT artist_id, screen_name, screen_name_lower, display_name, avatar_url, bio, profile_url,
       status, is_favorite, is_pinned, is_excluded_from_auto_sync, imported_from_extension,
       extension_last_updated_at, first_imported_at, last_seen_at, created_at, updated_at
FROM artists
WHERE artist_id = @artist_id
LIMIT 1;";
            command.Parameters.AddWithValue("@artist_id", artistId);

            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // No matching row yields null rather than an exception.
            return await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
                ? ReadArtistRecord(reader)
                : null;
        }, cancellationToken).ConfigureAwait(false);
    }
}

/*
 * Core repository plumbing over AppDb: each unit of work opens its own connection, scalar helpers
 * run one SQL text and map NULL results, and the row readers map columns by position. Per-artist
 * loaders read one artist's summary row, posts, media and latest events on a caller's open
 * connection, so the caller decides how many of them share one connection. Because the readers use
 * ordinals, each SELECT must keep its column order in step with the reader it feeds.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using XArtistMonitor.Core.Enums;
using XArtistMonitor.Core.Models;

namespace XArtistMonitor.Data;

public sealed partial class AppRepository
{
    /// <summary>
    /// Source of every connection; the repository holds no connection of its own.
    /// </summary>
    private readonly AppDb _db;

    public AppRepository(AppDb db)
    {
        _db = db;
    }

    /// <summary>
    /// Opens a fresh connection for one unit of work and disposes it when the work is done.
    /// </summary>
    private async Task<T> WithConnectionAsync<T>(Func<SqliteConnection, Task<T>> work, CancellationToken cancellationToken)
    {
        // await using disposes the connection even when the work throws, so the work must finish
        // with the connection before its task completes.
        await using var connection = await _db.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        return await work(connection).ConfigureAwait(false);
    }

    /// <summary>
    /// Blocks on the async open for synchronous callers and passes no cancellation token.
    /// </summary>
    private SqliteConnection OpenConnection() => _db.OpenConnectionAsync().GetAwaiter().GetResult();

    private static async Task<object?> ExecuteScalarAsync(SqliteConnection connection, string sql, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // DBNull becomes null, so the typed helpers below can use ?? and ?. on it.
        return value is DBNull ? null : value;
    }

    /// <summary>
    /// A NULL result or no row gives 0. SQLite integers arrive as long, and Convert.ToInt32 throws
    /// OverflowException for values outside the int range.
    /// </summary>
    private static async Task<int> ExecuteScalarIntAsync(SqliteConnection connection, string sql, CancellationToken cancellationToken)
        => Convert.ToInt32(await ExecuteScalarAsync(connection, sql, cancellationToken).ConfigureAwait(false) ?? 0);

    private static async Task<string?> ExecuteScalarStringAsync(SqliteConnection connection, string sql, CancellationToken cancellationToken)
        => (await ExecuteScalarAsync(connection, sql, cancellationToken).ConfigureAwait(false))?.ToString();

    /// <summary>
    /// Text without an offset is read as UTC, and null or unparseable text gives null instead of an
    /// exception.
    /// </summary>
    private static async Task<DateTimeOffset?> ExecuteScalarDateTimeOffsetAsync(SqliteConnection connection, string sql, CancellationToken cancellationToken)
        => DateTimeOffset.TryParse(await ExecuteScalarStringAsync(connection, sql, cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value) ? value : null;

    /// <summary>
    /// Reads the column order of GetArtistsAsync.
    /// </summary>
    private static ArtistSummaryRow ReadArtistSummary(SqliteDataReader reader) => new()
    {
        ArtistId = reader.GetString(0),
        ScreenName = reader.GetString(1),
        ScreenNameLower = reader.GetString(2),
        DisplayName = reader.GetNullableString(3),
        AvatarUrl = reader.GetNullableString(4),
        Bio = reader.GetNullableString(5),
        Status = DbEnumMapper.FromDbValue(reader.GetNullableString(6), ArtistStatus.Active),
        IsFavorite = reader.GetBoolean(7),
        IsPinned = reader.GetBoolean(8),
        NewPostCount = reader.GetInt32OrZero(9),
        NewMediaCount = reader.GetInt32OrZero(10),
        SavedCount = reader.GetInt32OrZero(12),
        LastPostAt = reader.GetNullableString(13),
        LastSyncStatus = reader.GetNullableString(14),
        ProfileUrl = reader.GetNullableString(15)
    };

    /// <summary>
    /// Reads the column order of GetArtistRecordAsync.
    /// </summary>
    private static ArtistRecord ReadArtistRecord(SqliteDataReader reader) => new()
    {
        ArtistId = reader.GetString(0),
        ScreenName = reader.GetString(1),
        ScreenNameLower = reader.GetString(2),
        DisplayName = reader.GetNullableString(3),
        AvatarUrl = reader.GetNullableString(4),
        Bio = reader.GetNullableString(5),
        ProfileUrl = reader.GetStringOrEmpty(6),
        Status = DbEnumMapper.FromDbValue(reader.GetNullableString(7), ArtistStatus.Active),
        IsFavorite = reader.GetBoolean(8),
        IsPinned = reader.GetBoolean(9),
        IsExcludedFromAutoSync = reader.GetBoolean(10),
        ImportedFromExtension = reader.GetBoolean(11),
        ExtensionLastUpdatedAt = reader.GetNullableDateTimeOffset(12),
        FirstImportedAt = reader.GetNullableDateTimeOffset(13) ?? DateTimeOffset.UtcNow,
        LastSeenAt = reader.GetNullableDateTimeOffset(14),
        CreatedAt = reader.GetNullableDateTimeOffset(15) ?? DateTimeOffset.UtcNow,
        UpdatedAt = reader.GetNullableDateTimeOffset(16) ?? DateTimeOffset.UtcNow
    };

    /// <summary>
    /// Reads the column order of GetSelectorDiagnosticsAsync.
    /// </summary>
    private static SelectorDiagnosticRecord ReadSelectorDiagnostic(SqliteDataReader reader) => new()
    {
        DiagnosticId = reader.GetString(0),
        RunId = reader.GetNullableString(1),
        ArtistId = reader.GetNullableString(2),
        ScreenNameLower = reader.GetNullableString(3),
        PageUrl = reader.GetNullableString(4),
        SelectorName = reader.GetStringOrEmpty(5),
        SelectorValue = reader.GetNullableString(6),
        MatchCount = reader.GetInt32OrZero(7),
        Status = reader.GetString(8),
        DetailJson = reader.GetNullableString(9),
        CreatedAt = reader.GetNullableDateTimeOffset(10) ?? DateTimeOffset.UtcNow
    };

    /// <summary>
    /// Columns are read by position in ReadArtistSummary, so this SELECT's order must not change
    /// without it; returns null when no row matches.
    /// </summary>
    private static async Task<ArtistSummaryRow?> GetArtistSummaryByIdAsync(SqliteConnection connection, string artistId, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT artist_id, screen_name, screen_name_lower, display_name, avatar_url, bio, status,
       is_favorite, is_pinned, new_post_count, new_media_count, post_count, media_count,
       last_post_at, last_sync_status, profile_url
FROM v_artist_activity_summary
WHERE artist_id = @artist_id;
""";
        command.Parameters.AddWithValue("@artist_id", artistId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // Only the first row is read.
        return await reader.ReadAsync(cancellationToken).ConfigureAwait(false) ? ReadArtistSummary(reader) : null;
    }

    private static async Task<IReadOnlyList<PostRecord>> LoadPostsForArtistAsync(SqliteConnection connection, string artistId, CancellationToken cancellationToken)
    {
        var posts = new List<PostRecord>();
        await using var command = connection.CreateCommand();
        // COALESCE turns a NULL url or text into an empty string so GetString does not fail. In
        // DESC order, rows whose created_at is NULL or not a date come last, and ties fall back to
        // post_id in descending text order.
        command.CommandText = """
SELECT post_id, artist_id, COALESCE(post_url, ''), COALESCE(text, ''), created_at, is_pinned, collected_at, is_new, visible
FROM posts
WHERE artist_id = @artist_id
ORDER BY datetime(created_at) DESC, post_id DESC;
""";
        command.Parameters.AddWithValue("@artist_id", artistId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // A NULL collected_at becomes the time of reading, not a stored value.
            posts.Add(new PostRecord
            {
                PostId = reader.GetString(0),
                ArtistId = reader.GetString(1),
                PostUrl = reader.GetString(2),
                Text = reader.GetString(3),
                CreatedAt = reader.GetNullableDateTimeOffset(4),
                IsPinned = reader.GetBoolean(5),
                CollectedAt = reader.GetNullableDateTimeOffset(6) ?? DateTimeOffset.UtcNow,
                IsNew = reader.GetBoolean(7),
                Visible = reader.GetBoolean(8)
            });
        }

        return posts;
    }

    private static async Task<IReadOnlyList<MediaItemRecord>> LoadMediaForArtistAsync(SqliteConnection connection, string artistId, CancellationToken cancellationToken)
    {
        var media = new List<MediaItemRecord>();
        await using var command = connection.CreateCommand();
        // media_type is stored text and is turned into the enum by DbEnumMapper.ParseMediaType;
        // rows are newest first, with ties broken by media_id in ascending order.
        command.CommandText = """
SELECT media_id, artist_id, post_id, media_type, media_key, media_url, thumbnail_url, alt_text, is_new
FROM media_items
WHERE artist_id = @artist_id
ORDER BY datetime(created_at) DESC, media_id;
""";
        command.Parameters.AddWithValue("@artist_id", artistId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            media.Add(new MediaItemRecord
            {
                MediaId = reader.GetString(0),
                ArtistId = reader.GetString(1),
                PostId = reader.GetString(2),
                MediaType = DbEnumMapper.ParseMediaType(reader.GetNullableString(3)),
                MediaKey = reader.GetNullableString(4),
                MediaUrl = reader.GetNullableString(5),
                ThumbnailUrl = reader.GetNullableString(6),
                AltText = reader.GetNullableString(7),
                IsNew = reader.GetBoolean(8)
            });
        }

        return media;
    }

    private static async Task<IReadOnlyList<AppEventRecord>> LoadEventsForArtistAsync(SqliteConnection connection, string artistId, CancellationToken cancellationToken)
    {
        var events = new List<AppEventRecord>();
        await using var command = connection.CreateCommand();
        // Only the newest 50 events are returned. They are sorted on the raw created_at text,
        // unlike the post and media loaders, which sort through datetime().
        command.CommandText = """
SELECT event_id, event_type, severity, title, detail, related_artist_id, related_post_id,
       related_media_id, related_run_id, created_at
FROM app_events
WHERE related_artist_id = @artist_id
ORDER BY created_at DESC
LIMIT 50;
""";
        command.Parameters.AddWithValue("@artist_id", artistId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            events.Add(ReadAppEvent(reader));
        }

        return events;
    }
}

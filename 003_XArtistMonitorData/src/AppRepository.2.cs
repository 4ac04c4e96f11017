/*
 * Fetches up to the 50 most recently queued download-queue rows for one artist and maps each row
 * to a DownloadQueueRecord. The caller supplies the connection, which must already be open because
 * the method never opens or closes it. A parameterized query filters by artist. A reader walks the
 * rows, converting enum text and nullable columns through helper methods.
 */
using System.IO.Compression;
using System.Data;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using XArtistMonitor.Core.Models;

namespace XArtistMonitor.Data;

public sealed partial class AppRepository
{
    public async Task<IReadOnlyList<DownloadQueueRecord>> GetRecentDownloadQueueAsync(
        SqliteConnection connection,
        string artistId,
        CancellationToken cancellationToken = default)
    {
        var items = new List<DownloadQueueRecord>();
        await using var command = connection.CreateCommand();
        // Sorting on datetime(queued_at) compares parsed times rather than raw text. LIMIT 50 caps
        // the list however many rows the artist has.
        command.CommandText = """
SELECT queue_id, media_id, artist_id, post_id, screen_name_lower, download_url, target_relative_path,
       target_local_path, display_name, media_type, status, progress, retries, error_message, queued_at,
       started_at, finished_at
FROM download_queue
WHERE artist_id = @artist_id
ORDER BY datetime(queued_at) DESC
LIMIT 50;
""";
        command.Parameters.AddWithValue("@artist_id", artistId);

        // Both the reader and the command are disposed when the method ends, but the connection is
        // not, so the caller keeps ownership of it.
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Columns are read by position, so this mapping must follow the SELECT list's order.
            // If column 14 gives no value, QueuedAt falls back to the current UTC time.
            items.Add(new DownloadQueueRecord
            {
                QueueId = reader.GetString(0),
                MediaId = reader.GetString(1),
                ArtistId = reader.GetString(2),
                PostId = reader.GetString(3),
                ScreenNameLower = reader.GetString(4),
                DownloadUrl = reader.GetString(5),
                TargetRelativePath = reader.GetString(6),
                TargetLocalPath = reader.GetString(7),
                DisplayName = reader.GetNullableString(8),
                MediaType = DbEnumMapper.ParseMediaType(reader.GetStringOrEmpty(9)),
                Status = DbEnumMapper.ParseDownloadStatus(reader.GetStringOrEmpty(10)),
                Progress = reader.GetInt32OrZero(11),
                Retries = reader.GetInt32OrZero(12),
                ErrorMessage = reader.GetNullableString(13),
                QueuedAt = reader.GetNullableDateTimeOffset(14) ?? DateTimeOffset.UtcNow,
                StartedAt = reader.GetNullableDateTimeOffset(15),
                FinishedAt = reader.GetNullableDateTimeOffset(16)
            });
        }

        // An artist with no queued rows gets an empty list, not null.
        return items;
    }
}

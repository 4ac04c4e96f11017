/*
 * Imports a downloader extension's export into SQLite as a single transaction. It opens an import
 * log row, stores the export's raw JSON once per section, upserts artists from the users map, and
 * then writes download history and folder data for each artist key. History and folder entries get
 * their artist ids through EnsureArtistIdAsync, so they work even when a key is not in the users
 * map. Every write shares one connection and transaction. An exception skips the commit, so
 * nothing from the run is kept, including the "running" log row.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.ExceptionServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using XArtistMonitor.Core;
using XArtistMonitor.Core.Models;

namespace XArtistMonitor.Data;

public sealed partial class AppRepository
{
    /// <summary>
    /// Returns the number of entries processed: users, plus history items, plus folders. Entries
    /// that updated existing rows are counted the same as new ones, so this is not a count of new
    /// rows.
    /// </summary>
    public async Task<int> ImportDownloaderReportAsync(
        ExtensionExportDocument document,
        string sourcePath,
        CancellationToken cancellationToken)
    {
        using var connection = OpenConnection();
        // The cast is needed because BeginTransactionAsync returns a DbTransaction. Each command
        // below must be given this SqliteTransaction explicitly.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // The log row is written inside the same transaction, so it only persists if the whole
        // import commits. FinishImportLogAsync later marks it "success".
        var importId = await BeginImportLogAsync(connection, transaction, sourcePath, "running", null).ConfigureAwait(false);
        var importedArtists = 0;
        var importedHistory = 0;
        var importedFolders = 0;

        // The same document JSON is stored three times, once under each section label, all tied to
        // the same import id.
        await InsertRawSnapshotAsync(connection, transaction, importId, "xmk_dl_users", document.RawJson, cancellationToken).ConfigureAwait(false);
        await InsertRawSnapshotAsync(connection, transaction, importId, "xmk_dl_history", document.RawJson, cancellationToken).ConfigureAwait(false);
        await InsertRawSnapshotAsync(connection, transaction, importId, "xmk_dl_folders", document.RawJson, cancellationToken).ConfigureAwait(false);

        foreach (var entry in document.Users)
        {
            // The normalized key is used as screen_name_lower in every table, so the users,
            // history and folder rows for one artist all match on it.
            var key = NormalizeScreenName(entry.Key);
            var artistId = await UpsertArtistFromImportAsync(connection, transaction, key, entry.Value, cancellationToken).ConfigureAwait(false);
            importedArtists++;
            // A blank or missing screen name is skipped, so no empty entry is added to the name
            // history.
            if (!string.IsNullOrWhiteSpace(entry.Value.ScreenName))
            {
                await InsertScreenNameHistoryAsync(connection, transaction, artistId, entry.Value.ScreenName, "extension_import", cancellationToken).ConfigureAwait(false);
            }
        }

        foreach (var artistEntry in document.History)
        {
            var key = NormalizeScreenName(artistEntry.Key);
            // The raw, unnormalized key is passed as the display name here. The folder section
            // passes folder.ScreenName instead.
            var artistId = await EnsureArtistIdAsync(connection, transaction, key, artistEntry.Key, cancellationToken).ConfigureAwait(false);
            foreach (var historyEntry in artistEntry.Value)
            {
                await using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // The upsert is keyed on (screen_name_lower, source_media_key), so re-importing
                // the same media updates its timestamp and import_id. The row keeps its original
                // history_id and created_at, because the update does not set them.
                command.CommandText =
                    """
                    INSERT INTO extension_download_history(
                      history_id, artist_id, screen_name_lower, source_media_key, downloaded_at,
                      raw_timestamp_ms, import_id, raw_json, created_at
                    )
                    VALUES(
                      @history_id, @artist_id, @screen_name_lower, @source_media_key, @downloaded_at,
                      @raw_timestamp_ms, @import_id, @raw_json, @created_at
                    )
                    ON CONFLICT(screen_name_lower, source_media_key) DO UPDATE SET
                      artist_id = excluded.artist_id,
                      downloaded_at = excluded.downloaded_at,
                      raw_timestamp_ms = excluded.raw_timestamp_ms,
                      import_id = excluded.import_id,
                      raw_json = excluded.raw_json;
                    """;
                command.Parameters.AddWithValue("@history_id", Guid.NewGuid().ToString("N"));
                command.Parameters.AddWithValue("@artist_id", artistId);
                command.Parameters.AddWithValue("@screen_name_lower", key);
                command.Parameters.AddWithValue("@source_media_key", historyEntry.Key);
                // The millisecond timestamp becomes an ISO 8601 UTC string, e.g. 0 gives
                // "1970-01-01T00:00:00.0000000+00:00". A value outside DateTimeOffset's range
                // throws, which aborts the whole import.
                command.Parameters.AddWithValue("@downloaded_at", DateTimeOffset.FromUnixTimeMilliseconds(historyEntry.Value).ToString("O"));
                command.Parameters.AddWithValue("@raw_timestamp_ms", historyEntry.Value);
                command.Parameters.AddWithValue("@import_id", importId);
                // The per-row JSON is built by string interpolation, with the key passed through
                // EscapeJson and the timestamp left as a bare number. For example, key "abc" and
                // 1700 give {"source_media_key":"abc","timestamp_ms":1700}.
                command.Parameters.AddWithValue("@raw_json", $$"""{"source_media_key":"{{EscapeJson(historyEntry.Key)}}","timestamp_ms":{{historyEntry.Value}}}""");
                command.Parameters.AddWithValue("@created_at", DateTimeOffset.UtcNow.ToString("O"));
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                importedHistory++;
            }
        }

        foreach (var folderEntry in document.Folders)
        {
            var key = NormalizeScreenName(folderEntry.Key);
            var folder = folderEntry.Value;
            var artistId = await EnsureArtistIdAsync(connection, transaction, key, folder.ScreenName, cancellationToken).ConfigureAwait(false);

            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Folders are upserted by normalized key. On conflict, folder_id and created_at
                // stay, while the name, the raw JSON (the whole document) and import_id are
                // replaced.
                command.CommandText =
                    """
                    INSERT INTO extension_folders(
                      folder_id, folder_key, folder_name, raw_json, import_id, created_at, updated_at
                    )
                    VALUES(
                      @folder_id, @folder_key, @folder_name, @raw_json, @import_id, @created_at, @updated_at
                    )
                    ON CONFLICT(folder_key) DO UPDATE SET
                      folder_name = excluded.folder_name,
                      raw_json = excluded.raw_json,
                      import_id = excluded.import_id,
                      updated_at = excluded.updated_at;
                    """;
                command.Parameters.AddWithValue("@folder_id", Guid.NewGuid().ToString("N"));
                command.Parameters.AddWithValue("@folder_key", key);
                command.Parameters.AddWithValue("@folder_name", folder.ScreenName);
                command.Parameters.AddWithValue("@raw_json", document.RawJson);
                command.Parameters.AddWithValue("@import_id", importId);
                command.Parameters.AddWithValue("@created_at", DateTimeOffset.UtcNow.ToString("O"));
                // This reads the clock a second time, so created_at and updated_at on a new row
                // can differ slightly.
                command.Parameters.AddWithValue("@updated_at", DateTimeOffset.UtcNow.ToString("O"));
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // There is no conflict clause here, so each import adds a new record for every
                // folder under a fresh GUID, keeping earlier imports' records.
                command.CommandText =
                    """
                    INSERT INTO extension_folder_records(
                      record_id, artist_id, screen_name_lower, last_download_id, last_relative_dir,
                      last_absolute_dir, relative_dirs_json, absolute_dirs_json, recent_files_json,
                      imported_at, import_id
                    )
                    VALUES(
                      @record_id, @artist_id, @screen_name_lower, @last_download_id, @last_relative_dir,
                      @last_absolute_dir, @relative_dirs_json, @absolute_dirs_json, @recent_files_json,
                      @imported_at, @import_id
                    );
                    """;
                command.Parameters.AddWithValue("@record_id", Guid.NewGuid().ToString("N"));
                command.Parameters.AddWithValue("@artist_id", artistId);
                command.Parameters.AddWithValue("@screen_name_lower", key);
                // Missing values are bound as DBNull.Value so the column stores SQL NULL.
                command.Parameters.AddWithValue("@last_download_id", (object?)folder.LastDownloadId ?? DBNull.Value);
                command.Parameters.AddWithValue("@last_relative_dir", folder.LastRelativeDir ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@last_absolute_dir", folder.LastAbsoluteDir ?? (object)DBNull.Value);
                // Each directory and file list is stored as a JSON array string.
                command.Parameters.AddWithValue("@relative_dirs_json", JsonSerializer.Serialize(folder.RelativeDirs));
                command.Parameters.AddWithValue("@absolute_dirs_json", JsonSerializer.Serialize(folder.AbsoluteDirs));
                command.Parameters.AddWithValue("@recent_files_json", JsonSerializer.Serialize(folder.RecentFiles));
                command.Parameters.AddWithValue("@imported_at", DateTimeOffset.UtcNow.ToString("O"));
                command.Parameters.AddWithValue("@import_id", importId);
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            // Only folders with a non-blank absolute directory contribute a storage root
            // candidate, along with the key and the relative directory.
            if (!string.IsNullOrWhiteSpace(folder.LastAbsoluteDir))
            {
                await UpsertStorageRootCandidateAsync(connection, transaction, folder.LastAbsoluteDir, key, folder.LastRelativeDir, cancellationToken).ConfigureAwait(false);
            }

            importedFolders++;
        }

        // The log is marked "success" before the commit, so the status and the imported data
        // become visible together.
        await FinishImportLogAsync(connection, transaction, importId, "success", null).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return importedArtists + importedHistory + importedFolders;
    }
}

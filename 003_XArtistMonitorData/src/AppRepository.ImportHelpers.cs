/*
 * Parameterized commands and upserts that the imports build on: an import_log row opened and then
 * closed under the same id, raw JSON snapshots per section, artists keyed on lower-case screen
 * name with a history of each spelling, storage-root candidates whose ids are hashed from their
 * path, single-row app_state and workspace_settings, and saved folders. Generated times are UtcNow
 * in round-trip "O" text. Pure helpers derive screen names, stable ids and file names from URLs
 * and paths.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using XArtistMonitor.Core.Enums;
using XArtistMonitor.Core.Models;

namespace XArtistMonitor.Data;

/// <summary>
/// The steps of the two imports. The downloader report's helpers run inside the caller's
/// transaction; the extension document's run on the caller's connection.
/// </summary>
public sealed partial class AppRepository
{
    /// <summary>
    /// The caller owns the returned command and must dispose it. A null transaction is allowed for
    /// the connection-only path, and null values are bound as DBNull so they become SQL NULL.
    /// </summary>
    private static SqliteCommand CreateCommand(SqliteConnection connection, SqliteTransaction? transaction, string sql, params (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        return command;
    }

    private static async Task<string> BeginImportLogAsync(SqliteConnection connection, SqliteTransaction transaction, string sourcePath, string status, string? errorMessage)
    {
        // The id is created here and returned so that FinishImportLogAsync can update the same
        // row.
        var importId = Guid.NewGuid().ToString("N");
        await using var command = CreateCommand(connection, transaction, """
INSERT INTO import_log(import_id, source_path, status, error_message, started_at)
VALUES(@import_id, @source_path, @status, @error_message, @started_at);
""",
            ("@import_id", importId),
            ("@source_path", sourcePath),
            ("@status", status),
            ("@error_message", errorMessage),
            ("@started_at", DateTimeOffset.UtcNow.ToString("O")));
        // No cancellation token is passed, so the log row is written even when cancellation has
        // been requested.
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        return importId;
    }

    private static async Task FinishImportLogAsync(SqliteConnection connection, SqliteTransaction transaction, string importId, string status, string? errorMessage)
    {
        await using var command = CreateCommand(connection, transaction, """
UPDATE import_log
SET status = @status, error_message = @error_message, finished_at = @finished_at
WHERE import_id = @import_id;
""",
            ("@import_id", importId),
            ("@status", status),
            ("@error_message", errorMessage),
            ("@finished_at", DateTimeOffset.UtcNow.ToString("O")));
        // Like the start row, this update runs without a cancellation token.
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Each call adds a new row with its own id, so the same section imported twice is stored
    /// twice.
    /// </summary>
    private static async Task InsertRawSnapshotAsync(SqliteConnection connection, SqliteTransaction transaction, string importId, string sectionKey, string rawJson, CancellationToken cancellationToken)
    {
        await using var command = CreateCommand(connection, transaction, """
INSERT INTO import_raw_snapshots(snapshot_id, import_id, section_key, raw_json, created_at)
VALUES(@snapshot_id, @import_id, @section_key, @raw_json, @created_at);
""",
            ("@snapshot_id", Guid.NewGuid().ToString("N")),
            ("@import_id", importId),
            ("@section_key", sectionKey),
            ("@raw_json", rawJson),
            ("@created_at", DateTimeOffset.UtcNow.ToString("O")));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Trims, drops a leading '@' and lowers, so "@Alice " becomes "alice".
    /// </summary>
    private static string NormalizeScreenName(string? screenName)
        => (screenName ?? string.Empty).Trim().TrimStart('@').ToLowerInvariant();

    /// <summary>
    /// Creates or refreshes the artist keyed by the normalized screen name and marks it as imported
    /// from the extension. A known artist keeps its id, status, flags and first-import time, and
    /// keeps a stored profile field where the export leaves it blank.
    /// </summary>
    private static async Task<string> UpsertArtistFromImportAsync(SqliteConnection connection, SqliteTransaction transaction, string screenNameLower, ExtensionUserRecord user, CancellationToken cancellationToken)
    {
        // One timestamp serves created_at, updated_at and first_imported_at of a new row.
        var now = DateTimeOffset.UtcNow.ToString("O");
        // The export's spelling, trimmed and without '@', is kept for display; when it is blank,
        // the lower-case key is used instead.
        var screenName = string.IsNullOrWhiteSpace(user.ScreenName) ? screenNameLower : user.ScreenName.Trim().TrimStart('@');
        // On a conflict the random artist_id is thrown away, and RETURNING gives the stored row's
        // id. Status, the other flags, profile_url, first_imported_at and created_at are not in
        // the update list, while screen_name is always overwritten. LastUpdated is read as
        // milliseconds since the Unix epoch.
        await using var command = CreateCommand(connection, transaction, """
INSERT INTO artists(
  artist_id, screen_name, screen_name_lower, display_name, avatar_url, bio, profile_url, status,
  imported_from_extension, extension_last_updated_at, first_imported_at, created_at, updated_at
)
VALUES(
  @artist_id, @screen_name, @screen_name_lower, @display_name, @avatar_url, @bio, @profile_url, 'active',
  1, @extension_last_updated_at, @now, @now, @now
)
ON CONFLICT(screen_name_lower) DO UPDATE SET
  screen_name = excluded.screen_name,
  display_name = COALESCE(excluded.display_name, display_name),
  avatar_url = COALESCE(excluded.avatar_url, avatar_url),
  bio = COALESCE(excluded.bio, bio),
  imported_from_extension = 1,
  extension_last_updated_at = COALESCE(excluded.extension_last_updated_at, extension_last_updated_at),
  updated_at = excluded.updated_at
RETURNING artist_id;
""",
            ("@artist_id", Guid.NewGuid().ToString("N")),
            ("@screen_name", screenName),
            ("@screen_name_lower", screenNameLower),
            ("@display_name", string.IsNullOrWhiteSpace(user.DisplayName) ? null : user.DisplayName),
            ("@avatar_url", string.IsNullOrWhiteSpace(user.AvatarUrl) ? null : user.AvatarUrl),
            ("@bio", string.IsNullOrWhiteSpace(user.Bio) ? null : user.Bio),
            ("@profile_url", "https://x.com/" + screenName),
            ("@extension_last_updated_at", user.LastUpdated is { } lastUpdated ? DateTimeOffset.FromUnixTimeMilliseconds(lastUpdated).ToString("O") : null),
            ("@now", now));
        // The statement either inserts or updates, so it always returns a row.
        return (string)(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))!;
    }

    /// <summary>
    /// One row per artist and spelling; a spelling seen again only moves its last-seen time.
    /// </summary>
    private static async Task InsertScreenNameHistoryAsync(SqliteConnection connection, SqliteTransaction transaction, string artistId, string screenName, string source, CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow.ToString("O");
        // The name is trimmed and stripped of '@' but keeps its case, so "Alice" and "alice" count
        // as two spellings.
        await using var command = CreateCommand(connection, transaction, """
INSERT INTO artist_screen_name_history(artist_id, screen_name, source, first_seen_at, last_seen_at)
VALUES(@artist_id, @screen_name, @source, @now, @now)
ON CONFLICT(artist_id, screen_name) DO UPDATE SET last_seen_at = excluded.last_seen_at;
""",
            ("@artist_id", artistId),
            ("@screen_name", screenName.Trim().TrimStart('@')),
            ("@source", source),
            ("@now", now));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Finds the artist by lower-case screen name, or creates a minimal one named by the raw name
    /// (or the key, when the raw name is blank).
    /// </summary>
    private static async Task<string> EnsureArtistIdAsync(SqliteConnection connection, SqliteTransaction transaction, string screenNameLower, string? rawScreenName, CancellationToken cancellationToken)
    {
        // An existing artist is returned as found, so it is not marked as imported and its
        // updated_at does not move.
        await using (var find = CreateCommand(connection, transaction, "SELECT artist_id FROM artists WHERE screen_name_lower = @screen_name_lower;", ("@screen_name_lower", screenNameLower)))
        {
            if (await find.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is string existing)
            {
                return existing;
            }
        }

        // A new artist gets only a screen name, so its profile fields and
        // extension_last_updated_at start as NULL.
        return await UpsertArtistFromImportAsync(connection, transaction, screenNameLower, new ExtensionUserRecord { ScreenName = rawScreenName ?? string.Empty }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The relaxed encoder escapes quotes, backslashes and control characters but leaves non-ASCII
    /// and HTML characters as they are; the result has no surrounding quotes.
    /// </summary>
    private static string EscapeJson(string value)
        => JsonEncodedText.Encode(value, JavaScriptEncoder.UnsafeRelaxedJsonEscaping).ToString();

    /// <summary>
    /// Records the folder that holds the artist's folder (or the folder itself, when it is not
    /// named after the artist) as an inactive storage root, so recovery can consider it.
    /// </summary>
    private static async Task UpsertStorageRootCandidateAsync(SqliteConnection connection, SqliteTransaction transaction, string lastAbsoluteDir, string screenNameLower, string? lastRelativeDir, CancellationToken cancellationToken)
    {
        // Dropping the trailing separator lets GetFileName return the last folder. For example,
        // "/data/art/alice/" becomes "/data/art/alice", whose name matches the key "alice", so the
        // root is "/data/art".
        var artistDir = Path.TrimEndingDirectorySeparator(lastAbsoluteDir.Trim());
        // The name match ignores case. GetDirectoryName gives null for a filesystem root, which
        // then stays the candidate itself.
        var rootPath = string.Equals(Path.GetFileName(artistDir), screenNameLower, StringComparison.OrdinalIgnoreCase)
            ? Path.GetDirectoryName(artistDir) ?? artistDir
            : artistDir;
        // A drive root has no file name, so its full path is used as the display name instead.
        var folderName = Path.GetFileName(rootPath);
        var now = DateTimeOffset.UtcNow.ToString("O");
        // A new candidate starts inactive, in state 'ok', with confidence 0. A path already stored
        // only refreshes updated_at. Because the id is hashed from the path, the same path always
        // maps to the same root_id.
        await using var command = CreateCommand(connection, transaction, """
INSERT INTO storage_roots(
  root_id, root_kind, display_name, folder_name, absolute_path, state, is_active,
  is_extension_shared, recovery_confidence, created_at, updated_at
)
VALUES(
  @root_id, 'extension_import', @folder_name, @folder_name, @absolute_path, 'ok', 0,
  1, 0, @now, @now
)
ON CONFLICT(absolute_path) DO UPDATE SET updated_at = excluded.updated_at
ON CONFLICT(root_id) DO NOTHING;
""",
            ("@root_id", StableId("storage_root", rootPath)),
            ("@folder_name", string.IsNullOrWhiteSpace(folderName) ? rootPath : folderName),
            ("@absolute_path", rootPath),
            ("@now", now));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// app_state has a single row with id 1, which each import creates or refreshes.
    /// </summary>
    private static async Task UpsertAppStateAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await connection.ExecuteNonQueryAsync("""
INSERT INTO app_state(state_id, last_import_at) VALUES(1, @now)
ON CONFLICT(state_id) DO UPDATE SET last_import_at = excluded.last_import_at;
""", cancellationToken, ("@now", DateTimeOffset.UtcNow.ToString("O"))).ConfigureAwait(false);
    }

    /// <summary>
    /// A blank download root keeps the stored one.
    /// </summary>
    private static async Task UpsertWorkspaceSettingsAsync(SqliteConnection connection, string? downloadRoot, CancellationToken cancellationToken)
    {
        // workspace_settings is also a single row with id 1.
        await connection.ExecuteNonQueryAsync("""
INSERT INTO workspace_settings(settings_id, download_root, updated_at) VALUES(1, @download_root, @now)
ON CONFLICT(settings_id) DO UPDATE SET
  download_root = COALESCE(excluded.download_root, download_root),
  updated_at = excluded.updated_at;
""", cancellationToken,
            ("@download_root", string.IsNullOrWhiteSpace(downloadRoot) ? null : downloadRoot),
            ("@now", DateTimeOffset.UtcNow.ToString("O"))).ConfigureAwait(false);
    }

    /// <summary>
    /// Keyed on the folder id; a re-import keeps the stored created_at.
    /// </summary>
    private static async Task UpsertSavedFolderAsync(SqliteConnection connection, SavedFolderRecord folder, CancellationToken cancellationToken)
    {
        // created_at is left out of the update list, and every other column is overwritten, nulls
        // included.
        await connection.ExecuteNonQueryAsync("""
INSERT INTO saved_folders(
  saved_folder_id, folder_path, folder_label, folder_kind, is_default, is_readable, scan_status,
  files_found_count, media_scanned_count, missing_media_count, last_error, created_at, updated_at
)
VALUES(
  @saved_folder_id, @folder_path, @folder_label, @folder_kind, @is_default, @is_readable, @scan_status,
  @files_found_count, @media_scanned_count, @missing_media_count, @last_error, @created_at, @updated_at
)
ON CONFLICT(saved_folder_id) DO UPDATE SET
  folder_path = excluded.folder_path,
  folder_label = excluded.folder_label,
  folder_kind = excluded.folder_kind,
  is_default = excluded.is_default,
  is_readable = excluded.is_readable,
  scan_status = excluded.scan_status,
  files_found_count = excluded.files_found_count,
  media_scanned_count = excluded.media_scanned_count,
  missing_media_count = excluded.missing_media_count,
  last_error = excluded.last_error,
  updated_at = excluded.updated_at;
""", cancellationToken,
            ("@saved_folder_id", folder.SavedFolderId),
            ("@folder_path", folder.FolderPath),
            ("@folder_label", folder.FolderLabel),
            ("@folder_kind", DbEnumMapper.ToDbValue(folder.FolderKind)),
            ("@is_default", folder.IsDefault ? 1 : 0),
            ("@is_readable", folder.IsReadable ? 1 : 0),
            ("@scan_status", DbEnumMapper.ToDbValue(folder.ScanStatus)),
            ("@files_found_count", folder.FilesFoundCount),
            ("@media_scanned_count", folder.MediaScannedCount),
            ("@missing_media_count", folder.MissingMediaCount),
            ("@last_error", folder.LastError),
            ("@created_at", folder.CreatedAt.ToString("O")),
            ("@updated_at", folder.UpdatedAt.ToString("O"))).ConfigureAwait(false);
    }

    /// <summary>
    /// The same prefix and value always give the same id: the prefix and the first 32 hex digits of
    /// the value's SHA-256.
    /// </summary>
    private static string StableId(string prefix, string value)
        => $"{prefix}_{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..32].ToLowerInvariant()}";

    /// <summary>
    /// Uses the invariant culture and reads text without an offset as UTC; null or bad text gives
    /// the fallback.
    /// </summary>
    private static DateTimeOffset SafeParseDateTimeOffset(string? value, DateTimeOffset fallback)
        => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed) ? parsed : fallback;

    /// <summary>
    /// The first path segment of a profile or post URL names the account, e.g.
    /// "https://x.com/alice/status/1" gives "alice". Returns null for other input.
    /// </summary>
    private static string? ExtractScreenNameFromModelUrl(string url)
    {
        // Relative or unparseable input gives null.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return null;
        }

        var segment = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        return string.IsNullOrWhiteSpace(segment) || segment is "i" or "home" ? null : segment;
    }

    /// <summary>
    /// The last segment of the URL path, given the extension from X's "format" query when it has
    /// none; without a usable URL, the screen name and the time.
    /// </summary>
    private static string GuessFileName(string? url, string? screenName)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            // A URL ending in '/' has no file name and falls through to the generated name.
            var name = Path.GetFileName(uri.AbsolutePath);
            if (!string.IsNullOrWhiteSpace(name))
            {
                var format = uri.Query.TrimStart('?').Split('&').FirstOrDefault(part => part.StartsWith("format=", StringComparison.OrdinalIgnoreCase));
                return Path.HasExtension(name) || format is null ? name : $"{name}.{format["format=".Length..]}";
            }
        }

        // The fallback is the trimmed screen name, or "media", plus the UTC time to the
        // millisecond, with no extension; two calls in the same millisecond give the same name.
        return $"{(string.IsNullOrWhiteSpace(screenName) ? "media" : screenName.Trim())}-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}";
    }
}

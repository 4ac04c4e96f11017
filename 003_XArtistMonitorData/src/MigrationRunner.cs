/*
 * Brings a SQLite database up to the schema the data layer expects. MigrateAsync opens one
 * connection from AppDb, makes sure the schema_migrations ledger exists and reads the highest
 * recorded version. At version 0 it runs the bundled initial SQL script and records version 1 in a
 * single transaction. Whatever the version, it then runs EnsureCompatibilityAsync on the same
 * connection, which repairs older databases in place: it adds missing columns, backfills derived
 * values, collapses duplicate download queue rows before building a unique index, creates later
 * tables and rebuilds two views. Most steps are guarded by IF NOT EXISTS, existence checks or
 * WHERE filters, so the whole pass can run on every start.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace XArtistMonitor.Data;

/// <summary>
/// Holds no state beyond the AppDb it was given; each MigrateAsync call opens and disposes its own
/// connection.
/// </summary>
public sealed class MigrationRunner
{
    private readonly AppDb _db;

    public MigrationRunner(AppDb db)
    {
        _db = db;
    }

    /// <summary>
    /// Only the first migration is versioned. A database at version 1 or higher skips the script
    /// and goes straight to the compatibility pass, so all later schema changes are applied by
    /// EnsureCompatibilityAsync.
    /// </summary>
    public async Task MigrateAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await _db.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using (var create = connection.CreateCommand())
        {
            // The ledger is created outside any transaction, so GetCurrentVersionAsync can query
            // it even on a brand-new empty database.
            create.CommandText = """
CREATE TABLE IF NOT EXISTS schema_migrations (
  version INTEGER PRIMARY KEY,
  name TEXT NOT NULL,
  applied_at TEXT NOT NULL
);
""";
            await create.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        var currentVersion = await GetCurrentVersionAsync(connection, cancellationToken).ConfigureAwait(false);
        if (currentVersion >= 1)
        {
            await EnsureCompatibilityAsync(connection, cancellationToken).ConfigureAwait(false);
            return;
        }

        // The script is resolved relative to the application's base directory, so a Migrations
        // folder must ship beside the binaries. A missing file stops the run before any schema
        // work is done.
        var baseDir = AppContext.BaseDirectory;
        var scriptPath = Path.Combine(baseDir, "Migrations", "001_initial.sql");
        if (!File.Exists(scriptPath))
        {
            throw new FileNotFoundException("Migration script not found.", scriptPath);
        }

        var script = await File.ReadAllTextAsync(scriptPath, cancellationToken).ConfigureAwait(false);

        // The script and the ledger row share one transaction. If either command throws, the
        // transaction is disposed without a commit and rolled back, so version 1 is never recorded
        // for a partly applied script.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        await using (var cmd = connection.CreateCommand())
        {
            cmd.Transaction = transaction;
            cmd.CommandText = script;
            await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await using (var cmd = connection.CreateCommand())
        {
            cmd.Transaction = transaction;
            // INSERT OR REPLACE overwrites an existing version 1 row instead of failing on the
            // primary key.
            cmd.CommandText = """
INSERT OR REPLACE INTO schema_migrations(version, name, applied_at)
VALUES (1, '001_initial', @applied_at);
""";
            // Stored as a round-trip ISO 8601 string taken from UTC, so it ends in +00:00.
            cmd.Parameters.AddWithValue("@applied_at", DateTimeOffset.UtcNow.ToString("O"));
            await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // Runs after the commit, so the compatibility steps see the tables the script just
        // created.
        await EnsureCompatibilityAsync(connection, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<int> GetCurrentVersionAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // MAX over an empty table yields NULL, which COALESCE turns into 0. A new database
        // therefore reports version 0 and takes the initial-script path.
        command.CommandText = "SELECT COALESCE(MAX(version), 0) FROM schema_migrations;";
        var result = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt32(result ?? 0);
    }

    /// <summary>
    /// Order matters here. Columns are added before the backfills that write them, and the queue
    /// dedupe runs before the unique index that would otherwise reject the existing duplicates.
    /// </summary>
    private static async Task EnsureCompatibilityAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        // EnsureColumnAsync skips tables that don't exist yet. SQLite accepts ADD COLUMN with NOT
        // NULL only when a non-null default is given; each definition here supplies one, and
        // existing rows receive that default.
        await EnsureColumnAsync(connection, "artists", "profile_url", "TEXT NOT NULL DEFAULT ''", cancellationToken).ConfigureAwait(false);
        await EnsureColumnAsync(connection, "posts", "is_new", "INTEGER NOT NULL DEFAULT 0", cancellationToken).ConfigureAwait(false);
        await EnsureColumnAsync(connection, "posts", "visible", "INTEGER NOT NULL DEFAULT 1", cancellationToken).ConfigureAwait(false);
        await EnsureColumnAsync(connection, "media_items", "is_new", "INTEGER NOT NULL DEFAULT 0", cancellationToken).ConfigureAwait(false);
        await EnsureColumnAsync(connection, "download_queue", "source_identity", "TEXT NOT NULL DEFAULT ''", cancellationToken).ConfigureAwait(false);

        await using (var fillMissing = connection.CreateCommand())
        {
            // Rows with a NULL or empty profile_url get the fixed site prefix followed by
            // screen_name_lower. For example, 'abc' becomes the prefix plus 'abc'. The
            // v_artist_activity_summary view applies the same rule at read time.
            fillMissing.CommandText = """
UPDATE artists
SET profile_url = COALESCE(NULLIF(profile_url, ''), 'https://x.com/' || screen_name_lower)
WHERE profile_url IS NULL OR profile_url = '';
""";
            await fillMissing.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // Touches only the row with the literal browser_key. The inequality filter means
        // updated_at changes only when the stored URL actually differs.
        if (await TableExistsAsync(connection, "extension_store_links", cancellationToken).ConfigureAwait(false))
        {
            await using var fillMissing = connection.CreateCommand();
            fillMissing.CommandText = """
UPDATE extension_store_links
SET store_url = 'https://addons.mozilla.org/firefox/addon/x_twitter_media_saver_download/',
    updated_at = @updated_at
WHERE browser_key = 'firefox'
  AND store_url <> 'https://addons.mozilla.org/firefox/addon/x_twitter_media_saver_download/';
""";
            fillMissing.Parameters.AddWithValue("@updated_at", DateTimeOffset.UtcNow.ToString("O"));
            await fillMissing.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        if (await TableExistsAsync(connection, "download_queue", cancellationToken).ConfigureAwait(false))
        {
            await using (var fillMissing = connection.CreateCommand())
            {
                // Derives a normalized identity for each queue row from its media_items row. A
                // trimmed, lowercased media_key wins, e.g. ' AbC ' gives 'key:abc'. Otherwise
                // media_url, then thumbnail_url, is cut at the first '?' and lowercased, e.g.
                // 'pic/A.JPG?x=1' gives 'url:pic/a.jpg'. A row with no matching media item, or
                // none of the three values, gets '' through COALESCE. Only blank identities are
                // filled, so existing values are kept.
                fillMissing.CommandText = """
UPDATE download_queue
SET source_identity = COALESCE((
    SELECT CASE
        WHEN NULLIF(TRIM(m.media_key), '') IS NOT NULL
            THEN 'key:' || LOWER(TRIM(m.media_key))
        WHEN NULLIF(TRIM(m.media_url), '') IS NOT NULL
            THEN 'url:' || LOWER(CASE
                WHEN INSTR(m.media_url, '?') > 0 THEN SUBSTR(m.media_url, 1, INSTR(m.media_url, '?') - 1)
                ELSE m.media_url
            END)
        WHEN NULLIF(TRIM(m.thumbnail_url), '') IS NOT NULL
            THEN 'url:' || LOWER(CASE
                WHEN INSTR(m.thumbnail_url, '?') > 0 THEN SUBSTR(m.thumbnail_url, 1, INSTR(m.thumbnail_url, '?') - 1)
                ELSE m.thumbnail_url
            END)
        ELSE ''
    END
    FROM media_items m
    WHERE m.media_id = download_queue.media_id
), '')
WHERE COALESCE(TRIM(source_identity), '') = '';
""";
                await fillMissing.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            await using (var fillMissing = connection.CreateCommand())
            {
                // Within each non-blank identity, rows are ranked by status: complete first, then
                // downloading, queued, deferred_storage_missing, then anything else. Ties go to
                // the earliest queued_at, then the lowest queue_id. Every row after the first is
                // marked skipped_duplicate with progress 100. Example: a queued row and a complete
                // row sharing 'key:abc' leave the complete one untouched and retire the queued
                // one. An existing finished_at is kept.
                fillMissing.CommandText = """
WITH ranked AS (
    SELECT queue_id,
           ROW_NUMBER() OVER (
             PARTITION BY source_identity
             ORDER BY
               CASE status
                 WHEN 'complete' THEN 0
                 WHEN 'downloading' THEN 1
                 WHEN 'queued' THEN 2
                 WHEN 'deferred_storage_missing' THEN 3
                 ELSE 4
               END,
               datetime(queued_at) ASC,
               queue_id ASC
           ) AS row_number
    FROM download_queue
    WHERE COALESCE(TRIM(source_identity), '') <> ''
)
UPDATE download_queue
SET status = 'skipped_duplicate',
    progress = 100,
    error_message = 'Duplicate media queue entry removed.',
    finished_at = COALESCE(finished_at, @finished_at)
WHERE queue_id IN (SELECT queue_id FROM ranked WHERE row_number > 1);
""";
                fillMissing.Parameters.AddWithValue("@finished_at", DateTimeOffset.UtcNow.ToString("O"));
                await fillMissing.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            await using (var fillMissing = connection.CreateCommand())
            {
                // The partial index allows at most one row per identity among rows that are not
                // skipped_duplicate. It ignores blank identities and skipped_duplicate rows, so
                // the dedupe above must run first or index creation would fail on existing
                // duplicates.
                fillMissing.CommandText = """
CREATE UNIQUE INDEX IF NOT EXISTS ix_download_queue_source_identity
ON download_queue(source_identity)
WHERE source_identity <> '' AND status <> 'skipped_duplicate';
""";
                await fillMissing.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        await using (var fillMissing = connection.CreateCommand())
        {
            // Creates tables that the initial script lacks. IF NOT EXISTS leaves databases that
            // already have them unchanged.
            fillMissing.CommandText = """
CREATE TABLE IF NOT EXISTS activity_posts (
  post_id TEXT PRIMARY KEY,
  artist_id TEXT NOT NULL,
  post_url TEXT NOT NULL,
  text TEXT,
  created_at TEXT,
  is_pinned INTEGER NOT NULL DEFAULT 0,
  collected_at TEXT NOT NULL,
  FOREIGN KEY (artist_id) REFERENCES artists(artist_id) ON DELETE CASCADE
);

CREATE INDEX IF NOT EXISTS ix_activity_posts_created_at
ON activity_posts(created_at DESC, post_id DESC);

CREATE TABLE IF NOT EXISTS activity_media_items (
  media_id TEXT PRIMARY KEY,
  artist_id TEXT NOT NULL,
  post_id TEXT NOT NULL,
  media_type TEXT NOT NULL,
  media_key TEXT,
  media_url TEXT,
  thumbnail_url TEXT,
  alt_text TEXT,
  collected_at TEXT NOT NULL,
  FOREIGN KEY (artist_id) REFERENCES artists(artist_id) ON DELETE CASCADE,
  FOREIGN KEY (post_id) REFERENCES activity_posts(post_id) ON DELETE CASCADE
);

CREATE INDEX IF NOT EXISTS ix_activity_media_items_post_id
ON activity_media_items(post_id);

CREATE TABLE IF NOT EXISTS update_checks (
  check_id TEXT PRIMARY KEY,
  manifest_url TEXT NOT NULL,
  fallback_manifest_url TEXT,
  channel TEXT NOT NULL,
  installed_version TEXT NOT NULL,
  latest_version TEXT,
  minimum_supported_version TEXT,
  update_available INTEGER NOT NULL DEFAULT 0,
  strong_update_recommended INTEGER NOT NULL DEFAULT 0,
  status TEXT NOT NULL,
  release_page_url TEXT,
  remote_url TEXT,
  expected_sha256 TEXT,
  expected_size_bytes INTEGER,
  manifest_json TEXT,
  error_message TEXT,
  started_at TEXT NOT NULL,
  finished_at TEXT
);

CREATE TABLE IF NOT EXISTS update_downloads (
  download_id TEXT PRIMARY KEY,
  check_id TEXT,
  remote_url TEXT NOT NULL,
  file_name TEXT NOT NULL,
  target_path TEXT NOT NULL,
  expected_sha256 TEXT,
  actual_sha256 TEXT,
  expected_size_bytes INTEGER,
  actual_size_bytes INTEGER,
  status TEXT NOT NULL,
  error_message TEXT,
  started_at TEXT NOT NULL,
  finished_at TEXT,
  FOREIGN KEY (check_id) REFERENCES update_checks(check_id) ON DELETE SET NULL
);

CREATE TABLE IF NOT EXISTS media_deletion_journal (
  deletion_id TEXT PRIMARY KEY,
  media_id TEXT NOT NULL,
  original_path TEXT NOT NULL,
  file_name TEXT NOT NULL,
  deleted_at TEXT NOT NULL,
  restored_at TEXT,
  status TEXT NOT NULL DEFAULT 'deleted',
  FOREIGN KEY (media_id) REFERENCES media_items(media_id) ON DELETE CASCADE
);

CREATE INDEX IF NOT EXISTS ix_media_deletion_journal_status_deleted_at
ON media_deletion_journal(status, deleted_at DESC);
""";
            await fillMissing.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await using (var fillMissing = connection.CreateCommand())
        {
            fillMissing.CommandText = """
DROP VIEW IF EXISTS v_library_media;
CREATE VIEW IF NOT EXISTS v_library_media AS
SELECT
  m.media_id,
  m.artist_id,
  a.screen_name,
  a.display_name,
  m.post_id,
  m.media_type,
  tc.thumbnail_path,
  mf.local_path,
  mf.relative_path,
  mf.file_name,
  mf.file_size_bytes,
  mf.width,
  mf.height,
  m.alt_text,
  p.text AS post_text,
  p.created_at AS post_created_at,
  mf.created_at AS saved_at,
  CASE WHEN lf.media_id IS NULL THEN 0 ELSE 1 END AS is_favorite
FROM media_items m
LEFT JOIN media_files mf ON mf.media_id = m.media_id
LEFT JOIN thumbnail_cache tc ON tc.media_id = m.media_id
LEFT JOIN artists a ON a.artist_id = m.artist_id
LEFT JOIN posts p ON p.post_id = m.post_id
LEFT JOIN library_favorites lf ON lf.media_id = m.media_id
WHERE mf.media_id IS NOT NULL AND mf.visibility = 'visible';
""";
            await fillMissing.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await using (var fillMissing = connection.CreateCommand())
        {
            fillMissing.CommandText = """
DROP VIEW IF EXISTS v_artist_activity_summary;
CREATE VIEW IF NOT EXISTS v_artist_activity_summary AS
SELECT
  a.artist_id,
  a.screen_name,
  a.screen_name_lower,
  a.display_name,
  a.avatar_url,
  a.bio,
  a.status,
  a.is_favorite,
  a.is_pinned,
  COALESCE(cs.new_post_count, 0) AS new_post_count,
  COALESCE(cs.new_media_count, 0) AS new_media_count,
  COALESCE(cs.post_count, 0) AS post_count,
  COALESCE(cs.media_count, 0) AS media_count,
  COALESCE(cs.last_post_at, a.last_seen_at) AS last_post_at,
  cs.last_status AS last_sync_status,
  COALESCE(NULLIF(a.profile_url, ''), 'https://x.com/' || a.screen_name_lower) AS profile_url
FROM artists a
LEFT JOIN artist_collection_status cs ON cs.artist_id = a.artist_id;
""";
            await fillMissing.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private static async Task<bool> ColumnExistsAsync(SqliteConnection connection, string tableName, string columnName, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = $"PRAGMA table_info({QuoteIdentifier(tableName)});";

        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var name = reader.GetString(1);
            if (string.Equals(name, columnName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Adds a column only when its table exists and lacks it, so repeated runs change nothing.
    /// columnDefinition is inserted verbatim, and the calls here pass only fixed literals.
    /// </summary>
    private static async Task EnsureColumnAsync(
        SqliteConnection connection,
        string tableName,
        string columnName,
        string columnDefinition,
        CancellationToken cancellationToken)
    {
        if (!await TableExistsAsync(connection, tableName, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        if (await ColumnExistsAsync(connection, tableName, columnName, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        await using var addColumn = connection.CreateCommand();
        addColumn.CommandText = $"ALTER TABLE {QuoteIdentifier(tableName)} ADD COLUMN {QuoteIdentifier(columnName)} {columnDefinition};";
        await addColumn.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Matches only type 'table', so a view with the same name counts as absent. When no row is
    /// found, ExecuteScalarAsync returns null and the method returns false.
    /// </summary>
    private static async Task<bool> TableExistsAsync(SqliteConnection connection, string tableName, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT 1
FROM sqlite_master
WHERE type = 'table' AND name = @table_name
LIMIT 1;
""";
        command.Parameters.AddWithValue("@table_name", tableName);
        var result = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return result is not null;
    }

    /// <summary>
    /// Wraps the name in double quotes and doubles any embedded quotes, e.g. my"tab becomes
    /// "my""tab". Null becomes an empty quoted identifier.
    /// </summary>
    private static string QuoteIdentifier(string identifier)
    {
        return "\"" + (identifier ?? string.Empty).Replace("\"", "\"\"") + "\"";
    }
}

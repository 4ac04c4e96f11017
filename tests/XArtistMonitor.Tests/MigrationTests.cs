/*
 * Checks MigrationRunner against a database file that TestDatabase has already migrated. A second
 * run must leave the schema and the data untouched. An older schema must get its missing columns
 * and objects back. Duplicate download-queue rows must be resolved before the unique identity
 * index is rebuilt.
 */
using Microsoft.Data.Sqlite;
using XArtistMonitor.Data;

namespace XArtistMonitor.Tests;

public class MigrationTests
{
    /// <summary>
    /// Serialises the whole schema as one type:name:sql line per object, sorted by name, so that
    /// two snapshots can be compared as strings. COALESCE covers objects such as automatic indexes,
    /// whose sql is NULL.
    /// </summary>
    private static async Task<string> SchemaAsync(TestDatabase database)
    {
        await using var connection = await database.Db.OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT group_concat(type || ':' || name || ':' || COALESCE(sql, ''), char(10)) FROM (SELECT * FROM sqlite_master ORDER BY name);";
        return (string)(await command.ExecuteScalarAsync())!;
    }

    [Fact]
    public async Task MigrateAsync_CreatesTheSchemaOnANewFileAndChangesNothingTheSecondTime()
    {
        var database = await TestDatabase.CreateAsync();
        await database.AddArtistAsync("a1", "Alice");
        var schema = await SchemaAsync(database);

        await new MigrationRunner(database.Db).MigrateAsync();

        Assert.Equal(schema, await SchemaAsync(database));
        // There is still a single migration row, so the second run recorded nothing new.
        Assert.Equal(1L, await database.CountAsync("schema_migrations"));
        Assert.Equal("https://x.com/alice", await database.ScalarAsync("SELECT profile_url FROM artists;"));
        // The colons around each name stop it from matching as part of a longer object name.
        foreach (var name in new[] { "v_library_media", "v_artist_activity_summary", "v_download_queue_summary", "activity_posts", "update_checks", "media_deletion_journal" })
        {
            Assert.Contains(":" + name + ":", schema);
        }
    }

    [Fact]
    public async Task MigrateAsync_AddsMissingColumnsToAnExistingFile()
    {
        var database = await TestDatabase.CreateAsync();
        // The views and the index are dropped first because SQLite refuses to drop a column that a
        // view or index still uses.
        await database.ExecAsync("DROP VIEW v_artist_activity_summary; DROP VIEW v_library_media; DROP INDEX ix_download_queue_source_identity; ALTER TABLE posts DROP COLUMN is_new; ALTER TABLE download_queue DROP COLUMN source_identity;");

        await new MigrationRunner(database.Db).MigrateAsync();

        // These tables hold no rows here, so the counts are 0 either way. What the assertions
        // prove is that the queries run at all, which they would not ("no such column") unless the
        // migration re-added is_new and source_identity.
        Assert.Equal(0L, await database.CountAsync("posts", "is_new = 0"));
        Assert.Equal(0L, await database.CountAsync("download_queue", "source_identity = ''"));
    }

    [Fact]
    public async Task MigrateAsync_MarksDuplicateQueueEntriesAndTheUniqueIndexRefusesNewOnes()
    {
        var database = await TestDatabase.CreateAsync();
        await database.AddArtistAsync("a1", "alice");
        // The media key has spaces and upper case, to check that the identity is built from a
        // trimmed, lowercased key.
        await database.ExecAsync("INSERT INTO media_items(media_id, artist_id, post_id, media_key) VALUES('m1', 'a1', 'p1', ' 3_ABC ');");
        await database.AddQueueAsync("q-queued", "a1", "queued", "2026-01-01T00:00:00Z", "m1");
        // Dropping the unique index lets two more rows for the same media be inserted, which
        // creates the duplicates the migration must resolve.
        await database.ExecAsync("DROP INDEX ix_download_queue_source_identity;");
        await database.AddQueueAsync("q-complete", "a1", "complete", "2026-01-02T00:00:00Z", "m1");
        await database.AddQueueAsync("q-failed", "a1", "failed", "2025-12-31T00:00:00Z", "m1");

        await new MigrationRunner(database.Db).MigrateAsync();

        // The complete row is kept over the queued and failed rows, even though the failed one has
        // the earliest queued_at.
        Assert.Equal("complete", await database.ScalarAsync("SELECT status FROM download_queue WHERE queue_id = 'q-complete';"));
        // The other two rows are marked skipped_duplicate, with the normalised identity prefixed
        // key: and progress 100.
        Assert.Equal(2L, await database.CountAsync("download_queue", "status = 'skipped_duplicate' AND source_identity = 'key:3_abc' AND progress = 100"));
        // The rebuilt unique index rejects a new row with the same identity.
        await Assert.ThrowsAsync<SqliteException>(() => database.ExecAsync(
            "INSERT INTO download_queue(queue_id, media_id, artist_id, post_id, download_url, status, queued_at, source_identity) VALUES('q-new', 'm1', 'a1', 'p1', 'u', 'queued', 'now', 'key:3_abc');"));
    }
}

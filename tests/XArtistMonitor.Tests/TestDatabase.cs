/*
 * Gives tests a throwaway environment: a module initializer points HOME and XDG_CONFIG_HOME at one
 * temporary folder before any test runs, and TestDatabase builds a database file in its own
 * temporary folder, migrates it, then offers raw SQL helpers for seeding and checking rows. Each
 * helper opens and disposes its own connection, so an instance holds no connection between calls.
 */
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using XArtistMonitor.Data;

namespace XArtistMonitor.Tests;

/// <summary>
/// Points the user folders (AppData, the default storage root) at a temporary home for the whole
/// test run, so no real user folder is touched.
/// </summary>
internal static class TestHome
{
    public static string Path { get; } = Directory.CreateTempSubdirectory("xam-home-").FullName;

    /// <summary>
    /// Runs once when the test assembly loads, before any test code; reading Path here creates the
    /// temporary folder. The variables are process-wide, so every test shares this one home.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("HOME", Path);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", System.IO.Path.Combine(Path, ".config"));
    }
}

/// <summary>
/// A real database file in its own temporary folder, migrated by MigrationRunner.
/// </summary>
internal sealed class TestDatabase
{
    /// <summary>
    /// Private, so callers must go through CreateAsync, which migrates the schema before handing
    /// the instance out.
    /// </summary>
    private TestDatabase(string folder)
    {
        Folder = folder;
        Db = new AppDb(System.IO.Path.Combine(folder, "app.db"));
        Repository = new AppRepository(Db);
    }

    public string Folder { get; }
    public AppDb Db { get; }
    public AppRepository Repository { get; }

    public static async Task<TestDatabase> CreateAsync()
    {
        var database = new TestDatabase(Directory.CreateTempSubdirectory("xam-db-").FullName);
        await new MigrationRunner(database.Db).MigrateAsync();
        return database;
    }

    public async Task<int> ExecAsync(string sql, params (string Name, object? Value)[] parameters)
    {
        await using var connection = await Db.OpenConnectionAsync();
        return await connection.ExecuteNonQueryAsync(sql, CancellationToken.None, parameters);
    }

    public async Task<object?> ScalarAsync(string sql, params (string Name, object? Value)[] parameters)
    {
        await using var connection = await Db.OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            // Null is sent as DBNull.Value so the parameter carries SQL NULL.
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        return await command.ExecuteScalarAsync();
    }

    /// <summary>
    /// table and where are pasted into the SQL text, not bound; the default condition counts every
    /// row. SQLite returns COUNT(*) as a 64-bit integer, hence the cast to long.
    /// </summary>
    public async Task<long> CountAsync(string table, string where = "1 = 1")
        => (long)(await ScalarAsync($"SELECT COUNT(*) FROM {table} WHERE {where};"))!;

    public Task AddArtistAsync(string artistId, string screenName, string status = "active", int pinned = 0, string? displayName = null)
        => ExecAsync("""
INSERT INTO artists(artist_id, screen_name, screen_name_lower, display_name, status, is_pinned, first_imported_at, created_at, updated_at)
VALUES(@id, @name, lower(@name), @display, @status, @pinned, @now, @now, @now);
""", ("@id", artistId), ("@name", screenName), ("@display", displayName), ("@status", status), ("@pinned", pinned), ("@now", DateTimeOffset.UtcNow.ToString("O")));

    /// <summary>
    /// download_url and display_name are built from queueId: "q1" gives .../media/q1.jpg and
    /// q1.jpg.
    /// </summary>
    public Task AddQueueAsync(string queueId, string artistId, string status, string queuedAt, string mediaId = "m", string targetLocalPath = "")
        => ExecAsync("""
INSERT INTO download_queue(queue_id, media_id, artist_id, post_id, download_url, target_local_path, display_name, status, queued_at)
VALUES(@queue_id, @media_id, @artist_id, 'p1', 'https://pbs.twimg.com/media/' || @queue_id || '.jpg', @target, @queue_id || '.jpg', @status, @queued_at);
""", ("@queue_id", queueId), ("@media_id", mediaId), ("@artist_id", artistId), ("@target", targetLocalPath), ("@status", status), ("@queued_at", queuedAt));
}

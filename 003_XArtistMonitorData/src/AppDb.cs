using Microsoft.Data.Sqlite;
using XArtistMonitor.Core;

namespace XArtistMonitor.Data;

/// <summary>
/// Data-access primitive. Holds the DB path and hands out open,
/// configured SqliteConnections.
/// </summary>
public sealed class AppDb
{
    public AppDb(string? databasePath = null)
    {
        // Null falls back to the app's standard database location.
        DatabasePath = databasePath ?? AppPaths.DbPath;
    }

    public string DatabasePath { get; }

    /// <summary>
    /// Opens a new SQLite connection. Callers are responsible for disposing
    /// it. A fresh connection is opened per call.
    /// </summary>
    public async Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken = default)
    {
        AppPaths.EnsureCreated();

        // Ensure directory exists for portable or custom DB paths
        string? dbDir = Path.GetDirectoryName(DatabasePath);
        // A bare file name gives an empty directory, meaning the working directory, so nothing is
        // created.
        if (!string.IsNullOrWhiteSpace(dbDir))
        {
            Directory.CreateDirectory(dbDir);
        }

        SqliteConnectionStringBuilder builder = new()
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
        };

        SqliteConnection connection = new(builder.ToString());
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

            await using SqliteCommand pragma = connection.CreateCommand();
            // foreign_keys is a per-connection setting in SQLite and starts off, so it must be set on
            // every connection opened here. WAL mode is stored in the file, and with it NORMAL sync is
            // durable enough while allowing readers alongside a writer.
            pragma.CommandText = """
                PRAGMA foreign_keys = ON;
                PRAGMA journal_mode = WAL;
                PRAGMA synchronous = NORMAL;
                PRAGMA temp_store = MEMORY;
                """;
            await pragma.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

            return connection;
        }
        catch
        {
            // No caller gets a connection that failed here, so it is disposed before the error goes on.
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}

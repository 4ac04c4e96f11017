/*
 * Backs up, integrity-checks and schedules reset or restore of the application's SQLite database,
 * with the destructive step deferred to a static method that runs before startup. Each instance
 * operation first calls CreateBackupAsync, which uses the SQLite online backup or falls back to a
 * raw copy of the database and its -wal and -shm files. Reset and restore then write a JSON
 * pending-operation file. On the next launch, ApplyPendingOperationBeforeStartup reads that file,
 * moves the live files into a "before-" folder, copies in any staged restore and writes a JSON
 * status file that GetLastStartupStatus reads back. The pending file is deleted whatever the
 * outcome, with delete errors ignored.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using XArtistMonitor.Core;

namespace XArtistMonitor.Data;

public sealed class DatabaseMaintenanceService
{
    /// <summary>
    /// Operation names stored in the pending file and compared case-insensitively when applied; the
    /// restore name also prefixes staged file names.
    /// </summary>
    private const string ResetOperation = "reset";
    private const string RestoreOperation = "restore";

    private readonly AppDb _database;
    private readonly string _backupsDirectory;
    /// <summary>
    /// Holds at most one request: each schedule call overwrites this file, so only the last one
    /// scheduled is applied.
    /// </summary>
    private readonly string _pendingOperationPath;
    /// <summary>
    /// Written by the static apply step and read back by GetLastStartupStatus.
    /// </summary>
    private readonly string _statusPath;

    /// <summary>
    /// Null paths fall back to the AppPaths defaults, which the parameterless static apply overload
    /// also reads, so both sides use the same files.
    /// </summary>
    public DatabaseMaintenanceService(
        AppDb database,
        string? backupsDirectory = null,
        string? pendingOperationPath = null,
        string? statusPath = null)
    {
        _database = database;
        _backupsDirectory = backupsDirectory ?? AppPaths.DatabaseBackupsDir;
        _pendingOperationPath = pendingOperationPath ?? AppPaths.DatabaseMaintenancePendingPath;
        _statusPath = statusPath ?? AppPaths.DatabaseMaintenanceStatusPath;
    }

    public string DatabasePath => _database.DatabasePath;

    public string BackupsDirectory => _backupsDirectory;

    /// <summary>
    /// Returns the last status message, or null when the file is absent, unreadable or not valid
    /// JSON. The file is never deleted here, so repeated calls return the same message.
    /// </summary>
    public string? GetLastStartupStatus()
    {
        try
        {
            if (!File.Exists(_statusPath))
            {
                return null;
            }

            var json = File.ReadAllText(_statusPath);
            return JsonSerializer.Deserialize<DatabaseMaintenanceStartupStatus>(json)?.Message;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Success is true for both the online backup and the raw-copy fallback; the code tells them
    /// apart. Exception types outside the filters propagate to the caller.
    /// </summary>
    public async Task<DatabaseMaintenanceResult> CreateBackupAsync(CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_backupsDirectory);
        // The name has a millisecond timestamp plus a GUID, as in "prefix-yyyyMMdd-HHmmss-fff-<32
        // hex digits>.db", so repeated backups get distinct paths.
        var backupPath = CreateUniqueDatabasePath(_backupsDirectory, "x-media-saver");

        try
        {
            await using var source = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            // A private cache keeps the destination connection from sharing a cache with other
            // connections to the same file.
            await using var destination = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = backupPath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Cache = SqliteCacheMode.Private
            }.ToString());

            await destination.OpenAsync(cancellationToken).ConfigureAwait(false);
            // The online backup copies pages through SQLite itself, so committed data still held
            // in the WAL is included.
            source.BackupDatabase(destination);
            return new DatabaseMaintenanceResult(true, "backup_created", backupPath);
        }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            var rawBackupPath = CreateUniqueDatabasePath(_backupsDirectory, "x-media-saver-raw");
            try
            {
                // The original error is kept as the detail; if the copy also fails, only the copy
                // error is reported.
                CopyDatabaseFiles(_database.DatabasePath, rawBackupPath, overwrite: false);
                return new DatabaseMaintenanceResult(true, "backup_raw_created", rawBackupPath, ex.Message);
            }
            catch (Exception copyEx) when (copyEx is IOException or UnauthorizedAccessException)
            {
                return new DatabaseMaintenanceResult(false, "backup_failed", null, copyEx.Message);
            }
        }
    }

    public async Task<DatabaseMaintenanceResult> CheckIntegrityAsync(CancellationToken cancellationToken = default)
    {
        var backup = await CreateBackupAsync(cancellationToken).ConfigureAwait(false);
        if (!backup.Success)
        {
            return new DatabaseMaintenanceResult(false, "integrity_backup_failed", null, backup.Detail);
        }

        try
        {
            await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            var results = await ReadIntegrityReportAsync(connection, cancellationToken).ConfigureAwait(false);
            // All returns true on an empty list, so a check that yields no rows counts as ok.
            if (results.All(result => string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase)))
            {
                return new DatabaseMaintenanceResult(true, "integrity_ok", backup.BackupPath);
            }

            return new DatabaseMaintenanceResult(false, "integrity_failed", backup.BackupPath, string.Join(" ", results.Take(3)));
        }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return new DatabaseMaintenanceResult(false, "integrity_failed", backup.BackupPath, ex.Message);
        }
    }

    /// <summary>
    /// Only records the request; the live database is untouched until
    /// ApplyPendingOperationBeforeStartup runs.
    /// </summary>
    public async Task<DatabaseMaintenanceResult> ScheduleResetAsync(CancellationToken cancellationToken = default)
    {
        var backup = await CreateBackupAsync(cancellationToken).ConfigureAwait(false);
        if (!backup.Success)
        {
            return new DatabaseMaintenanceResult(false, "reset_backup_failed", null, backup.Detail);
        }

        // BackupPath is non-null here because every successful CreateBackupAsync result carries a
        // path.
        await WritePendingOperationAsync(
                new DatabaseMaintenancePendingOperation(
                    ResetOperation,
                    null,
                    backup.BackupPath!,
                    DateTimeOffset.UtcNow),
                cancellationToken)
            .ConfigureAwait(false);

        return new DatabaseMaintenanceResult(true, "reset_scheduled", backup.BackupPath);
    }

    /// <summary>
    /// The chosen file is copied into a staging folder so the applied copy does not depend on the
    /// selected backup staying where it is. The staged path comes back as the fourth result value,
    /// where failures carry error text.
    /// </summary>
    public async Task<DatabaseMaintenanceResult> ScheduleRestoreAsync(
        string backupPath,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(backupPath) || !File.Exists(backupPath))
        {
            return new DatabaseMaintenanceResult(false, "restore_source_missing");
        }

        var currentBackup = await CreateBackupAsync(cancellationToken).ConfigureAwait(false);
        if (!currentBackup.Success)
        {
            return new DatabaseMaintenanceResult(false, "restore_backup_failed", null, currentBackup.Detail);
        }

        try
        {
            var stagedDirectory = Path.Combine(_backupsDirectory, "restore-staging");
            Directory.CreateDirectory(stagedDirectory);
            var stagedPath = CreateUniqueDatabasePath(stagedDirectory, RestoreOperation);
            CopyDatabaseFiles(backupPath, stagedPath, overwrite: false);

            await WritePendingOperationAsync(
                    new DatabaseMaintenancePendingOperation(
                        RestoreOperation,
                        stagedPath,
                        currentBackup.BackupPath!,
                        DateTimeOffset.UtcNow),
                    cancellationToken)
                .ConfigureAwait(false);

            return new DatabaseMaintenanceResult(
                true,
                "restore_scheduled",
                currentBackup.BackupPath,
                stagedPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new DatabaseMaintenanceResult(false, "restore_staging_failed", currentBackup.BackupPath, ex.Message);
        }
    }

    /// <summary>
    /// Uses the same AppPaths defaults as the constructor.
    /// </summary>
    public static void ApplyPendingOperationBeforeStartup()
    {
        ApplyPendingOperationBeforeStartup(
            AppPaths.DbPath,
            AppPaths.DatabaseBackupsDir,
            AppPaths.DatabaseMaintenancePendingPath,
            AppPaths.DatabaseMaintenanceStatusPath);
    }

    /// <summary>
    /// Static so it can run before any AppDb connection exists. It works purely on files.
    /// </summary>
    public static void ApplyPendingOperationBeforeStartup(
        string databasePath,
        string backupsDirectory,
        string pendingOperationPath,
        string statusPath)
    {
        // Without a pending file nothing happens and the previous status file is left as it is.
        if (!File.Exists(pendingOperationPath))
        {
            return;
        }

        try
        {
            var json = File.ReadAllText(pendingOperationPath);
            var pending = JsonSerializer.Deserialize<DatabaseMaintenancePendingOperation>(json);
            if (pending is null)
            {
                throw new InvalidDataException("The pending database maintenance request is invalid.");
            }

            // A restore is validated before any file is moved, so a missing staged file leaves the
            // live database in place and records operation_failed, since FileNotFoundException is
            // an IOException.
            if (string.Equals(pending.Operation, RestoreOperation, StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(pending.StagedRestorePath) || !File.Exists(pending.StagedRestorePath))
                {
                    throw new FileNotFoundException(
                        "The selected database backup is no longer available.",
                        pending.StagedRestorePath);
                }
            }

            Directory.CreateDirectory(backupsDirectory);
            // Releases pooled connections in this process so the database files can be moved.
            SqliteConnection.ClearAllPools();

            // The folder name has local time to the second. Files moved into an existing folder of
            // the same name replace ones with the same name.
            var preApplyBackupDirectory = Path.Combine(
                backupsDirectory,
                $"before-{pending.Operation}-{DateTimeOffset.Now:yyyyMMdd-HHmmss}");
            Directory.CreateDirectory(preApplyBackupDirectory);
            // For a reset this move is the whole effect: no database file remains at the live
            // path.
            MoveDatabaseFilesToDirectory(databasePath, preApplyBackupDirectory);

            if (string.Equals(pending.Operation, RestoreOperation, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // Overwrite is needed only in case a file reappeared at the live path;
                    // sidecars are copied only if the staged copy has them.
                    CopyDatabaseFiles(pending.StagedRestorePath!, databasePath, overwrite: true);
                }
                catch
                {
                    // A copy that fails part-way is dropped and the live files are put back, so
                    // startup goes on with the database it had.
                    foreach (var suffix in new[] { string.Empty, "-wal", "-shm" })
                    {
                        // File.Delete does not throw for a file that does not exist, so absent
                        // sidecars are fine.
                        File.Delete(databasePath + suffix);
                    }

                    // Moves the main file and any sidecars from the before- folder back into the
                    // live database's directory; the rethrow then reaches the outer filter and
                    // records operation_failed.
                    MoveDatabaseFilesToDirectory(Path.Combine(preApplyBackupDirectory, Path.GetFileName(databasePath)), Path.GetDirectoryName(Path.GetFullPath(databasePath))!);
                    throw;
                }

                // The status names the backup taken when the restore was scheduled, not the
                // before- folder.
                WriteStartupStatus(statusPath, "restore_applied", pending.BackupPath);
            }
            else if (string.Equals(pending.Operation, ResetOperation, StringComparison.OrdinalIgnoreCase))
            {
                WriteStartupStatus(statusPath, "reset_applied", pending.BackupPath);
            }
            else
            {
                throw new InvalidDataException("The pending database maintenance operation is not supported.");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            WriteStartupStatus(statusPath, "operation_failed", null, ex.Message);
        }
        finally
        {
            // Runs even for exception types outside the filter, so a request is not retried on
            // later launches; a failed delete is ignored.
            try
            {
                File.Delete(pendingOperationPath);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Creates the parent folder when the path has one, then overwrites any earlier request.
    /// </summary>
    private async Task WritePendingOperationAsync(
        DatabaseMaintenancePendingOperation operation,
        CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(_pendingOperationPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var json = JsonSerializer.Serialize(operation);
        await File.WriteAllTextAsync(_pendingOperationPath, json, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Collects the first column of every row; a NULL becomes an empty string, which then fails the
    /// "ok" comparison.
    /// </summary>
    private static async Task<IReadOnlyList<string>> ReadIntegrityReportAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA integrity_check;";

        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var results = new List<string>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            results.Add(reader.IsDBNull(0) ? string.Empty : reader.GetString(0));
        }

        return results;
    }

    /// <summary>
    /// A missing source throws FileNotFoundException, an IOException that callers' filters catch.
    /// With overwrite false, an existing destination file throws IOException.
    /// </summary>
    private static void CopyDatabaseFiles(string sourceDatabasePath, string destinationDatabasePath, bool overwrite)
    {
        if (!File.Exists(sourceDatabasePath))
        {
            throw new FileNotFoundException("The database file was not found.", sourceDatabasePath);
        }

        var destinationDirectory = Path.GetDirectoryName(destinationDatabasePath);
        if (!string.IsNullOrWhiteSpace(destinationDirectory))
        {
            Directory.CreateDirectory(destinationDirectory);
        }

        File.Copy(sourceDatabasePath, destinationDatabasePath, overwrite);
        CopySidecarIfExists(sourceDatabasePath + "-wal", destinationDatabasePath + "-wal", overwrite);
        CopySidecarIfExists(sourceDatabasePath + "-shm", destinationDatabasePath + "-shm", overwrite);
    }

    /// <summary>
    /// Local time plus a GUID in "N" format, which has no dashes.
    /// </summary>
    private static string CreateUniqueDatabasePath(string directory, string prefix)
    {
        var timestamp = DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss-fff");
        var nonce = Guid.NewGuid().ToString("N");
        return Path.Combine(directory, $"{prefix}-{timestamp}-{nonce}.db");
    }

    private static void CopySidecarIfExists(string sourcePath, string destinationPath, bool overwrite)
    {
        if (File.Exists(sourcePath))
        {
            File.Copy(sourcePath, destinationPath, overwrite);
        }
    }

    /// <summary>
    /// Each of the three files keeps its name and is moved only if present; overwrite true replaces
    /// a same-named file at the destination.
    /// </summary>
    private static void MoveDatabaseFilesToDirectory(string databasePath, string destinationDirectory)
    {
        MoveFileIfExists(databasePath, Path.Combine(destinationDirectory, Path.GetFileName(databasePath)));
        MoveFileIfExists(databasePath + "-wal", Path.Combine(destinationDirectory, Path.GetFileName(databasePath) + "-wal"));
        MoveFileIfExists(databasePath + "-shm", Path.Combine(destinationDirectory, Path.GetFileName(databasePath) + "-shm"));
    }

    private static void MoveFileIfExists(string sourcePath, string destinationPath)
    {
        if (File.Exists(sourcePath))
        {
            File.Move(sourcePath, destinationPath, overwrite: true);
        }
    }

    /// <summary>
    /// Never throws, so a status write failure cannot stop startup. Any operation code other than
    /// the two applied ones gets the generic failure message.
    /// </summary>
    private static void WriteStartupStatus(string statusPath, string operation, string? backupPath, string? detail = null)
    {
        try
        {
            var directory = Path.GetDirectoryName(statusPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var message = operation switch
            {
                "reset_applied" => "Database reset was applied after restart.",
                "restore_applied" => "Database backup was restored after restart.",
                _ => "Database maintenance could not be completed."
            };

            var status = new DatabaseMaintenanceStartupStatus(operation, message, backupPath, detail, DateTimeOffset.UtcNow);
            File.WriteAllText(statusPath, JsonSerializer.Serialize(status));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Persisted as JSON in the pending file; StagedRestorePath is null for a reset.
    /// </summary>
    public sealed record DatabaseMaintenancePendingOperation(
        string Operation,
        string? StagedRestorePath,
        string BackupPath,
        DateTimeOffset RequestedAt);

    /// <summary>
    /// Persisted in the status file; Message is the text GetLastStartupStatus returns.
    /// </summary>
    public sealed record DatabaseMaintenanceStartupStatus(
        string Operation,
        string Message,
        string? BackupPath,
        string? Detail,
        DateTimeOffset AppliedAt);
}

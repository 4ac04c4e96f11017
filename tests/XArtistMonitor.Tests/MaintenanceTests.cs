/*
 * Tests DatabaseMaintenanceService against a fresh database seeded with one artist, with the
 * backup folder and both config files placed inside the test's own folder. Backups and integrity
 * checks act at once. Scheduling a reset or restore only records a pending operation, which the
 * static ApplyPendingOperationBeforeStartup carries out later. That startup step writes a status
 * message, which GetLastStartupStatus reads back, and removes the pending file.
 */
using XArtistMonitor.Data;

namespace XArtistMonitor.Tests;

public class MaintenanceTests
{
    /// <summary>
    /// Keeping the paths together means the startup step reads the same pending and status files
    /// that the service wrote.
    /// </summary>
    private sealed record Setup(TestDatabase Database, DatabaseMaintenanceService Service, string Backups, string Pending, string Status)
    {
        public void ApplyAtStartup() => DatabaseMaintenanceService.ApplyPendingOperationBeforeStartup(Database.Db.DatabasePath, Backups, Pending, Status);
    }

    private static async Task<Setup> CreateAsync()
    {
        var database = await TestDatabase.CreateAsync();
        var backups = Path.Combine(database.Folder, "backups");
        var pending = Path.Combine(database.Folder, "config", "pending.json");
        var status = Path.Combine(database.Folder, "config", "status.json");
        // One seeded artist lets each test tell whether data was copied, wiped or brought back by
        // counting rows.
        await database.AddArtistAsync("a1", "alice");
        return new Setup(database, new DatabaseMaintenanceService(database.Db, backups, pending, status), backups, pending, status);
    }

    [Fact]
    public async Task BackupAndIntegrityCheck_CopyTheLiveData()
    {
        var setup = await CreateAsync();

        var backup = await setup.Service.CreateBackupAsync();
        var integrity = await setup.Service.CheckIntegrityAsync();

        Assert.Equal((true, "backup_created"), (backup.Success, backup.Operation));
        Assert.Equal(1L, await CountArtistsAsync(backup.BackupPath!));
        Assert.Equal((true, "integrity_ok"), (integrity.Success, integrity.Operation));
        // The integrity check writes its own backup file under a different path, so two .db files
        // end up in the folder.
        Assert.NotEqual(backup.BackupPath, integrity.BackupPath);
        Assert.Equal(2, Directory.GetFiles(setup.Backups, "*.db").Length);
    }

    [Fact]
    public async Task ScheduledReset_IsAppliedAtStartupAndReported()
    {
        var setup = await CreateAsync();

        var scheduled = await setup.Service.ScheduleResetAsync();
        // Scheduling alone changes neither the data nor the reported startup status.
        Assert.Equal(1L, await setup.Database.CountAsync("artists"));
        Assert.Null(setup.Service.GetLastStartupStatus());
        setup.ApplyAtStartup();
        // The migrations are run after the startup step, as at app start, before the artists table
        // is counted.
        await new MigrationRunner(setup.Database.Db).MigrateAsync();

        Assert.Equal((true, "reset_scheduled"), (scheduled.Success, scheduled.Operation));
        Assert.Equal(0L, await setup.Database.CountAsync("artists"));
        Assert.Equal("Database reset was applied after restart.", setup.Service.GetLastStartupStatus());
        Assert.False(File.Exists(setup.Pending));
        // The reset keeps the old data in one before-reset directory under the backups folder.
        Assert.Single(Directory.GetDirectories(setup.Backups, "before-reset-*"));
    }

    [Fact]
    public async Task ScheduledRestore_BringsBackTheBackupAndRefusesAMissingFile()
    {
        var setup = await CreateAsync();
        var backup = await setup.Service.CreateBackupAsync();
        await setup.Database.AddArtistAsync("a2", "bob");

        // A missing source is refused at scheduling time and no pending operation is written.
        var missing = await setup.Service.ScheduleRestoreAsync(Path.Combine(setup.Database.Folder, "none.db"));
        var scheduled = await setup.Service.ScheduleRestoreAsync(backup.BackupPath!);
        // Deleting the original backup does not stop the restore, and bob disappears. Scheduling
        // has therefore staged its own copy of the file.
        File.Delete(backup.BackupPath!);
        setup.ApplyAtStartup();

        Assert.Equal((false, "restore_source_missing"), (missing.Success, missing.Operation));
        Assert.Equal((true, "restore_scheduled"), (scheduled.Success, scheduled.Operation));
        Assert.Equal(1L, await setup.Database.CountAsync("artists"));
        Assert.Equal("Database backup was restored after restart.", setup.Service.GetLastStartupStatus());
    }

    [Fact]
    public async Task PendingRestoreWhoseStagedCopyIsGone_FailsWithoutTouchingTheDatabase()
    {
        var setup = await CreateAsync();
        var backup = await setup.Service.CreateBackupAsync();
        var scheduled = await setup.Service.ScheduleRestoreAsync(backup.BackupPath!);
        // Detail holds the staged copy's path. Removing that copy makes the startup step fail with
        // a generic message, leave the database as it was, and still delete the pending file.
        File.Delete(scheduled.Detail!);

        setup.ApplyAtStartup();

        Assert.Equal("Database maintenance could not be completed.", setup.Service.GetLastStartupStatus());
        Assert.Equal(1L, await setup.Database.CountAsync("artists"));
        Assert.False(File.Exists(setup.Pending));
    }

    private static async Task<long> CountArtistsAsync(string databasePath)
    {
        // Opening the backup file directly shows that it is a complete database and not just a
        // file copy of the path.
        await using var connection = await new AppDb(databasePath).OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM artists;";
        return (long)(await command.ExecuteScalarAsync())!;
    }
}

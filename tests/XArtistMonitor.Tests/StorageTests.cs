/*
 * Tests storage-root management and recovery against real folders on disk. StorageRootService
 * creates, changes and moves the default save folder and validates candidate paths.
 * PathSignatureService writes the signature file that marks a root. StorageRecoveryService finds
 * where a moved root went. The recovery tests share CreateMovedRootAsync, which registers files
 * under an active root, moves the folder, alters and deletes files, and optionally imports a
 * downloader report naming the new place; the tests then check what RecoverAsync applies, scores
 * and records.
 */
using System.Security.Cryptography;
using System.Text.Json;
using XArtistMonitor.Core;
using XArtistMonitor.Core.Models;
using XArtistMonitor.Storage;

namespace XArtistMonitor.Tests;

/// <summary>
/// One class, so its tests run one at a time: they share the temporary home's default root.
/// </summary>
public class StorageTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so this removes any default root left behind
    /// before each test runs.
    /// </summary>
    public StorageTests()
    {
        if (Directory.Exists(AppPaths.DefaultStorageRootPath))
        {
            Directory.Delete(AppPaths.DefaultStorageRootPath, recursive: true);
        }
    }

    /// <summary>
    /// Parses the signature JSON that PathSignatureService writes at the top of a root folder.
    /// </summary>
    private static JsonElement ReadSignature(string folder)
        => JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, PathSignatureService.RootSignatureFileName))).RootElement;

    [Fact]
    public async Task StorageRoots_DefaultRootChangeAndPathUpdate()
    {
        var database = await TestDatabase.CreateAsync();
        var service = new StorageRootService(database.Repository, new PathSignatureService());

        // Calling it twice must return the same root, not create another.
        var created = await service.EnsureDefaultRootAsync();
        var again = await service.EnsureDefaultRootAsync();

        // The default root lives under the test home folder, not the real user profile.
        Assert.StartsWith(TestHome.Path, created.AbsolutePath);
        Assert.Equal("default-x-media-saver", ReadSignature(AppPaths.DefaultStorageRootPath).GetProperty("RootId").GetString());
        Assert.Equal((created.RootId, created.AbsolutePath, true), (again.RootId, again.AbsolutePath, again.IsActive));

        var target = Path.Combine(database.Folder, "Media", "Saved");
        // The trailing separator must be dropped: the stored path equals target, and the folder
        // name is its last segment.
        var change = await service.ChangeDefaultRootAsync(target + Path.DirectorySeparatorChar);
        var roots = await service.GetRootsAsync();

        Assert.Equal((target, "Saved"), (change.Root.AbsolutePath, change.Root.FolderName));
        Assert.Equal(change.Root.RootId, (await service.GetActiveRootAsync())!.RootId);
        // The roots list puts the active one first; the earlier default root stays registered but
        // inactive.
        Assert.Equal(new[] { (target, true), (created.AbsolutePath, false) }, roots.Select(r => (r.AbsolutePath, r.IsActive)));
        Assert.Equal("windows-app-default-location", ReadSignature(target).GetProperty("CreatedBy").GetString());

        var moved = Path.Combine(database.Folder, "Moved");
        // Moves the record to a new path while keeping its id. The old path is kept as
        // PreviousAbsolutePath, and the signature is written in the new folder.
        await service.UpdateRootPathAsync(change.Root.RootId, moved);
        var active = await service.GetActiveRootAsync();

        Assert.Equal((moved, target), (active!.AbsolutePath, active.PreviousAbsolutePath));
        Assert.Equal(change.Root.RootId, ReadSignature(moved).GetProperty("RootId").GetString());
        // A new root inside the current one is refused with ArgumentException, and the active root
        // is left as it was.
        await Assert.ThrowsAsync<ArgumentException>(() => service.ChangeDefaultRootAsync(Path.Combine(moved, "Inside")));
        Assert.Equal(moved, (await service.GetActiveRootAsync())!.AbsolutePath);
    }

    [Fact]
    public void ValidatePath_RefusesEmptyCurrentNestedAndFilePaths()
    {
        var folder = Directory.CreateTempSubdirectory("xam-validate-").FullName;
        var current = Path.Combine(folder, "Current");
        var file = Path.Combine(folder, "file.txt");
        File.WriteAllText(file, "x");

        // Each input maps to one message. Whitespace counts as empty. The current path plus a
        // trailing slash is the same folder. A subfolder, the parent and the drive root are nested
        // one way or the other. An existing file is not a folder.
        Assert.Equal(
            new[]
            {
                "The selected folder path is empty.",
                "The selected folder is already the default save location.",
                "The selected folder cannot be inside or above the current save location.",
                "The selected folder cannot be inside or above the current save location.",
                "The selected folder cannot be inside or above the current save location.",
                "The selected path is a file, not a folder."
            },
            new[] { " ", current + "/", Path.Combine(current, "Sub"), folder, Path.GetPathRoot(folder)!, file }.Select(path => StorageRootService.ValidatePath(path, current).ErrorMessage));
        // A valid path that does not exist yet is created by validation, but no file is written
        // into it.
        var valid = StorageRootService.ValidatePath(Path.Combine(folder, "New"), current);
        Assert.True(valid.IsValid);
        Assert.True(Directory.Exists(valid.NormalizedPath));
        Assert.Empty(Directory.GetFiles(valid.NormalizedPath));
    }

    /// <summary>
    /// What each recovery test needs: the database, the service under test, and the root path
    /// before and after the move.
    /// </summary>
    private sealed record RecoverySetup(TestDatabase Database, StorageRecoveryService Service, string OldRoot, string NewRoot);

    /// <summary>
    /// An active root with three saved files under alice/: one that will survive the move intact,
    /// one whose content will change and one that will be lost.
    /// </summary>
    private static async Task<RecoverySetup> CreateMovedRootAsync(bool importNewLocation, string rootName = "X-Media-Saver")
    {
        var database = await TestDatabase.CreateAsync();
        var signatures = new PathSignatureService();
        var oldRoot = Path.Combine(database.Folder, "old", rootName);
        var newRoot = Path.Combine(database.Folder, "new", rootName);
        var rootService = new StorageRootService(database.Repository, signatures);
        // Makes oldRoot the active, signed root, so the signature file travels with the folder
        // when it is moved.
        await rootService.ChangeDefaultRootAsync(oldRoot);
        Directory.CreateDirectory(Path.Combine(oldRoot, "alice"));
        // Each file is registered with its length and its SHA-256 as hex, for recovery to verify
        // against.
        foreach (var (name, content) in new[] { ("keep.jpg", "keep"), ("changed.jpg", "before"), ("lost.jpg", "lost") })
        {
            var path = Path.Combine(oldRoot, "alice", name);
            await File.WriteAllTextAsync(path, content);
            await database.ExecAsync("""
INSERT INTO media_files(file_id, media_id, local_path, relative_path, file_size_bytes, sha256, created_at, updated_at)
VALUES(@name, @name, @path, 'alice/' || @name, @size, @sha, 'now', 'now');
""", ("@name", name), ("@path", path), ("@size", content.Length), ("@sha", Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(content)))));
        }

        // A queued download whose target lies under the old root, to check whether recovery
        // rewrites queue paths.
        await database.AddQueueAsync("q1", "a1", "queued", "2026-01-01T00:00:00Z", "m1", Path.Combine(oldRoot, "alice", "next.jpg"));
        Directory.CreateDirectory(Path.GetDirectoryName(newRoot)!);
        // Moves the whole folder, signature included, so the old path no longer exists.
        Directory.Move(oldRoot, newRoot);
        // after! has the same six-character length as before, so only the hash can tell that the
        // file changed.
        await File.WriteAllTextAsync(Path.Combine(newRoot, "alice", "changed.jpg"), "after!");
        File.Delete(Path.Combine(newRoot, "alice", "lost.jpg"));

        if (importNewLocation)
        {
            // The report names alice's folder at the new location and lists keep.jpg, which gives
            // recovery further evidence for that path.
            await database.Repository.ImportDownloaderReportAsync(new ExtensionExportDocument
            {
                Folders = new Dictionary<string, ExtensionFolderRecord>
                {
                    ["alice"] = new() { ScreenName = "alice", LastRelativeDir = "X-Media-Saver/alice", LastAbsoluteDir = Path.Combine(newRoot, "alice"), RecentFiles = [new() { Filename = "keep.jpg", RelativeFilename = "X-Media-Saver/alice/keep.jpg" }] }
                }
            }, "report.json", CancellationToken.None);
        }

        return new RecoverySetup(database, new StorageRecoveryService(database.Repository, database.Db, signatures), oldRoot, newRoot);
    }

    [Fact]
    public async Task RecoverAsync_AppliesASignedCandidateRelinkingVerifiedFilesAndMarkingTheRestMissing()
    {
        var setup = await CreateMovedRootAsync(importNewLocation: true);
        var database = setup.Database;
        // This folder's path starts with the same text as the old root but is a different folder,
        // so its file and its queue entry must not be rewritten.
        var sibling = Path.Combine(setup.OldRoot + "-2", "alice", "other.jpg");
        Directory.CreateDirectory(Path.GetDirectoryName(sibling)!);
        await File.WriteAllTextAsync(sibling, "other");
        await database.ExecAsync("INSERT INTO media_files(file_id, media_id, local_path, relative_path, created_at, updated_at) VALUES('other', 'other', @path, 'alice/other.jpg', 'now', 'now');", ("@path", sibling));
        await database.AddQueueAsync("q2", "a1", "queued", "2026-01-01T00:00:00Z", "m2", sibling);

        var outcome = await setup.Service.RecoverAsync();

        Assert.True(outcome.Applied);
        // 615 is the expected score for the signed, reported new location, and it is enough to
        // apply the change without asking.
        Assert.Equal((setup.NewRoot, "success", 615), (outcome.AppliedPath, outcome.RecoveryRun.Status, outcome.RecoveryRun.TopCandidateScore));
        // changed.jpg fails its hash and lost.jpg is gone, so two files are marked missing.
        Assert.Equal((2, 2), (outcome.RecoveryRun.FilesMarkedMissing, outcome.RecoveryRun.FilesRelinked));
        Assert.Equal(Path.Combine(setup.NewRoot, "alice", "keep.jpg"), await database.ScalarAsync("SELECT local_path FROM media_files WHERE file_id = 'keep.jpg' AND visibility = 'visible';"));
        // The missing rows keep their old-root paths.
        Assert.Equal(2L, await database.CountAsync("media_files", $"visibility = 'missing' AND local_path LIKE '{setup.OldRoot}%'"));
        Assert.Equal(1L, await database.CountAsync("file_location_history", "file_id = 'keep.jpg' AND reason = 'storage_root_recovered'"));
        // The queued target under the old root is moved to the same relative place under the new
        // one.
        Assert.Equal(Path.Combine(setup.NewRoot, "alice", "next.jpg"), await database.ScalarAsync("SELECT target_local_path FROM download_queue WHERE queue_id = 'q1';"));
        Assert.Equal((sibling, sibling), ((string)(await database.ScalarAsync("SELECT local_path FROM media_files WHERE file_id = 'other' AND visibility = 'visible';"))!, (string)(await database.ScalarAsync("SELECT target_local_path FROM download_queue WHERE queue_id = 'q2';"))!));
        var active = (await database.Repository.GetActiveStorageRootAsync())!;
        // The active root now points to the new folder and remembers the old one.
        Assert.Equal((setup.NewRoot, setup.OldRoot), (active.AbsolutePath, active.PreviousAbsolutePath));
        Assert.Equal(1L, await database.CountAsync("storage_roots", "state = 'moved' AND is_active = 0"));
        Assert.Equal(1L, await database.CountAsync("file_recovery_runs", "status = 'success' AND auto_applied = 1"));
        // Every scored candidate is saved with the run.
        Assert.Equal(outcome.Candidates.Count, await database.CountAsync("file_recovery_candidates"));
    }

    [Fact]
    public async Task RecoverAsync_LeavesAMidScoringCandidateToTheUserAndALowOneUnrecoverable()
    {
        // The root has a different folder name and no report is imported, so no candidate carries
        // strong evidence.
        var setup = await CreateMovedRootAsync(importNewLocation: false, rootName: "Saved");
        var database = setup.Database;

        var unrecoverable = await setup.Service.RecoverAsync();

        // An unsigned folder with the default folder name and a report file is registered as an
        // extension_import root. It becomes a better candidate, but still an uncertain one.
        var unsigned = Path.Combine(database.Folder, "elsewhere", "X-Media-Saver");
        Directory.CreateDirectory(unsigned);
        await File.WriteAllTextAsync(Path.Combine(unsigned, "Download_Report.html"), "<html/>");
        await database.Repository.UpsertStorageRootAsync(new StorageRootRecord { RootKind = "extension_import", DisplayName = "x", FolderName = "X-Media-Saver", AbsolutePath = unsigned });
        var needsSelection = await setup.Service.RecoverAsync();

        Assert.Equal((false, false, "unrecoverable"), (unrecoverable.Applied, unrecoverable.NeedsUserSelection, unrecoverable.RecoveryRun.Status));
        Assert.Equal(150, unrecoverable.RecoveryRun.TopCandidateScore); // the missing default location, by its name alone
        // The unsigned folder is top at 280, which is enough to offer it to the user but not
        // enough to apply it.
        Assert.Equal((false, true, "needs_user_selection", unsigned, 280), (needsSelection.Applied, needsSelection.NeedsUserSelection, needsSelection.RecoveryRun.Status, needsSelection.RecoveryRun.TopCandidatePath, needsSelection.RecoveryRun.TopCandidateScore));
        // Nothing was applied, so all three files stay visible, the active root keeps the old
        // path, and both runs are recorded.
        Assert.Equal(3L, await database.CountAsync("media_files", "visibility = 'visible'"));
        Assert.Equal(setup.OldRoot, (await database.Repository.GetActiveStorageRootAsync())!.AbsolutePath);
        Assert.Equal(2L, await database.CountAsync("file_recovery_runs"));
    }
}

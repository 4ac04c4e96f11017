/*
 * Relocates the app's storage root when it goes missing or moves. RecoverAsync gathers candidate
 * folders from known roots, the paths those roots had before, the extension's folder records and
 * well-known user folders. It scores each folder by what it finds on disk and records a recovery
 * run with its candidates. A run row marked running is written first, then overwritten under the
 * same id with the outcome. If the best score reaches 500 and an active root exists,
 * ApplyRecoveryAsync checks each media file at its rebased path and repoints the affected rows in
 * one transaction.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using XArtistMonitor.Core;
using XArtistMonitor.Core.Enums;
using XArtistMonitor.Core.Models;
using XArtistMonitor.Data;

namespace XArtistMonitor.Storage;

/// <summary>
/// Holds only the three injected dependencies; each database step either opens its own connection
/// from _db or receives one from its caller.
/// </summary>
public sealed class StorageRecoveryService
{
    private readonly AppRepository _repository;
    private readonly AppDb _db;
    private readonly PathSignatureService _signatureService;

    public StorageRecoveryService(AppRepository repository, AppDb db, PathSignatureService signatureService)
    {
        _repository = repository;
        _db = db;
        _signatureService = signatureService;
    }

    /// <summary>
    /// Returns the final run record, every candidate that scored above zero, whether the move was
    /// applied and to which path, and whether a user must pick a folder. When no candidate scores,
    /// best is null and the run ends "unrecoverable".
    /// </summary>
    public async Task<StorageRecoveryOutcome> RecoverAsync(CancellationToken cancellationToken = default)
    {
        // The active root may be null; candidates are still scored then, but nothing can be
        // applied automatically.
        var activeRoot = await _repository.GetActiveStorageRootAsync(cancellationToken).ConfigureAwait(false);
        var roots = await _repository.GetStorageRootsAsync(cancellationToken).ConfigureAwait(false);
        var candidates = new List<StorageRecoveryCandidateRecord>();
        // The run starts with only StartedAt and status "running". The with-expressions below fill
        // in counters and FinishedAt but keep this RecoveryRunId, so the second save updates the
        // same row.
        var run = new StorageRecoveryRunRecord
        {
            Scope = RecoveryScope.StorageRoot,
            Status = "running",
            Reason = "storage_root_missing_or_moved",
            StartedAt = DateTimeOffset.UtcNow
        };

        // Saving the running row up front, on a connection closed right after, records the run
        // even if scoring or applying throws before the final save.
        await using (var connection = await _db.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
        {
            await SaveRecoveryRunAsync(connection, run, cancellationToken).ConfigureAwait(false);
        }

        // The set ignores case, so "D:\Media" and "d:\media" count once. A path that differs only
        // by a trailing separator is still a separate entry.
        var candidatePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (activeRoot is not null)
        {
            candidatePaths.Add(activeRoot.AbsolutePath);
            if (!string.IsNullOrWhiteSpace(activeRoot.PreviousAbsolutePath))
            {
                candidatePaths.Add(activeRoot.PreviousAbsolutePath!);
            }
        }

        // Environment.GetFolderPath returns an empty string for a folder the system lacks; the
        // blank filter in the scoring loop drops those.
        candidatePaths.Add(AppPaths.DefaultStorageRootPath);
        candidatePaths.Add(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        candidatePaths.Add(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
        candidatePaths.Add(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        candidatePaths.Add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        candidatePaths.Add(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

        // Every known root, active or not, becomes a candidate, along with the location it had
        // before its last move.
        foreach (var root in roots)
        {
            candidatePaths.Add(root.AbsolutePath);
            if (!string.IsNullOrWhiteSpace(root.PreviousAbsolutePath))
            {
                candidatePaths.Add(root.PreviousAbsolutePath!);
            }
        }

        // Loaded once and reused, both as a source of candidate paths and as evidence in every
        // ScoreCandidate call.
        var folderHints = await LoadFolderHintsAsync(cancellationToken).ConfigureAwait(false);
        foreach (var hint in folderHints)
        {
            if (!string.IsNullOrWhiteSpace(hint.LastAbsoluteDir))
            {
                candidatePaths.Add(hint.LastAbsoluteDir!);
            }
        }

        // Paths that score zero (no directory, no marker files, no matching hints) are dropped and
        // never saved.
        foreach (var candidatePath in candidatePaths.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var score = ScoreCandidate(candidatePath, folderHints, activeRoot);
            if (score <= 0)
            {
                continue;
            }

            // The three marker-file checks are probed from disk again here, separately from
            // ScoreCandidate, and stored with the candidate as a JSON object.
            var evidence = JsonSerializer.Serialize(new
            {
                path = candidatePath,
                hasSignature = File.Exists(Path.Combine(candidatePath, PathSignatureService.RootSignatureFileName)),
                hasReport = File.Exists(Path.Combine(candidatePath, "Download_Report.html")),
                hasOpener = File.Exists(Path.Combine(candidatePath, "_folder_opener.txt"))
            });

            var candidate = new StorageRecoveryCandidateRecord
            {
                RecoveryRunId = run.RecoveryRunId,
                CandidateType = RecoveryCandidateType.Directory,
                CandidatePath = candidatePath,
                Score = score,
                EvidenceJson = evidence
            };
            candidates.Add(candidate);
        }

        // OrderByDescending is stable, so on a tied score the candidate added to the list first
        // wins.
        var best = candidates.OrderByDescending(x => x.Score).FirstOrDefault();
        var applied = false;
        string? appliedPath = null;
        var needsUserSelection = false;

        // Auto-apply needs a score of at least 500 and an active root to move. For example, a
        // folder that exists (50), is named X-Media-Saver (150) and holds the root signature file
        // (300) reaches exactly 500.
        if (best is not null &&
            best.Score >= 500 &&
            activeRoot is not null)
        {
            var appliedStats = await ApplyRecoveryAsync(activeRoot, best.CandidatePath, run.RecoveryRunId, cancellationToken).ConfigureAwait(false);
            applied = true;
            appliedPath = best.CandidatePath;
            // FilesRelinked adds the rows changed in media_files, download_queue and
            // extension_folder_records. FilesScanned adds the media and queue counts to the number
            // of files marked missing.
            run = run with
            {
                Status = "success",
                FinishedAt = DateTimeOffset.UtcNow,
                CandidatesFound = candidates.Count,
                TopCandidatePath = best.CandidatePath,
                TopCandidateScore = best.Score,
                AutoApplied = true,
                RootsScanned = roots.Count,
                FoldersScanned = folderHints.Count,
                FilesRelinked = appliedStats.filesRelinked + appliedStats.queueRelinked + appliedStats.folderRelinked,
                FilesMarkedMissing = appliedStats.filesMissing,
                FilesScanned = appliedStats.filesRelinked + appliedStats.queueRelinked + appliedStats.filesMissing
            };
        }
        else
        {
            // A best score of 250 to 499, or 500 and above with no active root, is reported for
            // the user to confirm. Below 250, or with no candidates, the run is recorded as
            // unrecoverable.
            needsUserSelection = best is not null && best.Score >= 250;
            run = run with
            {
                Status = needsUserSelection ? "needs_user_selection" : "unrecoverable",
                FinishedAt = DateTimeOffset.UtcNow,
                CandidatesFound = candidates.Count,
                TopCandidatePath = best?.CandidatePath,
                TopCandidateScore = best?.Score ?? 0,
                AutoApplied = false,
                RootsScanned = roots.Count,
                FoldersScanned = folderHints.Count
            };
        }

        // The upsert replaces the outcome fields of the running row and keeps its started_at.
        // Candidates are written only now, after the final run row, each in its own statement with
        // no transaction.
        await using (var connection = await _db.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
        {
            await SaveRecoveryRunAsync(connection, run, cancellationToken).ConfigureAwait(false);
            foreach (var candidate in candidates)
            {
                await SaveRecoveryCandidateAsync(connection, candidate, cancellationToken).ConfigureAwait(false);
            }
        }

        return new StorageRecoveryOutcome
        {
            RecoveryRun = run,
            Candidates = candidates,
            Applied = applied,
            AppliedPath = appliedPath,
            NeedsUserSelection = needsUserSelection
        };
    }

    /// <summary>
    /// Builds an additive score with no cap. An existing directory adds 50, the folder name
    /// X-Media-Saver 150, the root signature file 300, the report file 80, the opener file 50, and
    /// a match with the active root's stored path 120. Each hint then adds 80, 20, and 15 per
    /// recent file found. For example, four hints that each have a screen-name folder here plus two
    /// recent files add 4 × (20 + 30) = 200.
    /// </summary>
    private static int ScoreCandidate(string path, IReadOnlyList<ExtensionFolderRecord> folderHints, StorageRootRecord? activeRoot)
    {
        var score = 0;
        if (Directory.Exists(path))
        {
            score += 50;
        }

        // Trimming first makes "D:\X-Media-Saver\" yield the name "X-Media-Saver" rather than an
        // empty string.
        if (string.Equals(Path.GetFileName(Path.TrimEndingDirectorySeparator(path)), "X-Media-Saver", StringComparison.OrdinalIgnoreCase))
        {
            score += 150;
        }

        if (File.Exists(Path.Combine(path, PathSignatureService.RootSignatureFileName)))
        {
            score += 300;
        }

        if (File.Exists(Path.Combine(path, "Download_Report.html")))
        {
            score += 80;
        }

        if (File.Exists(Path.Combine(path, "_folder_opener.txt")))
        {
            score += 50;
        }

        // Compares the active root's stored path as text only; this bonus does not depend on the
        // folder existing.
        if (activeRoot is not null && string.Equals(activeRoot.AbsolutePath, path, StringComparison.OrdinalIgnoreCase))
        {
            score += 120;
        }

        foreach (var hint in folderHints)
        {
            // Checks the parent of the hint's last folder. A hint at "D:\X-Media-Saver\artist\"
            // trims to "D:\X-Media-Saver\artist", and its parent "D:\X-Media-Saver" earns 80 for
            // that candidate.
            if (!string.IsNullOrWhiteSpace(hint.LastAbsoluteDir) &&
                string.Equals(Path.GetDirectoryName(hint.LastAbsoluteDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), path, StringComparison.OrdinalIgnoreCase))
            {
                score += 80;
            }

            // LastRelativeDir only gates this check. The folder actually probed is the hint's
            // screen name, normalized by FileLocationService.NormalizeSegment, directly under the
            // candidate.
            if (!string.IsNullOrWhiteSpace(hint.LastRelativeDir) && Directory.Exists(Path.Combine(path, FileLocationService.NormalizeSegment(hint.ScreenName))))
            {
                score += 20;
            }

            // Each recent file found under that screen-name folder adds 15, so hints with many
            // surviving files weigh more.
            foreach (var file in hint.RecentFiles)
            {
                if (!string.IsNullOrWhiteSpace(file.Filename) &&
                    File.Exists(Path.Combine(path, FileLocationService.NormalizeSegment(hint.ScreenName), file.Filename)))
                {
                    score += 15;
                }
            }
        }

        return score;
    }

    /// <summary>
    /// Returns how many rows were updated in media_files, download_queue and
    /// extension_folder_records, plus how many files were marked missing. File checks, including
    /// any SHA-256 hashing, run before the transaction opens, so the transaction spans only
    /// database writes. If any write throws, the transaction is disposed uncommitted and none of
    /// the changes stay.
    /// </summary>
    private async Task<(int filesRelinked, int queueRelinked, int folderRelinked, int filesMissing)> ApplyRecoveryAsync(
        StorageRootRecord root,
        string newPath,
        string recoveryRunId,
        CancellationToken cancellationToken)
    {
        var previousPath = root.AbsolutePath;
        // Picks the media rows whose local_path lies under the old root and rebases each to
        // newPath. IsVerified then splits them into files to relink and files to mark missing.
        var recoveryCandidates = await LoadMediaFileRecoveryCandidatesAsync(previousPath, newPath, cancellationToken).ConfigureAwait(false);
        var verifiedFiles = recoveryCandidates.Where(x => x.IsVerified).ToList();
        var missingFiles = recoveryCandidates.Where(x => !x.IsVerified).ToList();

        await using var connection = await _db.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var tx = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        // If another storage_roots row already records the target folder (matched ignoring case),
        // that row becomes the active root and receives the relinked files. Otherwise the current
        // root row is moved in place.
        var existingRootIdAtTarget = await FindStorageRootIdByPathAsync(connection, tx, newPath, cancellationToken).ConfigureAwait(false);
        var effectiveRootId = existingRootIdAtTarget ?? root.RootId;
        // One round-trip "O" timestamp is shared by every updated_at and recovered_at value this
        // transaction writes.
        var updatedAt = DateTimeOffset.UtcNow.ToString("O");

        var filesRelinked = 0;
        var queueRelinked = 0;
        var folderRelinked = 0;

        // Deactivates every row except the target. The source root is marked 'moved' only when it
        // is not itself the target, because the WHERE clause skips the target row.
        await using (var deactivateCommand = connection.CreateCommand())
        {
            deactivateCommand.Transaction = tx;
            deactivateCommand.CommandText = """
UPDATE storage_roots
SET is_active = 0,
    state = CASE WHEN root_id = @source_root_id THEN 'moved' ELSE state END,
    updated_at = @updated_at
WHERE root_id <> @target_root_id;
""";
            deactivateCommand.Parameters.AddWithValue("@source_root_id", root.RootId);
            deactivateCommand.Parameters.AddWithValue("@target_root_id", effectiveRootId);
            deactivateCommand.Parameters.AddWithValue("@updated_at", updatedAt);
            await deactivateCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await using (var activateCommand = connection.CreateCommand())
        {
            activateCommand.Transaction = tx;
            // Same row: absolute_path becomes newPath and the old path moves into
            // previous_absolute_path. For example, moving "D:\Old" to "E:\New" leaves previous
            // "D:\Old". If the path is unchanged, the existing previous path is kept.
            if (string.Equals(effectiveRootId, root.RootId, StringComparison.Ordinal))
            {
                activateCommand.CommandText = """
UPDATE storage_roots
SET previous_absolute_path = CASE
      WHEN absolute_path = @new_path THEN previous_absolute_path
      ELSE absolute_path
    END,
    absolute_path = @new_path,
    state = 'ok',
    is_active = 1,
    updated_at = @updated_at,
    recovered_at = @recovered_at
WHERE root_id = @root_id;
""";
                activateCommand.Parameters.AddWithValue("@new_path", newPath);
                activateCommand.Parameters.AddWithValue("@root_id", root.RootId);
            }
            else
            {
                // A different row already sits at newPath, so its absolute_path stays. The old
                // root's path is written to previous_absolute_path only when that column is null
                // or empty, so an existing value is not overwritten.
                activateCommand.CommandText = """
UPDATE storage_roots
SET previous_absolute_path = CASE
      WHEN previous_absolute_path IS NULL OR previous_absolute_path = '' THEN @previous_path
      ELSE previous_absolute_path
    END,
    state = 'ok',
    is_active = 1,
    updated_at = @updated_at,
    recovered_at = @recovered_at
WHERE root_id = @root_id;
""";
                activateCommand.Parameters.AddWithValue("@previous_path", previousPath);
                activateCommand.Parameters.AddWithValue("@root_id", effectiveRootId);
            }

            activateCommand.Parameters.AddWithValue("@updated_at", updatedAt);
            activateCommand.Parameters.AddWithValue("@recovered_at", updatedAt);
            await activateCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // Only update file paths for files whose recovered local path is verified on disk.
        // Unverified files keep their old local path and are marked missing.
        foreach (var file in verifiedFiles)
        {
            // The history row records the old and new local paths under the effective root.
            // Relative path is stored unchanged on both sides because only the root moves.
            await SaveRecoveryHistoryAsync(connection, tx, effectiveRootId, file, recoveryRunId, cancellationToken).ConfigureAwait(false);

            await using var updateFileCommand = connection.CreateCommand();
            updateFileCommand.Transaction = tx;
            updateFileCommand.CommandText = """
UPDATE media_files
SET local_path = @new_local_path,
    storage_root_id = @storage_root_id,
    updated_at = @updated_at
WHERE file_id = @file_id;
""";
            updateFileCommand.Parameters.AddWithValue("@file_id", file.FileId);
            updateFileCommand.Parameters.AddWithValue("@new_local_path", file.NewLocalPath);
            updateFileCommand.Parameters.AddWithValue("@storage_root_id", effectiveRootId);
            updateFileCommand.Parameters.AddWithValue("@updated_at", updatedAt);
            // ExecuteNonQueryAsync returns rows affected, so a file row deleted after it was read
            // adds 0.
            filesRelinked += await updateFileCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        foreach (var file in missingFiles)
        {
            // Files rejected for a size or hash mismatch are marked missing here too, not only
            // files absent from disk.
            await using var missingFileCommand = connection.CreateCommand();
            missingFileCommand.Transaction = tx;
            missingFileCommand.CommandText = """
UPDATE media_files
SET visibility = 'missing',
    updated_at = @updated_at
WHERE file_id = @file_id;
""";
            missingFileCommand.Parameters.AddWithValue("@file_id", file.FileId);
            missingFileCommand.Parameters.AddWithValue("@updated_at", updatedAt);
            await missingFileCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // Queue rows are matched by the old-root prefix, and REPLACE rewrites the old root text
        // within each path. For example, "D:\Old\artist\a.jpg" becomes "E:\New\artist\a.jpg".
        await using (var queueCommand = connection.CreateCommand())
        {
            queueCommand.Transaction = tx;
            queueCommand.CommandText = """
UPDATE download_queue
SET target_local_path = REPLACE(target_local_path, @previous_path, @new_path)
WHERE target_local_path LIKE @previous_prefix || '%' ESCAPE '\';
""";
            queueCommand.Parameters.AddWithValue("@previous_path", previousPath);
            queueCommand.Parameters.AddWithValue("@new_path", newPath);
            queueCommand.Parameters.AddWithValue("@previous_prefix", ToLikePrefix(previousPath));
            queueRelinked += await queueCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // Applies the same rewrite to the extension's last-known folders, so later ScoreCandidate
        // runs see those hints under the new root.
        await using (var folderCommand = connection.CreateCommand())
        {
            folderCommand.Transaction = tx;
            folderCommand.CommandText = """
UPDATE extension_folder_records
SET last_absolute_dir = REPLACE(last_absolute_dir, @previous_path, @new_path)
WHERE last_absolute_dir LIKE @previous_prefix || '%' ESCAPE '\';
""";
            folderCommand.Parameters.AddWithValue("@previous_path", previousPath);
            folderCommand.Parameters.AddWithValue("@new_path", newPath);
            folderCommand.Parameters.AddWithValue("@previous_prefix", ToLikePrefix(previousPath));
            folderRelinked += await folderCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // Commits the root, file, history, queue and folder changes together.
        await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
        return (filesRelinked, queueRelinked, folderRelinked, missingFiles.Count);
    }

    /// <summary>
    /// Returns the first matching root_id, or null when ExecuteScalarAsync finds no row. SQLite's
    /// NOCASE collation folds case for ASCII letters only.
    /// </summary>
    private static async Task<string?> FindStorageRootIdByPathAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string path,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT root_id
FROM storage_roots
WHERE absolute_path = @absolute_path COLLATE NOCASE
LIMIT 1;
""";
        command.Parameters.AddWithValue("@absolute_path", path);
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return value?.ToString();
    }

    /// <summary>
    /// Reads on its own connection, outside the later write transaction. Each file is verified
    /// while the reader is still open, so hashing large files keeps this read open longer.
    /// </summary>
    private async Task<IReadOnlyList<MediaRecoveryCandidate>> LoadMediaFileRecoveryCandidatesAsync(
        string previousPath,
        string newPath,
        CancellationToken cancellationToken)
    {
        var items = new List<MediaRecoveryCandidate>();
        await using var connection = await _db.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT file_id, relative_path, local_path, file_size_bytes, sha256
FROM media_files
WHERE local_path LIKE @previous_prefix || '%' ESCAPE '\';
""";
        command.Parameters.AddWithValue("@previous_prefix", ToLikePrefix(previousPath));

        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // file_id, relative_path and local_path are read with GetString, so a NULL in any of
            // them throws. Size and hash may be NULL, and a NULL one skips its check.
            var fileId = reader.GetString(0);
            var relativePath = reader.GetString(1);
            var oldLocalPath = reader.GetString(2);
            var expectedSize = reader.GetNullableInt64(3);
            var expectedSha256 = reader.GetNullableString(4);
            var newLocalPath = BuildRecoveredPath(oldLocalPath, previousPath, newPath);
            var verification = await VerifyRecoveredFileAsync(newLocalPath, expectedSize, expectedSha256, cancellationToken).ConfigureAwait(false);

            items.Add(new MediaRecoveryCandidate
            {
                FileId = fileId,
                RelativePath = relativePath,
                OldLocalPath = oldLocalPath,
                NewLocalPath = newLocalPath,
                ExpectedSizeBytes = expectedSize,
                ExpectedSha256 = expectedSha256,
                IsVerified = verification.isVerified,
                VerificationMessage = verification.message
            });
        }

        return items;
    }

    /// <summary>
    /// The message is "missing", "size_mismatch" or "sha256_mismatch", or "verification_failed"
    /// when reading the file throws. A null message means the file passed.
    /// </summary>
    private static async Task<(bool isVerified, string? message)> VerifyRecoveredFileAsync(
        string newLocalPath,
        long? expectedSizeBytes,
        string? expectedSha256,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(newLocalPath))
        {
            return (false, "missing");
        }

        try
        {
            var fileInfo = new FileInfo(newLocalPath);
            // Size is checked first, so a wrong-length file is rejected without hashing. A null
            // expected size skips this check, and with no stored hash either, existence alone
            // verifies the file.
            if (expectedSizeBytes.HasValue && expectedSizeBytes.Value != fileInfo.Length)
            {
                return (false, "size_mismatch");
            }

            if (!string.IsNullOrWhiteSpace(expectedSha256))
            {
                var actualSha256 = await FileLocationService.ComputeSha256Async(newLocalPath, cancellationToken).ConfigureAwait(false);
                // The hex comparison ignores case, so upper- and lower-case digests match.
                if (!string.Equals(actualSha256, expectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    return (false, "sha256_mismatch");
                }
            }

            return (true, null);
        }
        catch
        {
            return (false, "verification_failed");
        }
    }

    /// <summary>
    /// The old root as a LIKE prefix: it ends in a separator, so a sibling folder whose name only
    /// starts with the root's name is not matched, and its '%' and '_' are escaped as plain text.
    /// </summary>
    private static string ToLikePrefix(string previousPath)
        => $"{previousPath.TrimEnd(Path.DirectorySeparatorChar)}{Path.DirectorySeparatorChar}"
            .Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_");

    /// <summary>
    /// Prefix case: previous "D:\Old", new "E:\New" and old "D:\Old\artist\a.jpg" give
    /// "E:\New\artist\a.jpg". Otherwise every case-insensitive occurrence of the old root is
    /// replaced, and a path without one comes back unchanged.
    /// </summary>
    private static string BuildRecoveredPath(string oldLocalPath, string previousPath, string newPath)
    {
        if (oldLocalPath.StartsWith(previousPath, StringComparison.OrdinalIgnoreCase))
        {
            return newPath + oldLocalPath[previousPath.Length..];
        }

        return oldLocalPath.Replace(previousPath, newPath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Inserts one history row per relinked file inside the caller's transaction. Its id is a fresh
    /// GUID in "N" form (32 hex digits, no hyphens), and it takes its own changed_at time.
    /// </summary>
    private static async Task SaveRecoveryHistoryAsync(
        SqliteConnection connection,
        SqliteTransaction tx,
        string rootId,
        MediaRecoveryCandidate file,
        string recoveryRunId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = """
INSERT INTO file_location_history(
  history_id, file_id, root_id, old_local_path, new_local_path, old_relative_path,
  new_relative_path, reason, recovery_run_id, changed_at
)
VALUES(
  @history_id, @file_id, @root_id, @old_local_path, @new_local_path, @old_relative_path,
  @new_relative_path, 'storage_root_recovered', @recovery_run_id, @changed_at
);
""";
        command.Parameters.AddWithValue("@history_id", Guid.NewGuid().ToString("N"));
        command.Parameters.AddWithValue("@file_id", file.FileId);
        command.Parameters.AddWithValue("@root_id", rootId);
        command.Parameters.AddWithValue("@old_local_path", file.OldLocalPath);
        command.Parameters.AddWithValue("@new_local_path", file.NewLocalPath);
        command.Parameters.AddWithValue("@old_relative_path", file.RelativePath);
        command.Parameters.AddWithValue("@new_relative_path", file.RelativePath);
        command.Parameters.AddWithValue("@recovery_run_id", recoveryRunId);
        command.Parameters.AddWithValue("@changed_at", DateTimeOffset.UtcNow.ToString("O"));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads at most the 200 most recently imported folder records; older records give no
    /// candidates or score. Malformed JSON columns become empty lists instead of failing the run.
    /// </summary>
    private async Task<IReadOnlyList<ExtensionFolderRecord>> LoadFolderHintsAsync(CancellationToken cancellationToken)
    {
        var hints = new List<ExtensionFolderRecord>();
        await using var connection = await _db.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT screen_name_lower, last_download_id, last_relative_dir, last_absolute_dir, relative_dirs_json,
       absolute_dirs_json, recent_files_json
FROM extension_folder_records
ORDER BY imported_at DESC
LIMIT 200;
""";

        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var screenName = reader.GetStringOrEmpty(0);
            hints.Add(new ExtensionFolderRecord
            {
                ScreenName = screenName,
                LastDownloadId = reader.GetNullableInt32(1),
                LastRelativeDir = reader.GetNullableString(2),
                LastAbsoluteDir = reader.GetNullableString(3),
                RelativeDirs = ParseStringArray(reader.GetNullableString(4)),
                AbsoluteDirs = ParseStringArray(reader.GetNullableString(5)),
                RecentFiles = ParseRecentFiles(reader.GetNullableString(6))
            });
        }

        return hints;
    }

    /// <summary>
    /// Null, blank, the JSON literal null, and invalid JSON all yield an empty array.
    /// </summary>
    private static IReadOnlyList<string> ParseStringArray(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<string>();
        }

        try
        {
            return JsonSerializer.Deserialize<string[]>(json) ?? Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Follows the same rules as ParseStringArray, applied to the recent-files list.
    /// </summary>
    private static IReadOnlyList<ExtensionRecentFileRecord> ParseRecentFiles(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<ExtensionRecentFileRecord>();
        }

        try
        {
            return JsonSerializer.Deserialize<List<ExtensionRecentFileRecord>>(json)?.ToArray() ?? Array.Empty<ExtensionRecentFileRecord>();
        }
        catch
        {
            return Array.Empty<ExtensionRecentFileRecord>();
        }
    }

    /// <summary>
    /// Upserts on recovery_run_id: the first call inserts, and later calls overwrite every outcome
    /// column but leave started_at as first written. Nullable values go in as DBNull, booleans as 0
    /// or 1, and times as "O" strings.
    /// </summary>
    private static async Task SaveRecoveryRunAsync(SqliteConnection connection, StorageRecoveryRunRecord run, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO file_recovery_runs(
  recovery_run_id, scope, status, reason, started_at, finished_at,
  roots_scanned, folders_scanned, files_scanned, candidates_found,
  files_relinked, files_marked_missing, top_candidate_path, top_candidate_score,
  auto_applied, error_message
)
VALUES(
  @recovery_run_id, @scope, @status, @reason, @started_at, @finished_at,
  @roots_scanned, @folders_scanned, @files_scanned, @candidates_found,
  @files_relinked, @files_marked_missing, @top_candidate_path, @top_candidate_score,
  @auto_applied, @error_message
)
ON CONFLICT(recovery_run_id) DO UPDATE SET
  scope = excluded.scope,
  status = excluded.status,
  reason = excluded.reason,
  finished_at = excluded.finished_at,
  roots_scanned = excluded.roots_scanned,
  folders_scanned = excluded.folders_scanned,
  files_scanned = excluded.files_scanned,
  candidates_found = excluded.candidates_found,
  files_relinked = excluded.files_relinked,
  files_marked_missing = excluded.files_marked_missing,
  top_candidate_path = excluded.top_candidate_path,
  top_candidate_score = excluded.top_candidate_score,
  auto_applied = excluded.auto_applied,
  error_message = excluded.error_message;
""";
        command.Parameters.AddWithValue("@recovery_run_id", run.RecoveryRunId);
        command.Parameters.AddWithValue("@scope", DbEnumMapper.ToDbValue(run.Scope));
        command.Parameters.AddWithValue("@status", run.Status);
        command.Parameters.AddWithValue("@reason", run.Reason);
        command.Parameters.AddWithValue("@started_at", run.StartedAt.ToString("O"));
        command.Parameters.AddWithValue("@finished_at", (object?)run.FinishedAt?.ToString("O") ?? DBNull.Value);
        command.Parameters.AddWithValue("@roots_scanned", run.RootsScanned);
        command.Parameters.AddWithValue("@folders_scanned", run.FoldersScanned);
        command.Parameters.AddWithValue("@files_scanned", run.FilesScanned);
        command.Parameters.AddWithValue("@candidates_found", run.CandidatesFound);
        command.Parameters.AddWithValue("@files_relinked", run.FilesRelinked);
        command.Parameters.AddWithValue("@files_marked_missing", run.FilesMarkedMissing);
        command.Parameters.AddWithValue("@top_candidate_path", (object?)run.TopCandidatePath ?? DBNull.Value);
        command.Parameters.AddWithValue("@top_candidate_score", run.TopCandidateScore);
        command.Parameters.AddWithValue("@auto_applied", run.AutoApplied ? 1 : 0);
        command.Parameters.AddWithValue("@error_message", (object?)run.ErrorMessage ?? DBNull.Value);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Upserts on candidate_id; a repeated save updates the scoring and selection columns but keeps
    /// recovery_run_id and created_at.
    /// </summary>
    private static async Task SaveRecoveryCandidateAsync(SqliteConnection connection, StorageRecoveryCandidateRecord candidate, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO file_recovery_candidates(
  candidate_id, recovery_run_id, candidate_type, candidate_path, score, evidence_json,
  user_selected, applied, created_at
)
VALUES(
  @candidate_id, @recovery_run_id, @candidate_type, @candidate_path, @score, @evidence_json,
  @user_selected, @applied, @created_at
)
ON CONFLICT(candidate_id) DO UPDATE SET
  candidate_type = excluded.candidate_type,
  candidate_path = excluded.candidate_path,
  score = excluded.score,
  evidence_json = excluded.evidence_json,
  user_selected = excluded.user_selected,
  applied = excluded.applied;
""";
        command.Parameters.AddWithValue("@candidate_id", candidate.CandidateId);
        command.Parameters.AddWithValue("@recovery_run_id", candidate.RecoveryRunId);
        command.Parameters.AddWithValue("@candidate_type", DbEnumMapper.ToDbValue(candidate.CandidateType));
        command.Parameters.AddWithValue("@candidate_path", candidate.CandidatePath);
        command.Parameters.AddWithValue("@score", candidate.Score);
        command.Parameters.AddWithValue("@evidence_json", candidate.EvidenceJson);
        command.Parameters.AddWithValue("@user_selected", candidate.UserSelected ? 1 : 0);
        command.Parameters.AddWithValue("@applied", candidate.Applied ? 1 : 0);
        command.Parameters.AddWithValue("@created_at", candidate.CreatedAt.ToString("O"));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Holds the result of rebasing and verifying one media_files row. IsVerified decides relink or
    /// missing, while FileId, the two local paths and RelativePath feed the update and history
    /// rows.
    /// </summary>
    private sealed record MediaRecoveryCandidate
    {
        public string FileId { get; init; } = string.Empty;
        public string RelativePath { get; init; } = string.Empty;
        public string OldLocalPath { get; init; } = string.Empty;
        public string NewLocalPath { get; init; } = string.Empty;
        public long? ExpectedSizeBytes { get; init; }
        public string? ExpectedSha256 { get; init; }
        public bool IsVerified { get; init; }
        public string? VerificationMessage { get; init; }
    }
}

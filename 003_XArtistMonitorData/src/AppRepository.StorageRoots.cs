/*
 * Reads and writes the storage_roots table, which records the folders media is saved under and
 * which one is active. Every public method opens its connection through WithConnectionAsync. The
 * private UpsertStorageRootAsync and ReadStorageRootsAsync take an optional transaction, so
 * SwitchActiveStorageRootAsync can clear every active flag and write the chosen row in one commit.
 * Reads map each row through the shared column list, whose order must match the positions the
 * reader uses.
 */
using Microsoft.Data.Sqlite;
using XArtistMonitor.Core.Enums;
using XArtistMonitor.Core.Models;

namespace XArtistMonitor.Data;

public sealed partial class AppRepository
{
    /// <summary>
    /// Callers append their own WHERE and ORDER BY to this text. The twelve columns are read by
    /// position 0 to 11 in ReadStorageRootsAsync, so a column added or moved here must be matched
    /// there.
    /// </summary>
    private const string StorageRootColumns = """
SELECT root_id, root_kind, display_name, folder_name, absolute_path, previous_absolute_path, state,
       is_active, is_extension_shared, recovery_confidence, created_at, updated_at
FROM storage_roots
""";

    /// <summary>
    /// The active root first, then the others by path.
    /// </summary>
    public Task<IReadOnlyList<StorageRootRecord>> GetStorageRootsAsync(CancellationToken cancellationToken = default)
        => WithConnectionAsync(connection => ReadStorageRootsAsync(connection, null, StorageRootColumns + " ORDER BY is_active DESC, absolute_path;", cancellationToken), cancellationToken);

    /// <summary>
    /// If several rows carry is_active = 1, the one updated most recently wins; if none does, the
    /// empty list gives null.
    /// </summary>
    public async Task<StorageRootRecord?> GetActiveStorageRootAsync(CancellationToken cancellationToken = default)
        => (await WithConnectionAsync(connection => ReadStorageRootsAsync(connection, null, StorageRootColumns + " WHERE is_active = 1 ORDER BY updated_at DESC LIMIT 1;", cancellationToken), cancellationToken).ConfigureAwait(false)).FirstOrDefault();

    public async Task UpsertStorageRootAsync(StorageRootRecord root, CancellationToken cancellationToken = default)
    {
        await WithConnectionAsync(connection => UpsertStorageRootAsync(connection, null, root, cancellationToken), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Makes the root at this path the only active one, reusing the row that already names the path
    /// (case-insensitively) or adding a new one, and returns it.
    /// </summary>
    public async Task<StorageRootChangeResult> SwitchActiveStorageRootAsync(string absolutePath, string folderName, string displayName, CancellationToken cancellationToken = default)
    {
        return await WithConnectionAsync(async connection =>
        {
            // Disposing the transaction before CommitAsync rolls it back. So a failure or
            // cancellation after the deactivating UPDATE leaves the old active root in place
            // rather than no active root at all.
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            var now = DateTimeOffset.UtcNow;
            // NOCASE folds ASCII letters, so a stored 'D:\Media' matches 'd:\media'. The reused
            // row keeps its id and creation time but takes the casing just passed in.
            var existing = (await ReadStorageRootsAsync(connection, transaction, StorageRootColumns + " WHERE absolute_path = @absolute_path COLLATE NOCASE LIMIT 1;", cancellationToken, ("@absolute_path", absolutePath)).ConfigureAwait(false)).FirstOrDefault();
            // A reused row keeps its RootId, RootKind, CreatedAt, PreviousAbsolutePath and
            // IsExtensionShared; a new one starts as 'user_selected', created now.
            var root = (existing ?? new StorageRootRecord { RootKind = "user_selected", CreatedAt = now }) with
            {
                DisplayName = displayName,
                FolderName = folderName,
                AbsolutePath = absolutePath,
                State = StorageRootState.Active,
                IsActive = true,
                RecoveryConfidence = 100,
                UpdatedAt = now
            };

            // This also clears the row being reused. The upsert below sets its flag back to 1, so
            // after the commit it is the only active row.
            await using (var deactivate = CreateCommand(connection, transaction, "UPDATE storage_roots SET is_active = 0, updated_at = @now WHERE is_active = 1;", ("@now", now.ToString("O"))))
            {
                await deactivate.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            await UpsertStorageRootAsync(connection, transaction, root, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return new StorageRootChangeResult { Root = root };
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Points the root at a new folder and keeps the old one as its previous path.
    /// </summary>
    public async Task UpdateStorageRootPathAsync(string rootId, string newPath, CancellationToken cancellationToken = default)
    {
        // The absolute_path <> guard makes a repeated call harmless. Moving A to B gives previous
        // A and path B; calling again with B matches no row, so previous stays A instead of
        // becoming B. An unknown rootId changes nothing and raises no error.
        await WithConnectionAsync(connection => connection.ExecuteNonQueryAsync("""
UPDATE storage_roots
SET previous_absolute_path = absolute_path, absolute_path = @absolute_path, updated_at = @updated_at
WHERE root_id = @root_id AND absolute_path <> @absolute_path;
""", cancellationToken,
            ("@root_id", rootId),
            ("@absolute_path", newPath),
            ("@updated_at", DateTimeOffset.UtcNow.ToString("O"))), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The upsert is keyed on root_id. created_at is set only on insert and never updated, and
    /// COALESCE keeps the stored previous path when the record's is null, so this method cannot
    /// clear it. It returns the affected row count.
    /// </summary>
    private static async Task<int> UpsertStorageRootAsync(SqliteConnection connection, SqliteTransaction? transaction, StorageRootRecord root, CancellationToken cancellationToken)
    {
        await using var command = CreateCommand(connection, transaction, """
INSERT INTO storage_roots(
  root_id, root_kind, display_name, folder_name, absolute_path, previous_absolute_path, state,
  is_active, is_extension_shared, recovery_confidence, created_at, updated_at
)
VALUES(
  @root_id, @root_kind, @display_name, @folder_name, @absolute_path, @previous_absolute_path, @state,
  @is_active, @is_extension_shared, @recovery_confidence, @created_at, @updated_at
)
ON CONFLICT(root_id) DO UPDATE SET
  root_kind = excluded.root_kind,
  display_name = excluded.display_name,
  folder_name = excluded.folder_name,
  absolute_path = excluded.absolute_path,
  previous_absolute_path = COALESCE(excluded.previous_absolute_path, previous_absolute_path),
  state = excluded.state,
  is_active = excluded.is_active,
  is_extension_shared = excluded.is_extension_shared,
  recovery_confidence = excluded.recovery_confidence,
  updated_at = excluded.updated_at;
""",
            ("@root_id", root.RootId),
            ("@root_kind", root.RootKind),
            ("@display_name", root.DisplayName),
            ("@folder_name", root.FolderName),
            ("@absolute_path", root.AbsolutePath),
            ("@previous_absolute_path", root.PreviousAbsolutePath),
            ("@state", DbEnumMapper.ToDbValue(root.State)),
            ("@is_active", root.IsActive ? 1 : 0),
            ("@is_extension_shared", root.IsExtensionShared ? 1 : 0),
            ("@recovery_confidence", root.RecoveryConfidence),
            ("@created_at", root.CreatedAt.ToString("O")),
            ("@updated_at", root.UpdatedAt.ToString("O")));
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task<IReadOnlyList<StorageRootRecord>> ReadStorageRootsAsync(SqliteConnection connection, SqliteTransaction? transaction, string sql, CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        var roots = new List<StorageRootRecord>();
        await using var command = CreateCommand(connection, transaction, sql, parameters);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Null columns get defaults: state Active and confidence 0. A missing or unparsable
            // timestamp becomes the current time, which a later upsert of this record would write
            // back as updated_at.
            roots.Add(new StorageRootRecord
            {
                RootId = reader.GetString(0),
                RootKind = reader.GetString(1),
                DisplayName = reader.GetString(2),
                FolderName = reader.GetString(3),
                AbsolutePath = reader.GetString(4),
                PreviousAbsolutePath = reader.GetNullableString(5),
                State = DbEnumMapper.FromDbValue(reader.GetNullableString(6), StorageRootState.Active),
                IsActive = reader.GetBoolean(7),
                IsExtensionShared = reader.GetBoolean(8),
                RecoveryConfidence = reader.GetInt32OrZero(9),
                CreatedAt = reader.GetNullableDateTimeOffset(10) ?? DateTimeOffset.UtcNow,
                UpdatedAt = reader.GetNullableDateTimeOffset(11) ?? DateTimeOffset.UtcNow
            });
        }

        return roots;
    }
}

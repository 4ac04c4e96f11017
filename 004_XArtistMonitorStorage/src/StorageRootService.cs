/*
 * Keeps track of the folder where media is saved. The repository holds one active storage root,
 * and a signature record is written into that root's folder through the signature service.
 * EnsureDefaultRootAsync returns the active root, or creates and stores a built-in default root
 * when there is none. ChangeDefaultRootAsync checks a new folder with ValidatePath, asks the
 * repository to switch the active root, and then writes the signature at the new location.
 * UpdateRootPathAsync changes the stored path of a root and rewrites the signature only when that
 * root is the active one.
 */
using XArtistMonitor.Core;
using XArtistMonitor.Core.Enums;
using XArtistMonitor.Core.Models;
using XArtistMonitor.Data;

namespace XArtistMonitor.Storage;

public sealed class StorageRootService
{
    private readonly AppRepository _repository;
    private readonly PathSignatureService _signatureService;

    public StorageRootService(AppRepository repository, PathSignatureService signatureService)
    {
        _repository = repository;
        _signatureService = signatureService;
    }

    public Task<IReadOnlyList<StorageRootRecord>> GetRootsAsync(CancellationToken cancellationToken = default)
        => _repository.GetStorageRootsAsync(cancellationToken);

    public async Task<StorageRootRecord> EnsureDefaultRootAsync(CancellationToken cancellationToken = default)
    {
        // When no active root is stored, execution falls through to building the default root
        // below.
        var active = await _repository.GetActiveStorageRootAsync(cancellationToken).ConfigureAwait(false);
        if (active is not null)
        {
            // When the folder exists, the signature is written again on every call, even if one is
            // already there.
            if (Directory.Exists(active.AbsolutePath))
            {
                await _signatureService.WriteRootSignatureAsync(
                    active.AbsolutePath,
                    new RootSignatureRecord
                    {
                        RootId = active.RootId,
                        ExtensionFolderName = active.FolderName
                    },
                    cancellationToken).ConfigureAwait(false);
            }
            else if (string.Equals(active.RootId, "default-x-media-saver", StringComparison.OrdinalIgnoreCase)
                && string.Equals(active.AbsolutePath, AppPaths.DefaultStorageRootPath, StringComparison.OrdinalIgnoreCase))
            {
                // Only the built-in default root, still at the default path, gets its missing
                // folder recreated. Any other active root whose folder is missing is returned
                // unchanged, with no folder created and no signature written.
                Directory.CreateDirectory(active.AbsolutePath);
                await _signatureService.WriteRootSignatureAsync(
                    active.AbsolutePath,
                    new RootSignatureRecord
                    {
                        RootId = active.RootId,
                        ExtensionFolderName = active.FolderName
                    },
                    cancellationToken).ConfigureAwait(false);
            }

            return active;
        }

        var root = new StorageRootRecord
        {
            RootId = "default-x-media-saver",
            RootKind = "extension_default",
            DisplayName = "X-Media-Saver",
            FolderName = "X-Media-Saver",
            AbsolutePath = AppPaths.DefaultStorageRootPath,
            State = StorageRootState.Active,
            IsActive = true,
            IsExtensionShared = true,
            RecoveryConfidence = 100,
            CreatedAt = DateTimeOffset.UtcNow,
            UpdatedAt = DateTimeOffset.UtcNow
        };

        // The folder is created first, then the record is saved, then the signature is written. If
        // the signature write throws, the stored record remains.
        Directory.CreateDirectory(root.AbsolutePath);
        await _repository.UpsertStorageRootAsync(root, cancellationToken).ConfigureAwait(false);
        await _signatureService.WriteRootSignatureAsync(
            root.AbsolutePath,
            new RootSignatureRecord
            {
                RootId = root.RootId,
                ExtensionFolderName = root.FolderName
            },
            cancellationToken).ConfigureAwait(false);
        return root;
    }

    public Task<StorageRootRecord?> GetActiveRootAsync(CancellationToken cancellationToken = default)
        => _repository.GetActiveStorageRootAsync(cancellationToken);

    public async Task<StorageRootChangeResult> ChangeDefaultRootAsync(string newPath, CancellationToken cancellationToken = default)
    {
        var current = await GetActiveRootAsync(cancellationToken).ConfigureAwait(false);
        // The current path is passed in so that validation rejects the same folder, and any folder
        // inside or above it.
        var validation = ValidatePath(newPath, current?.AbsolutePath);
        if (!validation.IsValid)
        {
            // A failed validation reaches the caller as an ArgumentException carrying the
            // validation message.
            throw new ArgumentException(validation.ErrorMessage, nameof(newPath));
        }

        var target = validation.NormalizedPath;
        Directory.CreateDirectory(target);
        // The folder name is the last path segment. For example, "D:\Media\Saves" gives "Saves". A
        // drive root such as "D:\" keeps its separator when trimmed and has no file name, so it
        // falls back to "X-Media-Saver".
        var folderName = Path.GetFileName(Path.TrimEndingDirectorySeparator(target));
        if (string.IsNullOrWhiteSpace(folderName))
        {
            folderName = "X-Media-Saver";
        }

        // The same folder name is passed for both name arguments. The root used for the signature
        // comes from the repository's result.
        var result = await _repository.SwitchActiveStorageRootAsync(
            target,
            folderName,
            folderName,
            cancellationToken).ConfigureAwait(false);

        // The signature is written only after the repository switch has returned. It tags this
        // write as coming from the default-location change.
        await _signatureService.WriteRootSignatureAsync(
            target,
            new RootSignatureRecord
            {
                RootId = result.Root.RootId,
                ExtensionFolderName = result.Root.FolderName,
                CreatedBy = "windows-app-default-location"
            },
            cancellationToken).ConfigureAwait(false);

        return result;
    }

    /// <summary>
    /// Besides checking the path, this method creates the folder and a temporary probe file.
    /// Validation therefore leaves the directory behind, even when the write test fails.
    /// </summary>
    public static StoragePathValidationResult ValidatePath(string path, string? currentPath = null)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return InvalidPath("The selected folder path is empty.");
        }

        string fullPath;
        try
        {
            // The input is trimmed, made absolute and stripped of its trailing separator. For
            // example, " C:\Data\Media\ " becomes "C:\Data\Media".
            fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException)
        {
            return InvalidPath($"The selected folder path is invalid: {ex.Message}");
        }

        if (!Path.IsPathRooted(fullPath))
        {
            return InvalidPath("The selected folder path must be absolute.");
        }

        if (!string.IsNullOrWhiteSpace(currentPath))
        {
            string currentFull;
            try
            {
                currentFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(currentPath));
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException)
            {
                // If the current path cannot be normalised, its trimmed raw text is used for the
                // comparisons instead.
                currentFull = currentPath.Trim();
            }

            // Paths are compared ignoring case, so "C:\MEDIA" matches "C:\Media".
            if (string.Equals(fullPath, currentFull, StringComparison.OrdinalIgnoreCase))
            {
                return InvalidPath("The selected folder is already the default save location.", fullPath);
            }

            // Nesting is checked in both directions. With current "C:\Media", the paths
            // "C:\Media\Sub" and "C:\" are rejected. "C:\Media2" passes, because the prefix check
            // requires a separator after the root.
            if (IsPathWithin(fullPath, currentFull) || IsPathWithin(currentFull, fullPath))
            {
                return InvalidPath("The selected folder cannot be inside or above the current save location.", fullPath);
            }
        }

        if (File.Exists(fullPath))
        {
            return InvalidPath("The selected path is a file, not a folder.", fullPath);
        }

        try
        {
            Directory.CreateDirectory(fullPath);
            // The GUID in N format keeps the probe name unique. CreateNew with FileShare.None
            // makes the open fail rather than reuse an existing file.
            var probePath = Path.Combine(fullPath, $".xartist-write-test-{Guid.NewGuid():N}.tmp");
            using (File.Open(probePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
            }

            File.Delete(probePath);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return InvalidPath($"The selected folder cannot be written: {ex.Message}", fullPath);
        }

        return new StoragePathValidationResult
        {
            IsValid = true,
            NormalizedPath = fullPath
        };
    }

    /// <summary>
    /// NormalizedPath stays empty when the path failed before it could be normalised.
    /// </summary>
    private static StoragePathValidationResult InvalidPath(string message, string path = "")
        => new()
        {
            IsValid = false,
            NormalizedPath = path,
            ErrorMessage = message
        };

    /// <summary>
    /// A drive root keeps its trailing separator after normalising, so it is not doubled here.
    /// </summary>
    private static bool IsPathWithin(string path, string root)
        => !string.Equals(path, root, StringComparison.OrdinalIgnoreCase)
            && path.StartsWith($"{root.TrimEnd(Path.DirectorySeparatorChar)}{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The new path is used exactly as given. It is not passed through ValidatePath, and it is not
    /// normalised before being created and stored.
    /// </summary>
    public async Task UpdateRootPathAsync(string rootId, string newPath, CancellationToken cancellationToken = default)
    {
        // Make sure the new path directory exists
        Directory.CreateDirectory(newPath);

        // Update database path
        await _repository.UpdateStorageRootPathAsync(rootId, newPath, cancellationToken).ConfigureAwait(false);

        // If it's the active root, rewrite its signature at the new path
        var active = await _repository.GetActiveStorageRootAsync(cancellationToken).ConfigureAwait(false);
        // The root id is matched against the active root ignoring case. Inactive roots get their
        // stored path updated but no signature.
        if (active is not null && string.Equals(active.RootId, rootId, StringComparison.OrdinalIgnoreCase))
        {
            await _signatureService.WriteRootSignatureAsync(
                newPath,
                new RootSignatureRecord
                {
                    RootId = rootId,
                    ExtensionFolderName = active.FolderName
                },
                cancellationToken).ConfigureAwait(false);
        }
    }
}

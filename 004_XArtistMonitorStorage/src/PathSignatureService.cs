using System.Text.Json;

namespace XArtistMonitor.Storage;

/// <summary>
/// Marks a storage root folder with a small JSON file, so the folder can be recognised after it
/// was moved or renamed.
/// </summary>
public sealed class PathSignatureService
{
    public const string RootSignatureFileName = ".x-media-saver-root.json";

    /// <summary>
    /// Replaces any signature already in the folder.
    /// </summary>
    public async Task WriteRootSignatureAsync(string rootPath, RootSignatureRecord signature, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(rootPath);
        await File.WriteAllTextAsync(Path.Combine(rootPath, RootSignatureFileName), JsonSerializer.Serialize(signature), cancellationToken).ConfigureAwait(false);
    }
}

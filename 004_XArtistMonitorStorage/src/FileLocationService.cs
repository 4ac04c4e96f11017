using System.Security.Cryptography;

namespace XArtistMonitor.Storage;

public static class FileLocationService
{
    /// <summary>
    /// 64 lowercase hex characters.
    /// </summary>
    public static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken = default)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false)).ToLowerInvariant();
    }

    /// <summary>
    /// Makes one folder name out of a value such as a screen name: a leading '@' and surrounding
    /// spaces go, and characters a file name cannot hold become '_'.
    /// </summary>
    public static string NormalizeSegment(string? value)
    {
        var segment = (value ?? string.Empty).Trim().TrimStart('@');
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            segment = segment.Replace(invalid, '_');
        }

        return segment;
    }
}

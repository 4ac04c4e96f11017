namespace XArtistMonitor.Updater;

/// <summary>
/// Where an installer is saved. Setting a blank or relative directory, or a file name that is blank
/// or holds a character a file name cannot, throws at once, before anything is downloaded.
/// </summary>
public sealed record DownloadOptions
{
    private readonly string _directoryPath = string.Empty;
    private readonly string _fileName = string.Empty;

    public required string DirectoryPath
    {
        get => _directoryPath;
        init => _directoryPath = string.IsNullOrWhiteSpace(value) || !Path.IsPathFullyQualified(value)
            ? throw new ArgumentException($"The download directory must be an absolute path: '{value}'.", nameof(DirectoryPath))
            : Directory.CreateDirectory(value).FullName;
    }

    public required string FileName
    {
        get => _fileName;
        init => _fileName = string.IsNullOrWhiteSpace(value) || value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            ? throw new ArgumentException($"The installer file name is invalid: '{value}'.", nameof(FileName))
            : value;
    }

    public string TargetPath => Path.Combine(DirectoryPath, FileName);
}

namespace XArtistMonitor.Core.Models;

/// <summary>
/// One installer download; written when it starts and again, under the same DownloadId, when it ends.
/// </summary>
public sealed record UpdateDownloadRecord
{
    public string DownloadId { get; init; } = Guid.NewGuid().ToString("N");
    public string? CheckId { get; init; }
    public string RemoteUrl { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public string TargetPath { get; init; } = string.Empty;
    public string? ExpectedSha256 { get; init; }
    public string? ActualSha256 { get; init; }
    public long? ExpectedSizeBytes { get; init; }
    public long? ActualSizeBytes { get; init; }
    public string Status { get; init; } = "started";
    public string? ErrorMessage { get; init; }
    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? FinishedAt { get; init; }
}

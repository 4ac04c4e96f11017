/*
 * Immutable record of one installer download attempt: success flag, status text, the target path,
 * the manifest's expected hash and size next to the measured ones, any error message, and start
 * and finish times.
 */
namespace XArtistMonitor.Updater;

public sealed record UpdateDownloadOutcome
{
    public bool Success { get; init; }

    public string Status { get; init; } = "failed";

    public string? RemoteUrl { get; init; }

    public string? FileName { get; init; }

    public string? TargetPath { get; init; }

    public string? ExpectedSha256 { get; init; }

    public string? ActualSha256 { get; init; }

    public long? ExpectedSizeBytes { get; init; }

    public long? ActualSizeBytes { get; init; }

    public string? ErrorMessage { get; init; }

    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.UtcNow;

    public DateTimeOffset FinishedAt { get; init; } = DateTimeOffset.UtcNow;
}

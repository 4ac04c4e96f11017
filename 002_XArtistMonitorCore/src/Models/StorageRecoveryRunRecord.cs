/*
 * Holds the state and tallies of one storage recovery run: its scope, a free-text status that
 * starts as "queued", scan counts, relink and missing-file totals, and the top candidate's path
 * and score.
 */
using XArtistMonitor.Core.Enums;

namespace XArtistMonitor.Core.Models;

public sealed record StorageRecoveryRunRecord
{
    public string RecoveryRunId { get; init; } = Guid.NewGuid().ToString("N");
    public RecoveryScope Scope { get; init; }
    public string Status { get; init; } = "queued";
    public string Reason { get; init; } = "";
    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Stays null until set when the run ends, while StartedAt defaults to construction time in
    /// UTC.
    /// </summary>
    public DateTimeOffset? FinishedAt { get; init; }
    public int RootsScanned { get; init; }
    public int FoldersScanned { get; init; }
    public int FilesScanned { get; init; }
    public int CandidatesFound { get; init; }
    public int FilesRelinked { get; init; }
    public int FilesMarkedMissing { get; init; }
    public string? TopCandidatePath { get; init; }
    public int TopCandidateScore { get; init; }
    public bool AutoApplied { get; init; }
    public string? ErrorMessage { get; init; }
}

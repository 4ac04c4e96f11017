/*
 * Holds one candidate path found by a storage recovery run and tied to it by RecoveryRunId, with
 * its score, evidence JSON and selection and apply flags.
 */
using XArtistMonitor.Core.Enums;

namespace XArtistMonitor.Core.Models;

public sealed record StorageRecoveryCandidateRecord
{
    /// <summary>
    /// Each new record gets a fresh 32-character hex id, since format N drops the dashes.
    /// </summary>
    public string CandidateId { get; init; } = Guid.NewGuid().ToString("N");
    public string RecoveryRunId { get; init; } = "";
    public RecoveryCandidateType CandidateType { get; init; }
    public string CandidatePath { get; init; } = "";
    public int Score { get; init; }
    public string EvidenceJson { get; init; } = "{}";
    public bool UserSelected { get; init; }
    public bool Applied { get; init; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
}

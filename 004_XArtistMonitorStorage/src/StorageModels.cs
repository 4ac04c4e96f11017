/*
 * Result records for the storage layer: a path check with its normalized form or error message,
 * the outcome of a recovery run with its candidates, the path applied or a need for the user to
 * choose, and the fields of the root signature file.
 */
using XArtistMonitor.Core.Models;

namespace XArtistMonitor.Storage;

public sealed record StoragePathValidationResult
{
    public bool IsValid { get; init; }
    public string NormalizedPath { get; init; } = string.Empty;
    public string? ErrorMessage { get; init; }
}

public sealed record StorageRecoveryOutcome
{
    public StorageRecoveryRunRecord RecoveryRun { get; init; } = new();
    public IReadOnlyList<StorageRecoveryCandidateRecord> Candidates { get; init; } = [];
    public bool Applied { get; init; }
    public string? AppliedPath { get; init; }
    public bool NeedsUserSelection { get; init; }
}

/// <summary>
/// The content of the signature file that marks a folder as a storage root.
/// </summary>
public sealed record RootSignatureRecord
{
    public string RootId { get; init; } = string.Empty;
    public string ExtensionFolderName { get; init; } = string.Empty;
    public string CreatedBy { get; init; } = "windows-app";
}

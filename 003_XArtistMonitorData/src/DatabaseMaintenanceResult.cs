/*
 * Immutable result of a maintenance operation, with an optional backup path and detail.
 */
namespace XArtistMonitor.Data;

public sealed record DatabaseMaintenanceResult(
    bool Success,
    string Operation,
    string? BackupPath = null,
    string? Detail = null);

/*
 * One immutable record describes a single selector check, with optional run, artist and page
 * context.
 */
namespace XArtistMonitor.Core.Models;

public sealed record SelectorDiagnosticRecord
{
    /// <summary>
    /// When no value is supplied, each record gets a fresh 32-character hex id with no hyphens ("N"
    /// format).
    /// </summary>
    public string DiagnosticId { get; init; } = Guid.NewGuid().ToString("N");

    public string? RunId { get; init; }

    public string? ArtistId { get; init; }

    public string? ScreenNameLower { get; init; }

    public string? PageUrl { get; init; }

    public string SelectorName { get; init; } = string.Empty;

    public string? SelectorValue { get; init; }

    public int MatchCount { get; init; }

    public string Status { get; init; } = "info";

    public string? DetailJson { get; init; }

    /// <summary>
    /// Defaults to the UTC time at construction.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
}

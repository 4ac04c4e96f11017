/*
 * Holds one artist's profile fields together with sync state and post, media and pending counters
 * as an immutable record set through object initializers. Unset text fields default to empty
 * strings rather than null, and counters default to zero.
 */
namespace XArtistMonitor.Core.Models;

public sealed record ArtistQueueStatusRow
{
    public string ArtistId { get; init; } = string.Empty;

    public string ScreenName { get; init; } = string.Empty;

    /// <summary>
    /// Nothing here derives this from ScreenName, so whoever builds the row must fill both.
    /// </summary>
    public string ScreenNameLower { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public string AvatarUrl { get; init; } = string.Empty;

    public string Bio { get; init; } = string.Empty;

    public string ProfileUrl { get; init; } = string.Empty;

    public bool IsAutoSyncEnabled { get; init; } = false;

    public string LastSyncStatus { get; init; } = string.Empty;

    /// <summary>
    /// Both timestamps default to null, so a row built without them carries no time at all rather
    /// than a minimum date.
    /// </summary>
    public DateTimeOffset? LastCollectedAt { get; init; } = null;

    public DateTimeOffset? NextEligibleSyncAt { get; init; } = null;

    public int NewPostCount { get; init; } = 0;

    public int NewMediaCount { get; init; } = 0;

    public int PendingMediaCount { get; init; } = 0;

    public string LastErrorMessage { get; init; } = string.Empty;
}

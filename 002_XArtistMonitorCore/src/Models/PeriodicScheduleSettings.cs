/*
 * Immutable settings that name a calendar frequency with one of three string constants. The start
 * time defaults to 05:00, and the weekday and month-day fields serve weekly and monthly runs.
 */
namespace XArtistMonitor.Core.Models;

/// <summary>
/// Calendar schedule: daily, weekly, or monthly at StartTime.
/// </summary>
public sealed record PeriodicScheduleSettings
{
    public const string Daily = "daily";
    public const string Weekly = "weekly";
    public const string Monthly = "monthly";

    public string Frequency { get; init; } = Daily;
    public TimeSpan StartTime { get; init; } = new(5, 0, 0);
    public DayOfWeek Weekday { get; init; } = DayOfWeek.Monday;
    public IReadOnlyList<DayOfWeek> Weekdays { get; init; } = Array.Empty<DayOfWeek>();
    public int MonthDay { get; init; } = 1;
    public bool LastDayOfMonth { get; init; }
}

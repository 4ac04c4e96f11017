namespace XArtistMonitor.Collector;

/// <summary>
/// How far one collection goes: at most MaxScrolls scrolls, each waiting up to ScrollWait for the
/// next page of posts.
/// </summary>
public sealed record ArtistMediaCollectionOptions
{
    public int MaxScrolls { get; init; } = 20;
    public TimeSpan ScrollWait { get; init; } = TimeSpan.FromSeconds(5);
}

public sealed record CollectorProgress(string ScreenName, int PostCount, int MediaCount);

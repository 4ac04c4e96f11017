/*
 * Tests the parser that turns captured browser network replies into posts, media and warnings. It
 * feeds the parser hand-written JSON bodies through a fake Playwright response. FakeResponse
 * builds an IResponse proxy whose getters return a stored URL, status, headers and body, so each
 * test sets exactly what the parser reads. The tests cover merging of repeated posts, which nested
 * objects count as posts or media, the choice of video variant, and which replies are inspected at
 * all.
 */
using System.Reflection;
using Microsoft.Playwright;
using XArtistMonitor.Collector;

namespace XArtistMonitor.Tests;

/// <summary>
/// A captured network reply with a URL, a status, a content type and a body.
/// </summary>
public class FakeResponse : DispatchProxy
{
    /// <summary>
    /// These hold what Invoke reads back. Create sets them once and nothing changes them
    /// afterwards.
    /// </summary>
    private string _url = string.Empty;
    private int _status;
    private string _body = string.Empty;
    /// <summary>
    /// This holds a single lower-case content-type entry, so a lookup under any other key or casing
    /// finds nothing.
    /// </summary>
    private Dictionary<string, string> _headers = new();

    /// <summary>
    /// Create builds the proxy and writes the fields on it directly. DispatchProxy.Create returns
    /// an instance of a generated subclass of FakeResponse, so the double cast through object
    /// succeeds and the proxy is its own backing fake.
    /// </summary>
    public static IResponse Create(string url, string body, int status = 200, string contentType = "application/json")
    {
        var response = DispatchProxy.Create<IResponse, FakeResponse>();
        var fake = (FakeResponse)(object)response;
        (fake._url, fake._body, fake._status, fake._headers) = (url, body, status, new() { ["content-type"] = contentType });
        return response;
    }

    /// <summary>
    /// Routes each IResponse call by member name: property reads arrive under their get_ accessor
    /// names, and TextAsync gets an already completed task. Any other member the parser touches
    /// throws NotSupportedException, so a parser change that starts using another IResponse member
    /// fails these tests until a case is added here.
    /// </summary>
    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => targetMethod!.Name switch
    {
        "get_Url" => _url,
        "get_Status" => _status,
        "get_Headers" => _headers,
        "TextAsync" => Task.FromResult(_body),
        _ => throw new NotSupportedException(targetMethod.Name)
    };
}

public class MediaResponseParserTests
{
    private const string TimelineUrl = "https://x.com/i/api/graphql/q/UserTweets?variables=%7B%7D";
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so no parser state carries over
    /// between tests.
    /// </summary>
    private readonly MediaResponseParser _parser = new();

    [Fact]
    public async Task ParseResponseAsync_MergesAPostMetTwiceAndSkipsAvatars()
    {
        // Two entries share rest_id 9. The first gives the text. The second adds the pin, the
        // creation time, a copy of 3_A with a size query, a new key 3_B and a profile-image URL.
        var body = """
{ "entries": [
  { "rest_id": "9", "legacy": { "full_text": "hello", "extended_entities": { "media": [
      { "media_key": "3_A", "type": "photo", "media_url_https": "https://pbs.twimg.com/media/a.jpg" } ] } } },
  { "rest_id": "9", "socialContext": "Pinned", "legacy": { "full_text": "other copy", "created_at": "Sat Jan 03 10:00:00 +0000 2026", "extended_entities": { "media": [
      { "media_key": "3_A", "type": "photo", "media_url_https": "https://pbs.twimg.com/media/a.jpg?name=small" },
      { "media_key": "3_B", "type": "photo", "media_url_https": "https://pbs.twimg.com/media/b.jpg" },
      { "type": "photo", "media_url_https": "https://pbs.twimg.com/profile_images/1/me.jpg" } ] } } }
] }
""";

        var snapshot = await _parser.ParseResponseAsync(FakeResponse.Create(TimelineUrl, body));

        // Assert.Single shows that the two copies were merged into one post rather than kept as
        // two.
        var post = Assert.Single(snapshot.Posts);
        // The text comes from the first copy met, while IsPinned is set by the second copy's
        // socialContext.
        Assert.Equal(("9", "hello", true, "https://x.com/i/web/status/9"), (post.PostId, post.Text, post.IsPinned, post.PostUrl));
        Assert.Equal(new DateTimeOffset(2026, 1, 3, 10, 0, 0, TimeSpan.Zero), post.CreatedAt);
        // Keys are expected lowercased, once each, in the order first met; the query-suffixed copy
        // of 3_A adds nothing.
        Assert.Equal(new[] { "3_a", "3_b" }, post.Media.Select(m => m.MediaKey));
        Assert.DoesNotContain(snapshot.Media, m => m.Url.Contains("profile_images"));
        Assert.Empty(snapshot.Warnings);
    }

    [Fact]
    public async Task ParseResponseAsync_TakesNeitherTimelineObjectsAsMediaNorTheAuthorAsAPost()
    {
        // Here the post sits inside tweet_results next to a nested User result that has its own
        // rest_id and created_at. socialContext is an object here instead of a string.
        var body = """
{ "instructions": [ { "type": "TimelineAddEntries", "entries": [ { "content": { "itemContent": { "socialContext": { "type": "TimelineGeneralContext", "text": "Pinned" },
  "tweet_results": { "result": { "__typename": "Tweet", "rest_id": "9",
    "core": { "user_results": { "result": { "__typename": "User", "rest_id": "42", "legacy": { "screen_name": "alice", "name": "Alice", "created_at": "Sat Jan 03 10:00:00 +0000 2026" } } } },
    "legacy": { "full_text": "hello", "extended_entities": { "media": [
      { "media_key": "3_A", "type": "photo", "media_url_https": "https://pbs.twimg.com/media/a.jpg" } ] } } } } } } } ] } ] }
""";

        var snapshot = await _parser.ParseResponseAsync(FakeResponse.Create(TimelineUrl, body));

        // Only the tweet id 9 counts as a post; the user's rest_id 42 must not produce a second
        // one.
        Assert.Equal("9", Assert.Single(snapshot.Posts).PostId);
        Assert.Equal("https://pbs.twimg.com/media/a.jpg", Assert.Single(snapshot.Media).Url);
    }

    [Fact]
    public async Task ParseResponseAsync_PicksTheHighestMp4VariantAndKeepsTheStillAsThumbnail()
    {
        // The application/x-mpegURL variant has the largest bitrate but is not video/mp4, and two
        // mp4 variants tie at 2176000.
        var body = """
{ "rest_id": "1", "legacy": { "full_text": "clip", "extended_entities": { "media": [ {
  "media_key": "7_1", "type": "video", "media_url_https": "https://pbs.twimg.com/ext_tw_video_thumb/1/t.jpg",
  "original_info": { "width": 1280, "height": 720 },
  "video_info": { "duration_millis": 5000, "variants": [
    { "content_type": "application/x-mpegURL", "url": "https://video.twimg.com/1/list.m3u8", "bitrate": 9000000 },
    { "content_type": "video/mp4", "bitrate": 2176000, "url": "https://video.twimg.com/1/first-high.mp4" },
    { "content_type": "video/mp4", "bitrate": 256000, "url": "https://video.twimg.com/1/low.mp4" },
    { "content_type": "video/mp4", "bitrate": 2176000, "url": "https://video.twimg.com/1/high.mp4?tag=12" } ] } } ] } } }
""";

        var media = Assert.Single((await _parser.ParseResponseAsync(FakeResponse.Create(TimelineUrl, body))).Media);

        // The later of the two tied mp4 variants is expected, with its query string removed. The
        // thumbnail is the media_url_https still.
        Assert.Equal(("https://video.twimg.com/1/high.mp4", "https://pbs.twimg.com/ext_tw_video_thumb/1/t.jpg", "video", true), (media.Url, media.ThumbnailUrl, media.Type, media.IsVideo));
        Assert.Equal((1280, 720, 5000), (media.Width, media.Height, media.DurationMs));
    }

    [Fact]
    public async Task ParseResponseAsync_IgnoresOtherHostsErrorsAndHtmlAndWarnsOnBrokenJson()
    {
        // Replies are filtered by host, by failing status and by content type. The exception is a
        // timeline API URL, which is inspected even when labelled text/html.
        Assert.False(_parser.ShouldInspectResponse(FakeResponse.Create("https://example.com/api/x", "{}")));
        Assert.False(_parser.ShouldInspectResponse(FakeResponse.Create(TimelineUrl, "{}", 500)));
        Assert.False(_parser.ShouldInspectResponse(FakeResponse.Create("https://x.com/alice", "<html>", contentType: "text/html")));
        Assert.True(_parser.ShouldInspectResponse(FakeResponse.Create(TimelineUrl, "{}", contentType: "text/html")));

        // A truncated body yields no posts and exactly one warning rather than an exception.
        var broken = await _parser.ParseResponseAsync(FakeResponse.Create(TimelineUrl, "{ \"rest_id\": "));

        Assert.Empty(broken.Posts);
        Assert.StartsWith("json_parse_failed:", Assert.Single(broken.Warnings));
    }
}

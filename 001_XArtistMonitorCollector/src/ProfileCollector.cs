/*
 * Drives a Playwright page over one user's profile and gathers posts two ways: network responses
 * that the parser picks out are parsed in the background as they arrive, and the media in each
 * rendered article is read once scrolling stops. A response handler is attached for the whole call
 * and detached in the finally block. It adds parse tasks to a list that the page events and the
 * main flow share under a lock. After the first load and after each scroll, every parse task
 * started so far is awaited and the posts are merged again from scratch by id. Scrolling stops at
 * the scroll limit, when no matching reply comes within the wait, or when the post count stops
 * growing. Article media are then joined to the parsed posts by id, and the result becomes post
 * and media records, newest first.
 */
using Microsoft.Playwright;
using XArtistMonitor.Core.Enums;
using XArtistMonitor.Core.Models;

namespace XArtistMonitor.Collector;

/// <summary>
/// Collects one user's posts and media from their x.com page: the timeline replies the page loads
/// while it is scrolled, and the media shown in its articles.
/// </summary>
public sealed class ProfileCollector
{
    private readonly MediaResponseParser _parser;

    public ProfileCollector(MediaResponseParser parser)
    {
        _parser = parser;
    }

    public async Task<CollectorResult> CollectAsync(
        IPage page,
        string screenName,
        ArtistMediaCollectionOptions options,
        IProgress<CollectorProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        // "@Alice " becomes "Alice"; the case is kept here and lowered only where records are
        // built.
        var handle = screenName.Trim().TrimStart('@');
        // Parse tasks are only ever added, never removed, so each later read awaits the full set
        // and rebuilds the merge from every reply so far.
        var parses = new List<Task<CollectedResponseSnapshot>>();
        void OnResponse(object? sender, IResponse response)
        {
            if (_parser.ShouldInspectResponse(response))
            {
                // Response events can fire while RepliesAsync is copying the list, so both sides
                // take the same lock.
                lock (parses)
                {
                    // The parse is started but not awaited, so the event handler returns at once;
                    // the task is awaited later in RepliesAsync.
                    parses.Add(_parser.ParseResponseAsync(response, cancellationToken));
                }
            }
        }

        // Copies the tasks under the lock and awaits them outside it. A reply that arrives after
        // the copy is picked up by the next call, and a faulted parse makes WhenAll throw out of
        // CollectAsync.
        async Task<CollectedResponseSnapshot[]> RepliesAsync()
        {
            Task<CollectedResponseSnapshot>[] pending;
            lock (parses)
            {
                pending = parses.ToArray();
            }

            return await Task.WhenAll(pending).ConfigureAwait(false);
        }

        // Subscribed before navigation so that the responses of the first page load are captured
        // too.
        page.Response += OnResponse;
        try
        {
            // The handle is URL-escaped. NetworkIdle lets the first timeline requests settle
            // before the first merge.
            await page.GotoAsync($"https://x.com/{Uri.EscapeDataString(handle)}", new PageGotoOptions { WaitUntil = WaitUntilState.NetworkIdle }).ConfigureAwait(false);
            var posts = MergeParsed(await RepliesAsync().ConfigureAwait(false));
            progress?.Report(new CollectorProgress(handle, posts.Count, posts.Values.Sum(p => p.Media.Count)));

            // Scrolls while each scroll brings a timeline reply with posts not seen before.
            for (var scroll = 0; scroll < options.MaxScrolls; scroll++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var before = posts.Count;
                // The wait is set up before the scroll so that a reply arriving very quickly is
                // not missed; a ScrollWait of 5 seconds becomes a timeout of 5000 ms.
                var nextPage = page.WaitForResponseAsync(_parser.ShouldInspectResponse, new PageWaitForResponseOptions { Timeout = (float)options.ScrollWait.TotalMilliseconds });
                await page.EvaluateAsync("window.scrollTo(0, document.body.scrollHeight)").ConfigureAwait(false);
                try
                {
                    await nextPage.ConfigureAwait(false);
                    // After the first matching reply, waiting for network idle lets any further
                    // replies from the same scroll join the list before the merge.
                    await page.WaitForLoadStateAsync(LoadState.NetworkIdle).ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    break;
                }

                posts = MergeParsed(await RepliesAsync().ConfigureAwait(false));
                progress?.Report(new CollectorProgress(handle, posts.Count, posts.Values.Sum(p => p.Media.Count)));
                // Only new post ids count, so a scroll that brings back only known posts ends the
                // loop.
                if (posts.Count == before)
                {
                    break;
                }
            }

            var articles = await page.Locator("article").AllAsync().ConfigureAwait(false);
            var domMedia = new Dictionary<string, List<CollectedMediaSnapshot>>(StringComparer.OrdinalIgnoreCase);
            foreach (var article in articles)
            {
                // The first status link in the article gives the post id from its last path
                // segment, so "/alice/status/123" gives "123". An article with no such link yields
                // null and is skipped.
                var link = await article.Locator("a[href*='/status/']").First.GetAttributeAsync("href").ConfigureAwait(false);
                var postId = link?[(link.LastIndexOf('/') + 1)..];
                if (!string.IsNullOrWhiteSpace(postId))
                {
                    var media = await _parser.ParseMediaAsync(article, cancellationToken).ConfigureAwait(false);
                    (domMedia.TryGetValue(postId, out var list) ? list : domMedia[postId] = []).AddRange(media);
                }
            }

            // The parses are awaited again, so the warnings cover every reply up to now, including
            // any that arrived after the last merge.
            var warnings = (await RepliesAsync().ConfigureAwait(false)).SelectMany(reply => reply.Warnings).ToList();
            var postRecords = new List<PostRecord>();
            var mediaRecords = new List<MediaItemRecord>();
            // Posts without a CreatedAt sort last.
            foreach (var post in posts.Values.OrderByDescending(p => p.CreatedAt ?? DateTimeOffset.MinValue))
            {
                // For each post, the media from responses come before the article media with the
                // same id, and both go through NormalizeForPost together.
                var media = MediaIdentity.NormalizeForPost(
                    post.Media.Concat(domMedia.GetValueOrDefault(post.PostId) ?? [])
                        .Select(snapshot => ToMediaItem(snapshot, post.PostId, handle)),
                    int.MaxValue);
                mediaRecords.AddRange(media);
                // HasMedia follows the normalized list, not the raw snapshots, and missing text
                // fields are stored as empty strings.
                postRecords.Add(new PostRecord
                {
                    PostId = post.PostId,
                    ScreenNameLower = handle.ToLowerInvariant(),
                    PostUrl = post.PostUrl ?? string.Empty,
                    CreatedAt = post.CreatedAt,
                    Text = post.Text ?? string.Empty,
                    IsPinned = post.IsPinned,
                    ReplyOrRepostHint = post.ReplyOrRepostHint ?? string.Empty,
                    MetricsText = post.MetricsText ?? string.Empty,
                    HasMedia = media.Count > 0,
                    RawText = post.RawText ?? string.Empty,
                    IsNew = true
                });
            }

            // The article count comes from the list read earlier; the time and tweet-text counts
            // are taken from the page as it is after scrolling.
            return new CollectorResult
            {
                ScreenName = handle,
                Posts = postRecords,
                MediaItems = mediaRecords,
                ArticleCount = articles.Count,
                TimeCount = await page.Locator("article time").CountAsync().ConfigureAwait(false),
                TweetTextCount = await page.Locator("[data-testid='tweetText']").CountAsync().ConfigureAwait(false),
                Warnings = warnings
            };
        }
        finally
        {
            // Detaching keeps this call's handler from adding parse tasks when the page is reused.
            page.Response -= OnResponse;
        }
    }

    /// <summary>
    /// Every post seen so far, by id. A post met in several replies keeps its first non-blank
    /// fields and all its media; media without a URL (objects that only looked like media) and
    /// media on no post are dropped.
    /// </summary>
    private static Dictionary<string, CollectedPostSnapshot> MergeParsed(IEnumerable<CollectedResponseSnapshot> replies)
    {
        // Post ids match case-insensitively.
        var posts = new Dictionary<string, CollectedPostSnapshot>(StringComparer.OrdinalIgnoreCase);
        foreach (var snapshot in replies)
        {
            foreach (var post in snapshot.Posts)
            {
                // This URL filter is lazy and is run in whichever branch uses it.
                var media = post.Media.Where(m => !string.IsNullOrWhiteSpace(m.Url));
                // Only CreatedAt, Text, IsPinned and Media are combined, and every other field
                // stays as first seen. For example, post 1 seen first with blank text and one
                // image, then with "hi" and another image, ends with "hi" and both images.
                // Duplicate media are not removed here.
                posts[post.PostId] = posts.TryGetValue(post.PostId, out var known)
                    ? known with
                    {
                        CreatedAt = known.CreatedAt ?? post.CreatedAt,
                        Text = string.IsNullOrWhiteSpace(known.Text) ? post.Text : known.Text,
                        IsPinned = known.IsPinned || post.IsPinned,
                        Media = known.Media.Concat(media).ToArray()
                    }
                    : post with { Media = media.ToArray() };
            }
        }

        return posts;
    }

    /// <summary>
    /// A snapshot becomes Video or Image, never Unknown. ArtistId is not set, so it keeps its empty
    /// default.
    /// </summary>
    private static MediaItemRecord ToMediaItem(CollectedMediaSnapshot media, string postId, string screenName) => new()
    {
        MediaId = media.MediaId,
        PostId = postId,
        ScreenNameLower = screenName.ToLowerInvariant(),
        MediaType = media.IsVideo ? MediaType.Video : MediaType.Image,
        MediaKey = media.MediaKey,
        MediaUrl = media.Url,
        ThumbnailUrl = media.ThumbnailUrl,
        AltText = media.AltText,
        IsNew = true
    };
}

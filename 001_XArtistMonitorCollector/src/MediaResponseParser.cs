/*
 * Turns network responses and rendered post articles seen through Playwright into post and media
 * snapshots. ParseResponseAsync screens a response with ShouldInspectResponse, reads and
 * size-checks the body, and parses it as JSON. Visit then walks the tree, recognising post-like
 * and media-like objects and recording them in a ResponseExtractionState created for that call.
 * Media found under a post object is attached to that post by id, and media with no enclosing post
 * goes to an orphan list. Posts are merged by id, normalised, sorted newest first and deduplicated
 * by a URL-and-type fingerprint. ParseMediaAsync reads image and video sources from a DOM article
 * instead, using the same id, fingerprint and normalisation helpers.
 */
using System.Globalization;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Playwright;

namespace XArtistMonitor.Collector;

public sealed class MediaResponseParser
{
    /// <summary>
    /// Measured in UTF-16 characters after the whole body has been read, so it limits parsing work,
    /// not download size. Longer bodies are dropped with a warning.
    /// </summary>
    private const int MaxResponseBodyLength = 4_000_000;
    /// <summary>
    /// Elements nested deeper than this below the root are skipped without a warning, so posts or
    /// media buried that deep are lost instead of deepening the recursion.
    /// </summary>
    private const int MaxTraversalDepth = 32;

    /// <summary>
    /// Gate for ParseResponseAsync: error statuses and hosts outside X are rejected first, then a
    /// JSON-like content type or a known API-like URL fragment is enough to accept.
    /// </summary>
    public bool ShouldInspectResponse(IResponse response)
    {
        if (response is null || response.Status >= 400)
        {
            return false;
        }

        if (!IsXHost(response.Url))
        {
            return false;
        }

        // IsJsonContentType also accepts javascript and text/plain types, so loosely labelled API
        // bodies still pass.
        var contentType = GetHeader(response, "content-type");
        if (!string.IsNullOrWhiteSpace(contentType) && IsJsonContentType(contentType))
        {
            return true;
        }

        // Fallback when the content type is missing or not JSON-like. The checks are
        // case-insensitive substrings, so an X URL containing "/graphql/" passes even with an HTML
        // content type; LooksLikeJson later filters such bodies.
        return ContainsAny(
            response.Url,
            "/graphql/",
            "timeline",
            "UserTweets",
            "TweetDetail",
            "UserByScreenName",
            "SearchTimeline",
            "/api/");
    }

    /// <summary>
    /// Read and parse failures never escape; each becomes a warning string on the returned
    /// snapshot. Each early exit carries the Url and, apart from the skipped case, the content
    /// type, and leaves Posts and Media at their record defaults.
    /// </summary>
    public async Task<CollectedResponseSnapshot> ParseResponseAsync(
        IResponse response,
        CancellationToken cancellationToken = default)
    {
        var warnings = new List<string>();
        // Skipped responses return only the Url, with no content type and no warning.
        if (!ShouldInspectResponse(response))
        {
            return new CollectedResponseSnapshot
            {
                Url = response.Url
            };
        }

        string body;
        try
        {
            body = await response.TextAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            warnings.Add($"response_body_read_failed: {exception.Message}");
            return new CollectedResponseSnapshot
            {
                Url = response.Url,
                ContentType = GetHeader(response, "content-type"),
                Warnings = warnings
            };
        }

        // Blank bodies are not treated as errors: no warning is added.
        if (string.IsNullOrWhiteSpace(body))
        {
            return new CollectedResponseSnapshot
            {
                Url = response.Url,
                ContentType = GetHeader(response, "content-type")
            };
        }

        if (body.Length > MaxResponseBodyLength)
        {
            warnings.Add($"response_body_too_large:{body.Length}");
            return new CollectedResponseSnapshot
            {
                Url = response.Url,
                ContentType = GetHeader(response, "content-type"),
                Warnings = warnings
            };
        }

        // Only the first non-whitespace character is checked, so an HTML page is skipped quietly,
        // while malformed text that starts with a brace still reaches the parser and ends in
        // json_parse_failed.
        if (!LooksLikeJson(body))
        {
            return new CollectedResponseSnapshot
            {
                Url = response.Url,
                ContentType = GetHeader(response, "content-type")
            };
        }

        try
        {
            // Trailing commas and comments are tolerated. The document is disposed at the end of
            // the try block, so every value kept in the snapshots is copied out as a string before
            // then.
            using var document = JsonDocument.Parse(
                body,
                new JsonDocumentOptions
                {
                    AllowTrailingCommas = true,
                    CommentHandling = JsonCommentHandling.Skip
                });

            // A fresh state for each response means posts are merged only within one response,
            // never across responses.
            var state = new ResponseExtractionState();
            Visit(document.RootElement, state, currentPostId: null, depth: 0, sourceUrl: response.Url);

            // Newest first; posts with no parsed CreatedAt sort last through MinValue. Ties are
            // broken by PostId as text, so "9" comes after "10".
            var posts = state.Posts.Values
                .Select(NormalizePostSnapshot)
                .OrderByDescending(item => item.CreatedAt ?? DateTimeOffset.MinValue)
                .ThenBy(item => item.PostId, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // Post media come before orphan media in the concatenation and DistinctBy keeps the
            // first occurrence, so an orphan sharing a fingerprint with a post's media is dropped.
            var media = state.Posts.Values
                .SelectMany(post => post.Media)
                .Concat(state.OrphanMedia)
                .DistinctBy(ComputeMediaFingerprint)
                .Select(NormalizeMediaSnapshot)
                .ToArray();

            warnings.AddRange(state.Warnings);
            return new CollectedResponseSnapshot
            {
                Url = response.Url,
                ContentType = GetHeader(response, "content-type"),
                Posts = posts,
                Media = media,
                Warnings = warnings
            };
        }
        catch (JsonException exception)
        {
            warnings.Add($"json_parse_failed: {exception.Message}");
            return new CollectedResponseSnapshot
            {
                Url = response.Url,
                ContentType = GetHeader(response, "content-type"),
                Warnings = warnings
            };
        }
        catch (Exception exception)
        {
            // Any other failure during traversal, sorting or normalisation is also turned into a
            // warning instead of propagating.
            warnings.Add($"response_parse_failed: {exception.Message}");
            return new CollectedResponseSnapshot
            {
                Url = response.Url,
                ContentType = GetHeader(response, "content-type"),
                Warnings = warnings
            };
        }
    }

    /// <summary>
    /// Scrapes one rendered article. Feed images are kept unless they are profile pictures, video
    /// sources are added with the first image as their thumbnail, and the result is deduplicated.
    /// MediaId is built without a post id, so the same URL in two articles gets the same id.
    /// </summary>
    public async Task<IReadOnlyList<CollectedMediaSnapshot>> ParseMediaAsync(
        ILocator article,
        CancellationToken cancellationToken = default)
    {
        var media = new List<CollectedMediaSnapshot>();
        var imageCandidates = new List<CollectedMediaSnapshot>();
        // Substring match on the src attribute; each attribute read below is a separate round trip
        // to the page.
        var images = await article.Locator("img[src*='pbs.twimg.com/media/']").AllAsync().ConfigureAwait(false);

        foreach (var image in images)
        {
            var src = await image.GetAttributeAsync("src").ConfigureAwait(false);
            var alt = await image.GetAttributeAsync("alt").ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(src) || IsProfileImageUrl(src))
            {
                continue;
            }

            var snapshot = CreateDomMediaSnapshot(
                url: src,
                thumbnailUrl: src,
                mediaType: "photo",
                isVideo: false,
                altText: alt,
                mediaKey: null,
                width: null,
                height: null,
                durationMs: null);
            // Kept in a separate list only to supply a thumbnail for videos found afterwards.
            imageCandidates.Add(snapshot);
            media.Add(snapshot);
        }

        // The three selectors overlap, so the same source element can match more than one;
        // repeated URLs collapse in the final DistinctBy.
        var videoSources = await article.Locator(
                "video source[src], div[data-testid='videoPlayer'] source[src], div[data-testid='videoPlayer'] video source[src]")
            .AllAsync()
            .ConfigureAwait(false);

        foreach (var videoSource in videoSources)
        {
            var src = await videoSource.GetAttributeAsync("src").ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(src))
            {
                continue;
            }

            // Thumbnail is the first image's ThumbnailUrl, which equals its src, or the video src
            // itself when the article has no image.
            var thumbnailUrl = imageCandidates.FirstOrDefault()?.ThumbnailUrl ?? imageCandidates.FirstOrDefault()?.Url ?? src;
            // GuessMediaType returns the explicit "video" here, because that type is recognised
            // before any URL check.
            media.Add(CreateDomMediaSnapshot(
                url: src,
                thumbnailUrl: thumbnailUrl,
                mediaType: GuessMediaType(src, "video", true),
                isVideo: true,
                altText: null,
                mediaKey: null,
                width: null,
                height: null,
                durationMs: null));
        }

        // The fingerprint prefers ThumbnailUrl, so two video sources that share the first image as
        // thumbnail give the same fingerprint and only the first is kept, while an image and a
        // video sharing that URL differ by type and both stay.
        return media.DistinctBy(ComputeMediaFingerprint).ToArray();
    }

    /// <summary>
    /// Depth-first walk. An object recognised as a post passes its id down to all descendants, so
    /// media anywhere beneath it attaches to the nearest enclosing post until a nested post's own
    /// id takes over. Arrays pass the current id through unchanged, and primitive values end the
    /// walk.
    /// </summary>
    private static void Visit(
        JsonElement element,
        ResponseExtractionState state,
        string? currentPostId,
        int depth,
        string? sourceUrl)
    {
        // With a limit of 32, elements at depth 33 or more are ignored together with their whole
        // subtrees.
        if (depth > MaxTraversalDepth)
        {
            return;
        }

        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                var nextPostId = currentPostId;
                // One object can qualify both as a post and as media, so both checks run on it.
                if (TryCollectTweetLikeObject(element, sourceUrl, out var postSnapshot))
                {
                    nextPostId = postSnapshot.PostId;
                    AddOrMergePost(state, postSnapshot);
                }

                // The media id includes nextPostId, so the same media under two posts gets two
                // different ids.
                if (TryCollectMediaObject(element, nextPostId, sourceUrl, out var mediaSnapshot))
                {
                    if (!string.IsNullOrWhiteSpace(nextPostId))
                    {
                        AttachMediaToPost(state, nextPostId, mediaSnapshot);
                    }
                    else
                    {
                        // Orphan media reach the response's Media list but belong to no post.
                        state.OrphanMedia.Add(mediaSnapshot);
                    }
                }

                foreach (var property in element.EnumerateObject())
                {
                    Visit(property.Value, state, nextPostId, depth + 1, sourceUrl);
                }

                break;
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                {
                    Visit(item, state, currentPostId, depth + 1, sourceUrl);
                }

                break;
        }
    }

    /// <summary>
    /// Builds a post from a tweet-like object, reading each field from its legacy block first and
    /// from the object itself second. It fails only when the object is not tweet-like or has no id
    /// under rest_id, id_str or id.
    /// </summary>
    private static bool TryCollectTweetLikeObject(
        JsonElement element,
        string? sourceUrl,
        out CollectedPostSnapshot? postSnapshot)
    {
        postSnapshot = null;
        if (!IsTweetLikeObject(element))
        {
            return false;
        }

        // Numeric ids are returned as their raw JSON text by TryGetString, so long ids keep every
        // digit.
        var restId = GetFirstString(element, "rest_id", "id_str", "id");
        if (string.IsNullOrWhiteSpace(restId))
        {
            return false;
        }

        // Without a legacy block this is a default element whose ValueKind is Undefined;
        // GetFirstString and HasAnyProperty return nothing for it instead of throwing.
        var legacy = TryGetProperty(element, "legacy", out var legacyElement)
            ? legacyElement
            : default;

        // Long-form note text is read only when no full_text or text value is present.
        var text = FirstNonEmpty(
            GetFirstString(legacy, "full_text"),
            GetFirstString(element, "full_text"),
            GetFirstString(legacy, "text"),
            GetFirstString(element, "text"),
            GetNoteTweetText(element));

        var createdAt = ParseTwitterTimestamp(
            FirstNonEmpty(
                GetFirstString(legacy, "created_at"),
                GetFirstString(element, "created_at")));

        // Pinned when is_pinned is truthy or a social context contains either label. For a context
        // held as an object, ContainsText searches its raw JSON, so a label nested anywhere inside
        // counts.
        var isPinned = GetBoolean(element, "is_pinned") ||
                       ContainsText(element, "socialContext", "Pinned") ||
                       ContainsText(element, "social_context", "Pinned") ||
                       ContainsText(element, "socialContext", "固定") ||
                       ContainsText(element, "social_context", "固定");

        // Media starts empty; Visit reaches child media objects after this post has been stored
        // and attaches them through AttachMediaToPost.
        postSnapshot = new CollectedPostSnapshot
        {
            PostId = restId,
            PostUrl = BuildPostUrl(restId),
            CreatedAt = createdAt,
            Text = text,
            IsPinned = isPinned,
            ReplyOrRepostHint = GetReplyHint(element, legacy),
            MetricsText = GetMetricsText(element, legacy),
            RawText = text ?? GetFirstString(legacy, "full_text") ?? GetFirstString(element, "full_text"),
            Media = []
        };

        return true;
    }

    /// <summary>
    /// Builds a media snapshot. The type comes from an explicit "type", then video_info, then URL
    /// heuristics. Videos and GIFs use the highest-bitrate MP4 variant as Url and the still image
    /// as thumbnail. Profile images are rejected.
    /// </summary>
    private static bool TryCollectMediaObject(
        JsonElement element,
        string? postId,
        string? sourceUrl,
        out CollectedMediaSnapshot? mediaSnapshot)
    {
        mediaSnapshot = null;
        if (!IsMediaLikeObject(element))
        {
            return false;
        }

        var mediaUrl = GetFirstString(element, "media_url_https", "media_url");
        var mediaType = GuessMediaType(
            mediaUrl,
            GetFirstString(element, "type"),
            HasVideoInfo(element));
        var bestMediaUrl = GetBestMediaUrl(element, mediaUrl, mediaType);
        var thumbnailUrl = GetThumbnailUrl(element, bestMediaUrl);
        // All three URLs are checked, so a profile picture reached through any of them is left
        // out.
        if (IsProfileImageUrl(mediaUrl) || IsProfileImageUrl(bestMediaUrl) || IsProfileImageUrl(thumbnailUrl))
        {
            return false;
        }

        var altText = GetFirstString(element, "ext_alt_text", "alt_text");
        var (width, height) = GetDimensions(element);
        var durationMs = GetDurationMs(element);
        var isVideo = string.Equals(mediaType, "video", StringComparison.OrdinalIgnoreCase) ||
                      string.Equals(mediaType, "animated_gif", StringComparison.OrdinalIgnoreCase) ||
                      HasVideoInfo(element);

        // VideoPreviewDetected is also true for a photo whose thumbnail differs from its Url. Url
        // becomes empty when neither a best URL nor a thumbnail exists, as for an object holding
        // only media_key.
        mediaSnapshot = new CollectedMediaSnapshot
        {
            MediaId = CreateMediaId(postId, bestMediaUrl, thumbnailUrl, mediaType),
            MediaKey = GetFirstString(element, "media_key", "media_id_string"),
            Url = bestMediaUrl ?? thumbnailUrl ?? string.Empty,
            Type = mediaType,
            AltText = altText,
            ThumbnailUrl = thumbnailUrl,
            IsVideo = isVideo,
            VideoPreviewDetected = isVideo || (!string.IsNullOrWhiteSpace(thumbnailUrl) &&
                                               !string.Equals(bestMediaUrl, thumbnailUrl, StringComparison.OrdinalIgnoreCase)),
            Width = width,
            Height = height,
            DurationMs = durationMs,
            RawJson = CreateCompactMediaJson(element, bestMediaUrl, thumbnailUrl, mediaType, altText, width, height, durationMs)
        };
        return true;
    }

    /// <summary>
    /// Posts are keyed case-insensitively; for a repeated id, values already stored take priority
    /// and MergePost fills only the gaps.
    /// </summary>
    private static void AddOrMergePost(ResponseExtractionState state, CollectedPostSnapshot candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate.PostId))
        {
            return;
        }

        if (state.Posts.TryGetValue(candidate.PostId, out var existing))
        {
            state.Posts[candidate.PostId] = MergePost(existing, candidate);
        }
        else
        {
            state.Posts[candidate.PostId] = candidate;
        }
    }

    /// <summary>
    /// Falls back to a bare post carrying only id and URL when the id has no entry yet. Duplicate
    /// media may collect here; NormalizePostSnapshot removes them later.
    /// </summary>
    private static void AttachMediaToPost(
        ResponseExtractionState state,
        string postId,
        CollectedMediaSnapshot candidate)
    {
        if (!state.Posts.TryGetValue(postId, out var post))
        {
            post = new CollectedPostSnapshot
            {
                PostId = postId,
                PostUrl = BuildPostUrl(postId),
                Media = []
            };
        }

        var media = post.Media.ToList();
        media.Add(candidate);
        // Records are replaced rather than edited in place, so the dictionary entry must be
        // overwritten with the new copy.
        state.Posts[postId] = post with
        {
            Media = media
        };
    }

    /// <summary>
    /// Existing non-blank values win and the candidate fills blanks; IsPinned is OR-ed and media is
    /// the fingerprint-deduplicated union. For example, an existing blank Text with a candidate
    /// Text of "hi" merges to "hi".
    /// </summary>
    private static CollectedPostSnapshot MergePost(CollectedPostSnapshot existing, CollectedPostSnapshot candidate)
    {
        var mergedMedia = existing.Media
            .Concat(candidate.Media)
            .DistinctBy(ComputeMediaFingerprint)
            .ToArray();

        return existing with
        {
            PostUrl = Choose(existing.PostUrl, candidate.PostUrl) ?? BuildPostUrl(candidate.PostId),
            CreatedAt = existing.CreatedAt ?? candidate.CreatedAt,
            Text = Choose(existing.Text, candidate.Text),
            IsPinned = existing.IsPinned || candidate.IsPinned,
            ReplyOrRepostHint = Choose(existing.ReplyOrRepostHint, candidate.ReplyOrRepostHint),
            MetricsText = Choose(existing.MetricsText, candidate.MetricsText),
            RawText = Choose(existing.RawText, candidate.RawText),
            Media = mergedMedia
        };
    }

    private static CollectedMediaSnapshot NormalizeMediaSnapshot(CollectedMediaSnapshot media)
    {
        return media with
        {
            Url = NormalizeMediaUrl(media.Url) ?? media.Url,
            ThumbnailUrl = NormalizeMediaUrl(media.ThumbnailUrl) ?? media.ThumbnailUrl,
            MediaKey = NormalizeMediaKey(media.MediaKey) ?? media.MediaKey,
            Type = NormalizeMediaType(media.Type)
        };
    }

    /// <summary>
    /// Deduplication runs before normalisation, but the fingerprint normalises URLs itself, so
    /// copies differing only in query string still collapse.
    /// </summary>
    private static CollectedPostSnapshot NormalizePostSnapshot(CollectedPostSnapshot post)
    {
        return post with
        {
            PostUrl = string.IsNullOrWhiteSpace(post.PostUrl) ? BuildPostUrl(post.PostId) : post.PostUrl,
            Media = post.Media
                .DistinctBy(ComputeMediaFingerprint)
                .Select(NormalizeMediaSnapshot)
                .ToArray()
        };
    }

    /// <summary>
    /// Any object carrying one of these keys is treated as a post, including wrappers holding
    /// "tweet_results". Such wrappers are only kept if they also carry an id. A user object, such
    /// as a post's author, carries a legacy block and an id too, and is no post.
    /// </summary>
    private static bool IsTweetLikeObject(JsonElement element)
    {
        // The __typename test ignores case, and the screen_name test passes only for a non-blank
        // value. {"rest_id":"2","legacy":{"screen_name":"a"}} is rejected, while the same object
        // with a full_text in legacy instead would pass.
        return element.ValueKind == JsonValueKind.Object &&
               !string.Equals(GetFirstString(element, "__typename"), "User", StringComparison.OrdinalIgnoreCase) &&
               !TryGetString(element, out _, "legacy", "screen_name") &&
               HasAnyProperty(
                   element,
                   "legacy",
                   "full_text",
                   "created_at",
                   "tweet_results",
                   "quoted_status_result",
                   "retweeted_status_result",
                   "note_tweet");
    }

    /// <summary>
    /// A "type" key alone does not qualify: timeline instructions and context objects carry one
    /// too, and are no media.
    /// </summary>
    private static bool IsMediaLikeObject(JsonElement element)
    {
        // An object holding only media_key or media_id_string qualifies too, even without any URL.
        return element.ValueKind == JsonValueKind.Object &&
               HasAnyProperty(
                   element,
                   "media_url_https",
                   "media_url",
                   "video_info",
                   "media_key",
                   "media_id_string");
    }

    /// <summary>
    /// Case-insensitive substring test; blank values are not profile images.
    /// </summary>
    private static bool IsProfileImageUrl(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               value.Contains("/profile_images/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Presence only: a key whose value is JSON null still counts. Replies, retweets and quotes all
    /// get the same single label.
    /// </summary>
    private static string? GetReplyHint(JsonElement element, JsonElement legacy)
    {
        if (HasAnyProperty(
                element,
                "retweeted_status_result",
                "retweeted_status",
                "quoted_status_result",
                "quoted_status",
                "in_reply_to_status_id_str",
                "in_reply_to_status_id"))
        {
            return "reply_or_repost";
        }

        if (legacy.ValueKind == JsonValueKind.Object &&
            HasAnyProperty(
                legacy,
                "retweeted_status_id_str",
                "quoted_status_id_str",
                "in_reply_to_status_id_str",
                "in_reply_to_status_id"))
        {
            return "reply_or_repost";
        }

        return null;
    }

    /// <summary>
    /// Returns one unlabelled count: retweets, then likes, then replies, top level before legacy.
    /// With legacy {"retweet_count":0,"favorite_count":5} the result is "0", because "0" is not
    /// blank.
    /// </summary>
    private static string? GetMetricsText(JsonElement element, JsonElement legacy)
    {
        foreach (var scope in new[] { element, legacy })
        {
            if (scope.ValueKind == JsonValueKind.Object)
            {
                var metrics = FirstNonEmpty(
                    GetFirstString(scope, "retweet_count"),
                    GetFirstString(scope, "favorite_count"),
                    GetFirstString(scope, "reply_count"));

                if (!string.IsNullOrWhiteSpace(metrics))
                {
                    return metrics;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Reads note_tweet.note_tweet_results.result.text.
    /// </summary>
    private static string? GetNoteTweetText(JsonElement element)
    {
        return TryGetProperty(element, "note_tweet", out var noteTweet) &&
               TryGetString(noteTweet, out var text, "note_tweet_results", "result", "text")
            ? text
            : null;
    }

    /// <summary>
    /// Order of precedence: a recognised explicit type, then video_info, then URL clues, then
    /// "photo". An explicit " Video " gives "video"; an unrecognised explicit type such as "image"
    /// falls through to the later checks.
    /// </summary>
    private static string GuessMediaType(string? url, string? explicitType = null, bool hasVideoInfo = false)
    {
        if (!string.IsNullOrWhiteSpace(explicitType))
        {
            var normalized = explicitType.Trim().ToLowerInvariant();
            if (normalized is "photo" or "video" or "animated_gif")
            {
                return normalized;
            }
        }

        if (hasVideoInfo)
        {
            return "video";
        }

        if (!string.IsNullOrWhiteSpace(url))
        {
            var normalized = url.ToLowerInvariant();
            // Any URL containing "video" anywhere, not only in its extension, counts as a video.
            if (normalized.EndsWith(".mp4") || normalized.Contains("video"))
            {
                return "video";
            }

            if (normalized.EndsWith(".gif"))
            {
                return "animated_gif";
            }
        }

        return "photo";
    }

    /// <summary>
    /// Falls back to mediaUrl when no usable video variant exists, so a video can still carry its
    /// still image as Url.
    /// </summary>
    private static string? GetBestMediaUrl(JsonElement element, string? mediaUrl, string mediaType)
    {
        if (string.Equals(mediaType, "video", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(mediaType, "animated_gif", StringComparison.OrdinalIgnoreCase) ||
            HasVideoInfo(element))
        {
            var bestVideoUrl = GetBestVideoVariantUrl(element);
            if (!string.IsNullOrWhiteSpace(bestVideoUrl))
            {
                return bestVideoUrl;
            }
        }

        return mediaUrl;
    }

    /// <summary>
    /// Variants without a url or with a non-MP4 content type, such as an HLS playlist, are skipped;
    /// a missing content_type is accepted. A missing bitrate counts as 0, and ties go to the later
    /// variant because of &gt;=. With MP4 bitrates 832000 and 2176000, the second URL wins.
    /// </summary>
    private static string? GetBestVideoVariantUrl(JsonElement element)
    {
        if (!TryGetProperty(element, "video_info", out var videoInfo) ||
            !TryGetProperty(videoInfo, "variants", out var variants) ||
            variants.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        string? bestUrl = null;
        var bestBitrate = -1;

        foreach (var variant in variants.EnumerateArray())
        {
            if (!TryGetString(variant, out var url, "url"))
            {
                continue;
            }

            var contentType = GetFirstString(variant, "content_type");
            if (!string.IsNullOrWhiteSpace(contentType) &&
                !contentType.Contains("mp4", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var bitrate = 0;
            if (TryGetInt32(variant, out var parsedBitrate, "bitrate"))
            {
                bitrate = parsedBitrate;
            }

            if (bestUrl is null || bitrate >= bestBitrate)
            {
                bestUrl = url;
                bestBitrate = bitrate;
            }
        }

        return bestUrl;
    }

    /// <summary>
    /// Presence only; a null video_info still counts.
    /// </summary>
    private static bool HasVideoInfo(JsonElement element)
    {
        return TryGetProperty(element, "video_info", out _);
    }

    /// <summary>
    /// The still image is preferred, so for videos the thumbnail differs from the chosen Url.
    /// </summary>
    private static string? GetThumbnailUrl(JsonElement element, string? fallbackUrl)
    {
        if (TryGetString(element, out var thumb, "media_url_https") && !string.IsNullOrWhiteSpace(thumb))
        {
            return thumb;
        }

        if (TryGetString(element, out thumb, "media_url") && !string.IsNullOrWhiteSpace(thumb))
        {
            return thumb;
        }

        return fallbackUrl;
    }

    /// <summary>
    /// original_info wins, then sizes in the order large, medium, small, thumb. A pair with only
    /// one side set is returned as is: original_info {"width":1200} gives (1200, null).
    /// </summary>
    private static (int? Width, int? Height) GetDimensions(JsonElement element)
    {
        if (TryGetProperty(element, "original_info", out var originalInfo))
        {
            var width = TryGetInt32(originalInfo, out var parsedWidth, "width") ? parsedWidth : (int?)null;
            var height = TryGetInt32(originalInfo, out var parsedHeight, "height") ? parsedHeight : (int?)null;
            if (width.HasValue || height.HasValue)
            {
                return (width, height);
            }
        }

        if (TryGetProperty(element, "sizes", out var sizes))
        {
            foreach (var key in new[] { "large", "medium", "small", "thumb" })
            {
                if (!TryGetProperty(sizes, key, out var size))
                {
                    continue;
                }

                var width = TryGetInt32(size, out var parsedWidth, "w") ? parsedWidth : (int?)null;
                var height = TryGetInt32(size, out var parsedHeight, "h") ? parsedHeight : (int?)null;
                if (width.HasValue || height.HasValue)
                {
                    return (width, height);
                }
            }
        }

        return (null, null);
    }

    /// <summary>
    /// Only video_info.duration_millis is read; values that do not fit an int give null.
    /// </summary>
    private static int? GetDurationMs(JsonElement element)
    {
        if (!TryGetProperty(element, "video_info", out var videoInfo))
        {
            return null;
        }

        return TryGetInt32(videoInfo, out var duration, "duration_millis") ? duration : null;
    }

    /// <summary>
    /// Compact summary stored as RawJson. Its type is the raw "type" property, not the normalised
    /// one, and its mediaKey comes only from media_key, unlike MediaKey, which also accepts
    /// media_id_string. Null members are serialised.
    /// </summary>
    private static string CreateCompactMediaJson(
        JsonElement element,
        string? url,
        string? thumbnailUrl,
        string mediaType,
        string? altText,
        int? width,
        int? height,
        int? durationMs)
    {
        var payload = new
        {
            mediaKey = GetFirstString(element, "media_key"),
            type = GetFirstString(element, "type") ?? mediaType,
            url,
            thumbnailUrl,
            altText,
            width,
            height,
            durationMs,
            source = "x-network"
        };

        return JsonSerializer.Serialize(payload);
    }

    /// <summary>
    /// DOM-built media has no RawJson, and VideoPreviewDetected simply mirrors isVideo.
    /// </summary>
    private static CollectedMediaSnapshot CreateDomMediaSnapshot(
        string url,
        string thumbnailUrl,
        string mediaType,
        bool isVideo,
        string? altText,
        string? mediaKey,
        int? width,
        int? height,
        int? durationMs)
    {
        return new CollectedMediaSnapshot
        {
            MediaId = CreateMediaId(null, url, thumbnailUrl, mediaType),
            MediaKey = mediaKey,
            Url = url,
            Type = mediaType,
            AltText = altText,
            ThumbnailUrl = thumbnailUrl,
            IsVideo = isVideo,
            VideoPreviewDetected = isVideo,
            Width = width,
            Height = height,
            DurationMs = durationMs
        };
    }

    /// <summary>
    /// SHA-256 over "postId|url|thumbnail|type" after normalisation, as 64 lowercase hex
    /// characters. Because queries are stripped first, URLs differing only in query give the same
    /// id; a null postId leaves the seed starting with "|".
    /// </summary>
    private static string CreateMediaId(string? postId, string? url, string? thumbnailUrl, string mediaType)
    {
        var seed = string.Join(
            "|",
            postId ?? string.Empty,
            NormalizeMediaUrl(url) ?? string.Empty,
            NormalizeMediaUrl(thumbnailUrl) ?? string.Empty,
            NormalizeMediaType(mediaType));
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(seed));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Post id is left out, so the same image under two posts collapses in the response-wide media
    /// list. Entries with no URLs all get "|photo" and collapse to one.
    /// </summary>
    private static string ComputeMediaFingerprint(CollectedMediaSnapshot media)
    {
        return string.Join(
            "|",
            NormalizeMediaUrl(media.ThumbnailUrl) ?? NormalizeMediaUrl(media.Url) ?? string.Empty,
            NormalizeMediaType(media.Type));
    }

    /// <summary>
    /// Blank gives "photo" and "gif" maps to "animated_gif"; any other value is passed through
    /// trimmed and lower-cased.
    /// </summary>
    private static string NormalizeMediaType(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "photo";
        }

        var normalized = value.Trim().ToLowerInvariant();
        return normalized switch
        {
            "video" => "video",
            "animated_gif" => "animated_gif",
            "gif" => "animated_gif",
            "photo" => "photo",
            _ => normalized
        };
    }

    private static string? NormalizeMediaKey(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? null
            : value.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Relative or unparsable values are only trimmed. Absolute URLs lose query and fragment and
    /// are rebuilt by UriBuilder, which can also change their text form, for example dropping a
    /// default port.
    /// </summary>
    private static string? NormalizeMediaUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            return value.Trim();
        }

        var builder = new UriBuilder(uri)
        {
            Query = string.Empty,
            Fragment = string.Empty
        };

        return builder.Uri.AbsoluteUri;
    }

    /// <summary>
    /// Uses the generic status path, so no author name is needed.
    /// </summary>
    private static string BuildPostUrl(string postId) => $"https://x.com/i/web/status/{postId}";

    /// <summary>
    /// Tries the exact, lower-case and upper-case spellings in turn; a mixed-case key that matches
    /// none of them is not found.
    /// </summary>
    private static string? GetHeader(IResponse response, string headerName)
    {
        if (response.Headers.TryGetValue(headerName, out var value))
        {
            return value;
        }

        var lower = headerName.ToLowerInvariant();
        if (response.Headers.TryGetValue(lower, out value))
        {
            return value;
        }

        var upper = headerName.ToUpperInvariant();
        return response.Headers.TryGetValue(upper, out value) ? value : null;
    }

    private static bool IsJsonContentType(string value)
    {
        return value.Contains("json", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("javascript", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("text/plain", StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksLikeJson(string value)
    {
        var trimmed = value.TrimStart();
        return trimmed.StartsWith('{') || trimmed.StartsWith('[');
    }

    /// <summary>
    /// Substring match on the host, so subdomains pass, as does any other host whose name contains
    /// either string. Unparsable URLs are rejected.
    /// </summary>
    private static bool IsXHost(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
               (uri.Host.Contains("x.com", StringComparison.OrdinalIgnoreCase) ||
                uri.Host.Contains("twitter.com", StringComparison.OrdinalIgnoreCase));
    }

    private static bool ContainsAny(string value, params string[] patterns)
    {
        return patterns.Any(pattern => value.Contains(pattern, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Presence only: a property whose value is JSON null still counts. Non-objects never match.
    /// </summary>
    private static bool HasAnyProperty(JsonElement element, params string[] propertyNames)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        foreach (var propertyName in propertyNames)
        {
            if (element.TryGetProperty(propertyName, out _))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// When the property holds an object or array, its raw JSON text is searched.
    /// </summary>
    private static bool ContainsText(JsonElement element, string propertyName, string text)
    {
        return TryGetString(element, out var value, propertyName) &&
               !string.IsNullOrWhiteSpace(value) &&
               value.Contains(text, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Existing non-blank wins; when both are blank the result is null, so whitespace-only values
    /// are turned into null.
    /// </summary>
    private static string? Choose(string? existing, string? candidate)
    {
        if (!string.IsNullOrWhiteSpace(existing))
        {
            return existing;
        }

        return !string.IsNullOrWhiteSpace(candidate) ? candidate : null;
    }

    private static string? FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
    }

    /// <summary>
    /// Each name is a single-level key, tried in order; only a non-blank value counts.
    /// </summary>
    private static string? GetFirstString(JsonElement element, params string[] propertyNames)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        foreach (var propertyName in propertyNames)
        {
            if (TryGetString(element, out var value, propertyName) && !string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Converts any value to text: numbers keep their raw JSON text, booleans become "True" or
    /// "False", and objects, arrays and null use GetRawText. A JSON null therefore yields the text
    /// "null", which counts as non-blank and makes this return true.
    /// </summary>
    private static bool TryGetString(JsonElement element, out string? value, params string[] propertyPath)
    {
        value = null;
        if (!TryGetElement(element, out var target, propertyPath))
        {
            return false;
        }

        value = target.ValueKind switch
        {
            JsonValueKind.String => target.GetString(),
            JsonValueKind.Number => target.ToString(),
            JsonValueKind.True => bool.TrueString,
            JsonValueKind.False => bool.FalseString,
            _ => target.GetRawText()
        };

        return !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Numbers must be integral and fit an int, so 3000000000 or 1.5 return false with value 0.
    /// Numeric strings are parsed with the invariant culture.
    /// </summary>
    private static bool TryGetInt32(JsonElement element, out int value, params string[] propertyPath)
    {
        value = 0;
        if (!TryGetElement(element, out var target, propertyPath))
        {
            return false;
        }

        if (target.ValueKind == JsonValueKind.Number && target.TryGetInt32(out value))
        {
            return true;
        }

        if (target.ValueKind == JsonValueKind.String &&
            int.TryParse(target.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// True for JSON true, strings bool.TryParse reads as true in any case, and non-zero integers;
    /// anything else, including absence, is false.
    /// </summary>
    private static bool GetBoolean(JsonElement element, string propertyName)
    {
        if (!TryGetElement(element, out var target, propertyName))
        {
            return false;
        }

        return target.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => bool.TryParse(target.GetString(), out var parsed) && parsed,
            JsonValueKind.Number => target.TryGetInt32(out var number) && number != 0,
            _ => false
        };
    }

    /// <summary>
    /// General parsing runs first, then the exact layout of weekday, month name, day, time, offset
    /// and year. Both assume UTC when no offset is given and return the value adjusted to offset
    /// zero; unparsable text gives null.
    /// </summary>
    private static DateTimeOffset? ParseTwitterTimestamp(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (DateTimeOffset.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var parsed))
        {
            return parsed;
        }

        if (DateTimeOffset.TryParseExact(
                value,
                "ddd MMM dd HH:mm:ss K yyyy",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out parsed))
        {
            return parsed;
        }

        return null;
    }

    /// <summary>
    /// Guards the non-object case, since JsonElement.TryGetProperty throws on non-objects,
    /// including default elements.
    /// </summary>
    private static bool TryGetProperty(JsonElement element, string propertyName, out JsonElement value)
    {
        value = default;
        if (element.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        return element.TryGetProperty(propertyName, out value);
    }

    /// <summary>
    /// Walks the path one key at a time and fails on the first non-object or missing key. An empty
    /// path returns the element itself; ["a","b"] on {"a":{"b":1}} yields 1.
    /// </summary>
    private static bool TryGetElement(JsonElement element, out JsonElement target, params string[] propertyPath)
    {
        target = default;
        var current = element;
        foreach (var segment in propertyPath)
        {
            if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(segment, out current))
            {
                return false;
            }
        }

        target = current;
        return true;
    }

    /// <summary>
    /// Mutable scratch state for one ParseResponseAsync call; it is discarded once the snapshot is
    /// built.
    /// </summary>
    private sealed class ResponseExtractionState
    {
        /// <summary>
        /// Case-insensitive keys, so ids differing only in case merge into one post.
        /// </summary>
        public Dictionary<string, CollectedPostSnapshot> Posts { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Media objects met outside any post-like ancestor.
        /// </summary>
        public List<CollectedMediaSnapshot> OrphanMedia { get; } = [];
        public List<string> Warnings { get; } = [];
    }
}

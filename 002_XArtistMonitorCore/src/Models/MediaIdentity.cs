/*
 * Reduces a set of media items to a limited number of distinct images for one post. Each item
 * becomes alias strings built from its key, its normalized URLs and its id. Items are visited from
 * highest to lowest source quality, and any item that shares an alias with one already kept is
 * dropped. URL normalization lowercases the host and drops the query and fragment. For twimg
 * /media/ paths it also drops the image extension, so different renditions of one image collide.
 */
using System.Linq;

namespace XArtistMonitor.Core.Models;

public static class MediaIdentity
{
    public const int MaximumMediaPerPost = 4;

    public static IReadOnlyList<MediaItemRecord> NormalizeForPost(
        IEnumerable<MediaItemRecord> media,
        int maximumCount = MaximumMediaPerPost)
    {
        ArgumentNullException.ThrowIfNull(media);
        var selected = new List<MediaItemRecord>();
        // Shared across items, so a later, lower-ranked item matching any alias of a kept one,
        // such as its thumbnail URL, is skipped.
        var seenAliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Prefer the richest representation of each visible X image before enforcing the post cap.
        foreach (var item in media.OrderByDescending(GetSourceQuality))
        {
            var aliases = GetAliases(item);
            if (aliases.Any(seenAliases.Contains))
            {
                continue;
            }

            selected.Add(item);
            foreach (var alias in aliases)
            {
                seenAliases.Add(alias);
            }

            // A zero or negative cap still keeps one item, and empty input returns an empty list.
            if (selected.Count >= Math.Max(1, maximumCount))
            {
                break;
            }
        }

        return selected;
    }

    public static IReadOnlyList<string> GetAliases(MediaItemRecord media)
    {
        ArgumentNullException.ThrowIfNull(media);
        return GetAliases(media.MediaKey, media.MediaUrl, media.ThumbnailUrl, media.MediaId);
    }

    public static IReadOnlyList<string> GetAliases(
        string? mediaKey,
        string? mediaUrl,
        string? thumbnailUrl,
        string? fallbackId = null)
    {
        var aliases = new List<string>(3);
        AddAlias(aliases, "key", NormalizeMediaKey(mediaKey));
        AddAlias(aliases, "url", NormalizeUrl(mediaUrl));
        // AddAlias ignores duplicates, so a thumbnail equal to the media URL adds no second alias.
        AddAlias(aliases, "url", NormalizeUrl(thumbnailUrl));
        AddAlias(aliases, "id", fallbackId?.Trim());
        return aliases;
    }

    public static string? NormalizeUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            // Relative or unparsable values are kept only trimmed, so they match only the same
            // text.
            return value.Trim();
        }

        var path = uri.AbsolutePath.TrimEnd('/');
        if (uri.Host.EndsWith("twimg.com", StringComparison.OrdinalIgnoreCase)
            && path.StartsWith("/media/", StringComparison.OrdinalIgnoreCase))
        {
            path = StripImageExtension(path);
        }

        var builder = new UriBuilder(uri)
        {
            Host = uri.Host.ToLowerInvariant(),
            Path = path,
            Query = string.Empty,
            Fragment = string.Empty
        };
        // The trailing slash is removed so that host-only URLs with and without one compare equal.
        return builder.Uri.AbsoluteUri.TrimEnd('/');
    }

    private static string? NormalizeMediaKey(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToLowerInvariant();

    private static void AddAlias(List<string> aliases, string kind, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        var alias = $"{kind}:{value}";
        if (!aliases.Contains(alias, StringComparer.OrdinalIgnoreCase))
        {
            aliases.Add(alias);
        }
    }

    private static string StripImageExtension(string path)
    {
        var extension = Path.GetExtension(path);
        if (!extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(".png", StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(".webp", StringComparison.OrdinalIgnoreCase))
        {
            return path;
        }

        return path[..^extension.Length];
    }

    private static int GetSourceQuality(MediaItemRecord media)
    {
        // Prefer a resolved media key, then path-based renditions with an extension, then URLs without a query.
        var quality = string.IsNullOrWhiteSpace(media.MediaKey) ? 0 : 4;
        // Ranks by the media URL, falling back to the thumbnail. A key adds 4, a twimg /media/
        // path with an extension adds 2, and no query adds 1. So a keyed .../media/abc.jpg scores
        // 7, and an unkeyed .../media/abc?format=jpg scores 0.
        var sourceUrl = string.IsNullOrWhiteSpace(media.MediaUrl) ? media.ThumbnailUrl : media.MediaUrl;
        if (!Uri.TryCreate(sourceUrl, UriKind.Absolute, out var uri))
        {
            return quality;
        }

        if (uri.Host.EndsWith("twimg.com", StringComparison.OrdinalIgnoreCase)
            && uri.AbsolutePath.StartsWith("/media/", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(Path.GetExtension(uri.AbsolutePath)))
        {
            quality += 2;
        }

        return string.IsNullOrWhiteSpace(uri.Query) ? quality + 1 : quality;
    }
}

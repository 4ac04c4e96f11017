/*
 * Tests MediaIdentity: deduplication of a post's media by shared aliases, the per-post cap, and
 * how keys and URLs are normalised into aliases.
 */
using XArtistMonitor.Core.Models;

namespace XArtistMonitor.Tests;

public class MediaIdentityTests
{
    [Fact]
    public void NormalizeForPost_DropsAliasesOfOnePictureAndKeepsTheRichest()
    {
        // Items a, b and c are the same picture, differing only in format query, file extension
        // and host case. b is kept because it alone also carries a MediaKey.
        var media = new[]
        {
            new MediaItemRecord { MediaId = "a", MediaUrl = "https://pbs.twimg.com/media/abc?format=jpg&name=small" },
            new MediaItemRecord { MediaId = "b", MediaUrl = "https://pbs.twimg.com/media/abc.jpg", MediaKey = "3_1" },
            new MediaItemRecord { MediaId = "c", ThumbnailUrl = "https://PBS.twimg.com/media/abc.png" },
            new MediaItemRecord { MediaId = "d", MediaUrl = "https://pbs.twimg.com/media/other.jpg" },
        };

        var selected = MediaIdentity.NormalizeForPost(media);

        Assert.Equal(new[] { "b", "d" }, selected.Select(m => m.MediaId));
    }

    [Fact]
    public void NormalizeForPost_CapsAtTheMaximumButKeepsOneForAZeroCap()
    {
        var media = Enumerable.Range(0, 6)
            .Select(i => new MediaItemRecord { MediaId = $"m{i}", MediaUrl = $"https://pbs.twimg.com/media/p{i}.jpg" })
            .ToArray();

        Assert.Equal(MediaIdentity.MaximumMediaPerPost, MediaIdentity.NormalizeForPost(media).Count);
        // A cap of zero still keeps one item instead of returning none.
        Assert.Single(MediaIdentity.NormalizeForPost(media, 0));
    }

    [Fact]
    public void GetAliases_MatchesKeysCaseInsensitivelyAndKeepsIdsApartFromUrls()
    {
        // Aliases carry key, url and id prefixes, so a bare id never matches a URL. The key is
        // trimmed and lowercased, and the URL loses its extension and query.
        Assert.Equal(
            new[] { "key:3_abc", "url:https://pbs.twimg.com/media/x", "id:x" },
            MediaIdentity.GetAliases(" 3_ABC ", "https://pbs.twimg.com/media/x.jpg?name=orig", "https://pbs.twimg.com/media/x", "x"));
        // Text that is not a URL is only trimmed.
        Assert.Equal("not a url", MediaIdentity.NormalizeUrl(" not a url "));
        // A URL's host is lowercased and its query string dropped, while the path keeps its
        // extension.
        Assert.Equal("https://video.twimg.com/v/clip.mp4", MediaIdentity.NormalizeUrl("https://Video.twimg.com/v/clip.mp4?tag=12"));
    }
}

// Stand-in for x.com, which can't be reached here: a small HTTPS server on 127.0.0.1 that answers
// from a JSON data file (accounts, users, their posts and media). It serves the home page (only to
// a signed-in session), a plain sign-in form that sets the session cookie, each user's page, and the
// UserTweets JSON that page loads a page at a time as it is scrolled. A browser reaches it with
// --host-resolver-rules="MAP x.com 127.0.0.1:PORT" --ignore-certificate-errors.
// Usage: dotnet XStandIn.dll PORT DATA_FILE   (PORT 0 picks a free port)
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace XStandIn;

public sealed record StandInData(IReadOnlyList<string> Accounts, IReadOnlyList<StandInUser> Users, int PageSize = 20);

public sealed record StandInUser(string ScreenName, string Name, IReadOnlyList<StandInPost> Posts);

public sealed record StandInPost(string Id, string Text, DateTimeOffset CreatedAt, IReadOnlyList<StandInMedia>? Media);

public sealed record StandInMedia(string Key, string Type, string Url, int? Width, int? Height, int? DurationMs, IReadOnlyList<StandInVariant>? Variants);

public sealed record StandInVariant(string Url, int? Bitrate, string ContentType);

public static class XStandInServer
{
    private const string SessionCookie = "auth_token";

    public static void Main(string[] args)
    {
        var app = Start(args);
        Console.WriteLine($"Listening on {string.Join(", ", app.Urls)}");
        app.WaitForShutdown();
    }

    /// <summary>
    /// Starts the server from its command line (port, data file) and returns it running.
    /// </summary>
    public static WebApplication Start(string[] args)
    {
        var port = int.Parse(args[0], CultureInfo.InvariantCulture);
        var data = JsonSerializer.Deserialize<StandInData>(File.ReadAllText(args[1]), JsonSerializerOptions.Web)!;
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(CreateCertificate())));
        var app = builder.Build();

        app.MapGet("/home", (HttpContext http) => IsSignedIn(http, data)
            ? Results.Content(Page("Home / X", """<nav><a data-testid="AppTabBar_Home_Link" href="/home">Home</a><div data-testid="SideNav_AccountSwitcher_Button">Account</div></nav>"""), "text/html")
            : Results.Redirect("/i/flow/login"));
        app.MapGet("/i/flow/login", () => Results.Content(LoginPage(null), "text/html"));
        // Sign-in here takes only an account name listed in the data file, with no password or
        // further steps as x.com asks for. An unlisted name gets the form back with an error.
        app.MapPost("/i/flow/login", async (HttpContext http) =>
        {
            var username = (await http.Request.ReadFormAsync()).TryGetValue("username", out var value) ? value.ToString() : string.Empty;
            if (!data.Accounts.Contains(username, StringComparer.OrdinalIgnoreCase))
            {
                return Results.Content(LoginPage("Unknown account."), "text/html");
            }

            // The cookie holds the account name itself, which IsSignedIn looks up in the listed
            // accounts, rather than a token issued by the server as x.com does.
            http.Response.Cookies.Append(SessionCookie, username, new CookieOptions { Secure = true, HttpOnly = true, MaxAge = TimeSpan.FromDays(365), SameSite = SameSiteMode.Lax });
            return Results.Redirect("/home");
        });
        // The queryId segment is ignored, and the cursor is a plain post offset bound as an
        // integer. A non-numeric cursor, such as x.com's opaque ones, makes the request fail with
        // 400 instead of returning a page.
        app.MapGet("/i/api/graphql/{queryId}/UserTweets", (string screen_name, int? cursor) =>
        {
            var user = FindUser(data, screen_name);
            return user is null ? Results.NotFound() : Results.Text(UserTweets(user, cursor ?? 0, data.PageSize).ToJsonString(), "application/json");
        });
        app.MapGet("/{screenName}", (string screenName) =>
        {
            var user = FindUser(data, screenName);
            return user is null
                ? Results.Content(Page("Page not found / X", "<p>This account doesn't exist</p>"), "text/html", statusCode: 404)
                : Results.Content(UserPage(user), "text/html");
        });

        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    private static bool IsSignedIn(HttpContext http, StandInData data)
        => http.Request.Cookies.TryGetValue(SessionCookie, out var account) && data.Accounts.Contains(account, StringComparer.OrdinalIgnoreCase);

    private static StandInUser? FindUser(StandInData data, string screenName)
        => data.Users.FirstOrDefault(user => string.Equals(user.ScreenName, screenName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// One page of the user's posts, newest first, in the shape of X's timeline reply; a Bottom
    /// cursor follows while more posts remain.
    /// </summary>
    private static JsonObject UserTweets(StandInUser user, int cursor, int pageSize)
    {
        var posts = user.Posts.OrderByDescending(post => post.CreatedAt).ToList();
        var entries = new JsonArray();
        foreach (var post in posts.Skip(cursor).Take(pageSize))
        {
            var media = new JsonArray();
            foreach (var item in post.Media ?? [])
            {
                var json = new JsonObject
                {
                    ["media_key"] = item.Key,
                    ["media_url_https"] = item.Url,
                    ["type"] = item.Type,
                    ["original_info"] = new JsonObject { ["width"] = item.Width, ["height"] = item.Height }
                };
                if (item.Variants is { Count: > 0 })
                {
                    json["video_info"] = new JsonObject
                    {
                        ["duration_millis"] = item.DurationMs,
                        ["variants"] = new JsonArray(item.Variants.Select(v => (JsonNode)new JsonObject { ["bitrate"] = v.Bitrate, ["content_type"] = v.ContentType, ["url"] = v.Url }).ToArray())
                    };
                }

                media.Add(json);
            }

            entries.Add(new JsonObject
            {
                ["entryId"] = $"tweet-{post.Id}",
                ["content"] = new JsonObject
                {
                    ["entryType"] = "TimelineTimelineItem",
                    ["itemContent"] = new JsonObject
                    {
                        ["itemType"] = "TimelineTweet",
                        ["tweet_results"] = new JsonObject
                        {
                            ["result"] = new JsonObject
                            {
                                ["rest_id"] = post.Id,
                                ["legacy"] = new JsonObject
                                {
                                    ["full_text"] = post.Text,
                                    ["created_at"] = post.CreatedAt.ToUniversalTime().ToString("ddd MMM dd HH:mm:ss +0000 yyyy", CultureInfo.InvariantCulture),
                                    ["extended_entities"] = new JsonObject { ["media"] = media }
                                }
                            }
                        }
                    }
                }
            });
        }

        if (cursor + pageSize < posts.Count)
        {
            entries.Add(new JsonObject
            {
                ["entryId"] = $"cursor-bottom-{cursor + pageSize}",
                ["content"] = new JsonObject { ["entryType"] = "TimelineTimelineCursor", ["cursorType"] = "Bottom", ["value"] = (cursor + pageSize).ToString(CultureInfo.InvariantCulture) }
            });
        }

        return new JsonObject
        {
            ["data"] = new JsonObject
            {
                ["user"] = new JsonObject
                {
                    ["result"] = new JsonObject
                    {
                        ["timeline"] = new JsonObject
                        {
                            ["timeline"] = new JsonObject { ["instructions"] = new JsonArray(new JsonObject { ["type"] = "TimelineAddEntries", ["entries"] = entries }) }
                        }
                    }
                }
            }
        };
    }

    private static string LoginPage(string? error) => Page("Log in to X / X", $"""
<form method="post" action="/i/flow/login">
  <p>{HtmlEncoder.Default.Encode(error ?? string.Empty)}</p>
  <input name="username" autocomplete="username" />
  <button type="submit" data-testid="LoginForm_Login_Button">Log in</button>
</form>
""");

    /// <summary>
    /// The page fetches the first page of posts at once and the next one whenever it is scrolled to
    /// the bottom, and shows each post as an article with its time, text, photos and videos.
    /// </summary>
    private static string UserPage(StandInUser user) => Page($"{HtmlEncoder.Default.Encode(user.Name)} (@{HtmlEncoder.Default.Encode(user.ScreenName)}) / X", $$"""
<main id="timeline"></main>
<script>
const screenName = {{JsonSerializer.Serialize(user.ScreenName)}};
let cursor = '0';
let loading = false;
async function loadPage() {
  if (loading || cursor === null) return;
  loading = true;
  const reply = await fetch('/i/api/graphql/stand-in/UserTweets?screen_name=' + encodeURIComponent(screenName) + '&cursor=' + cursor);
  const json = await reply.json();
  cursor = null;
  for (const instruction of json.data.user.result.timeline.timeline.instructions) {
    for (const entry of instruction.entries) {
      if (entry.content.entryType === 'TimelineTimelineCursor') { cursor = entry.content.value; continue; }
      render(entry.content.itemContent.tweet_results.result);
    }
  }
  loading = false;
}
function add(parent, tag, attributes) {
  const element = document.createElement(tag);
  for (const [name, value] of Object.entries(attributes)) element.setAttribute(name, value);
  parent.appendChild(element);
  return element;
}
function render(tweet) {
  const article = add(document.getElementById('timeline'), 'article', { 'data-testid': 'tweet' });
  const link = add(article, 'a', { href: '/' + screenName + '/status/' + tweet.rest_id });
  add(link, 'time', { datetime: new Date(tweet.legacy.created_at).toISOString() }).textContent = tweet.legacy.created_at;
  add(article, 'div', { 'data-testid': 'tweetText' }).textContent = tweet.legacy.full_text;
  for (const media of tweet.legacy.extended_entities.media) {
    if (media.video_info) {
      const best = media.video_info.variants.filter(v => v.content_type === 'video/mp4').sort((a, b) => b.bitrate - a.bitrate)[0];
      const video = add(add(article, 'div', { 'data-testid': 'videoPlayer' }), 'video', { poster: media.media_url_https });
      add(video, 'source', { src: best.url, type: 'video/mp4' });
    } else {
      add(add(article, 'div', { 'data-testid': 'tweetPhoto' }), 'img', { alt: 'Image', src: media.media_url_https.replace(/\.(jpg|png)$/, '?format=$1&name=small') });
    }
  }
}
window.addEventListener('scroll', () => { if (window.innerHeight + window.scrollY >= document.body.scrollHeight - 100) loadPage(); });
loadPage();
</script>
""");

    private static string Page(string title, string body) => $$"""
<!DOCTYPE html>
<html><head><meta charset="utf-8"><title>{{title}}</title>
<style>article { display: block; min-height: 900px; border-bottom: 1px solid #ccc; }</style>
</head><body>{{body}}</body></html>
""";

    /// <summary>
    /// A fresh self-signed certificate for x.com; browsers pointed here skip its check.
    /// </summary>
    private static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=x.com", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("x.com");
        request.CertificateExtensions.Add(names.Build());
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }
}

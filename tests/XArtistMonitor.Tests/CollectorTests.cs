/*
 * Runs CollectorService end to end against the local server from XStandInServer, which serves a
 * JSON data file. A headless browser reaches that server because its host-resolver rules send the
 * site's hostnames to the server's port. The fixture owns the server for the whole class. Each
 * test builds its own session and service from the fixture, but all of them share the on-disk
 * profile at AppPaths.BrowserProfileDir. Sign-in cookies or a held profile therefore carry from
 * one call to the next. The tests cover login detection, paged collection of posts and media, and
 * the interactive window's hold on the profile.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Builder;
using Microsoft.Playwright;
using XArtistMonitor.Collector;
using XArtistMonitor.Core;
using XArtistMonitor.Core.Enums;
using XStandIn;

namespace XArtistMonitor.Tests;

/// <summary>
/// The x.com stand-in from stubs/, serving Data/x-stand-in.json, and a session whose browser is
/// pointed at it by its launch arguments.
/// </summary>
public sealed class XStandInFixture : IAsyncDisposable
{
    /// <summary>
    /// The data file is resolved under the test output folder. The port actually bound is read back
    /// from Urls in CreateSession instead of being taken from the first argument.
    /// </summary>
    private readonly WebApplication _server = XStandInServer.Start(["0", Path.Combine(AppContext.BaseDirectory, "Data", "x-stand-in.json")]);

    public XBrowserSession CreateSession()
    {
        // Only the first listed URL's port is used, and both mapped hostnames point at that one
        // port on the loopback address.
        var port = new Uri(_server.Urls.First()).Port;
        // Certificate errors are ignored because https pages are answered by the local server,
        // whose certificate cannot match the mapped hostnames. The remaining switches stop the
        // browser making background requests of its own.
        return new XBrowserSession
        {
            LaunchArguments =
            [
                $"--host-resolver-rules=MAP x.com 127.0.0.1:{port}, MAP *.twimg.com 127.0.0.1:{port}",
                "--ignore-certificate-errors",
                "--disable-background-networking",
                "--disable-component-update",
                "--disable-sync"
            ]
        };
    }

    /// <summary>
    /// The server runs until xUnit disposes the class fixture after every test in the class has
    /// finished.
    /// </summary>
    public ValueTask DisposeAsync() => _server.DisposeAsync();
}

/// <summary>
/// One class, so its tests run one at a time on the one browser profile.
/// </summary>
public class CollectorTests(XStandInFixture standIn) : IClassFixture<XStandInFixture>
{
    /// <summary>
    /// Every test instance gets a fresh session object, but each one maps to the same server and
    /// the same profile directory.
    /// </summary>
    private readonly XBrowserSession _session = standIn.CreateSession();

    private CollectorService CreateService() => new(_session, new XLoginChecker(), new ProfileCollector(new MediaResponseParser()));

    [Fact]
    public async Task CheckLoginAsync_IsFalseBeforeSigningInAndTrueAfter()
    {
        // Removing the profile first clears any sign-in left by an earlier test or run, so the
        // first CheckLoginAsync sees a signed-out browser.
        if (Directory.Exists(AppPaths.BrowserProfileDir))
        {
            Directory.Delete(AppPaths.BrowserProfileDir, recursive: true);
        }

        using var service = CreateService();
        Assert.Equal((true, "Chromium"), (service.HasSupportedBrowser, service.InstalledBrowserName));
        Assert.False(await service.CheckLoginAsync());

        // The context must be disposed before the second check, because while another browser
        // holds the profile CheckLoginAsync throws InvalidOperationException, as the window test
        // shows.
        await using (var context = await _session.LaunchPersistentContextAsync(headless: true))
        {
            var page = context.Pages.FirstOrDefault() ?? await context.NewPageAsync();
            await page.GotoAsync("https://x.com/i/flow/login");
            // Submitting the form makes the local server redirect to the home page, and the
            // sign-in it sets is saved in the persistent profile that the service reads later.
            await page.FillAsync("input[name=username]", "tester");
            await page.ClickAsync("button[type=submit]");
            await page.WaitForURLAsync("https://x.com/home");
        }

        Assert.True(await service.CheckLoginAsync());
    }

    [Fact]
    public async Task CollectArtistAsync_ReturnsEveryPostAndMediaItemAcrossPages()
    {
        using var service = CreateService();
        var reports = new List<CollectorProgress>();

        // The handle is given with an at sign and capitals, yet the posts carry ScreenNameLower
        // "alice", so the collector normalises the name before use.
        var result = await service.CollectArtistAsync("@Alice", new ArtistMediaCollectionOptions(), new Progress<CollectorProgress>(reports.Add));

        // Ids arrive newest first and span more than one page of the data file, so paging must
        // continue until every post has been read.
        Assert.Equal(new[] { "1005", "1004", "1003", "1002", "1001" }, result.Posts.Select(p => p.PostId));
        Assert.Equal((5, 5, 5), (result.ArticleCount, result.TimeCount, result.TweetTextCount));
        Assert.Equal(("third, two photos", new DateTimeOffset(2026, 1, 3, 10, 0, 0, TimeSpan.Zero), "alice"), (result.Posts[2].Text, result.Posts[2].CreatedAt, result.Posts[2].ScreenNameLower));
        // Post 1004 has no media, so the five media items come from four posts, with 1003
        // contributing two.
        Assert.False(result.Posts[1].HasMedia);
        // Sorting by post id and then URL makes the check independent of the order in which the
        // collector emits media.
        Assert.Equal(
            new[]
            {
                ("1005", "https://pbs.twimg.com/media/p1005.jpg", MediaType.Image),
                ("1003", "https://pbs.twimg.com/media/p10031.jpg", MediaType.Image),
                ("1003", "https://pbs.twimg.com/media/p10032.png", MediaType.Image),
                ("1002", "https://video.twimg.com/ext_tw_video/1002/pu/vid/1280x720/high.mp4", MediaType.Video),
                ("1001", "https://pbs.twimg.com/media/p1001.jpg", MediaType.Image)
            },
            result.MediaItems.Select(m => (m.PostId, MediaUrl: m.MediaUrl!, m.MediaType)).OrderByDescending(m => m.PostId).ThenBy(m => m.MediaUrl));
        Assert.All(result.MediaItems, m => Assert.False(string.IsNullOrEmpty(m.MediaKey)));
        // Progress<T> invokes its handler asynchronously through the captured context or the
        // thread pool, so reports can still arrive after the await returns. The short delay lets
        // them land before the maximum is read.
        await Task.Delay(100);
        Assert.Equal(5, reports.Max(r => r.PostCount));

        // An account with no posts returns empty collections and zero counts instead of throwing,
        // even when no options or progress are passed.
        var quiet = await service.CollectArtistAsync("quiet");

        Assert.Equal((0, 0, 0), (quiet.Posts.Count, quiet.MediaItems.Count, quiet.ArticleCount));
    }

    [Fact]
    public async Task InteractiveLoginWindow_HoldsTheProfileUntilItIsClosed()
    {
        using var service = CreateService();

        // The first open succeeds. While that window is open, a second open returns false, and
        // checks or collections throw because the profile is in use.
        Assert.True(await service.OpenInteractiveLoginWindowAsync());
        try
        {
            Assert.False(await service.OpenInteractiveLoginWindowAsync());
            await Assert.ThrowsAsync<InvalidOperationException>(() => service.CheckLoginAsync());
            await Assert.ThrowsAsync<InvalidOperationException>(() => service.CollectArtistAsync("alice"));
        }
        finally
        {
            // The finally block closes the window even when an assertion fails. The browser's
            // process id is read from the profile's SingletonLock symbolic link, whose target ends
            // in a dash and the pid, so a target ending "-4321" parses to 4321.
            var target = new FileInfo(Path.Combine(AppPaths.BrowserProfileDir, "SingletonLock")).LinkTarget!;
            using var browser = Process.GetProcessById(int.Parse(target[(target.LastIndexOf('-') + 1)..]));
            browser.Kill(entireProcessTree: true);
            await browser.WaitForExitAsync();
        }

        // The close call still runs after the process is killed, so the service gives up its hold.
        // The collection that follows shows the profile is usable again.
        await service.CloseInteractiveLoginWindowAsync();
        Assert.False((await service.CollectArtistAsync("quiet")).Posts.Any());
    }
}

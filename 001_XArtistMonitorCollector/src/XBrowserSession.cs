using System.Diagnostics;
using Microsoft.Playwright;
using XArtistMonitor.Core;

namespace XArtistMonitor.Collector;

/// <summary>
/// Runs an installed Chromium-based browser on the app's own profile (AppPaths.BrowserAppPaths.BrowserProfileDir),
/// either driven by Playwright or as a plain window for signing in.
/// </summary>
public sealed class XBrowserSession
{
    private static readonly (string Name, string Path)[] SupportedBrowsers =
    [
        ("Google Chrome", @"C:\Program Files\Google\Chrome\Application\chrome.exe"),
        ("Google Chrome", @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe"),
        ("Microsoft Edge", @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe"),
        ("Microsoft Edge", @"C:\Program Files\Microsoft\Edge\Application\msedge.exe"),
        ("Google Chrome", "/usr/bin/google-chrome"),
        ("Chromium", "/usr/bin/chromium"),
        ("Chromium", "/usr/bin/chromium-browser")
    ];

    private IPlaywright? _playwright;

    /// <summary>
    /// Extra command-line arguments for every browser this session starts.
    /// </summary>
    public IReadOnlyList<string> LaunchArguments { get; init; } = [];

    private (string Name, string Path)? InstalledBrowser => SupportedBrowsers.Cast<(string Name, string Path)?>().FirstOrDefault(browser => File.Exists(browser!.Value.Path));

    public bool HasSupportedBrowser => InstalledBrowser is not null;

    public string? InstalledBrowserName => InstalledBrowser?.Name;

    /// <summary>
    /// A running browser keeps a SingletonLock link named host-pid in its profile; a lock left by a
    /// process that is gone does not count.
    /// </summary>
    public bool IsBrowserProfileLocked()
    {
        var target = new FileInfo(Path.Combine(AppPaths.BrowserProfileDir, "SingletonLock")).LinkTarget;
        if (target is null || !int.TryParse(target[(target.LastIndexOf('-') + 1)..], out var processId))
        {
            return false;
        }

        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    public async Task<IBrowserContext> LaunchPersistentContextAsync(bool headless, CancellationToken cancellationToken = default)
    {
        var browserPath = RequireBrowserPath();
        Directory.CreateDirectory(AppPaths.BrowserProfileDir);
        // One Playwright driver serves every launch of this session.
        _playwright ??= await Playwright.CreateAsync().ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        return await _playwright.Chromium.LaunchPersistentContextAsync(AppPaths.BrowserProfileDir, new BrowserTypeLaunchPersistentContextOptions
        {
            Headless = headless,
            ExecutablePath = browserPath,
            Args = LaunchArguments
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Opens url in a normal browser window on the profile. False when the browser exits within a
    /// second, as it does when the profile is already open elsewhere.
    /// </summary>
    public async Task<bool> StartNormalLoginBrowserAsync(string url, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(AppPaths.BrowserProfileDir);
        var startInfo = new ProcessStartInfo(RequireBrowserPath()) { UseShellExecute = false };
        startInfo.ArgumentList.Add($"--user-data-dir={AppPaths.BrowserProfileDir}");
        startInfo.ArgumentList.Add("--no-first-run");
        if (Environment.IsPrivilegedProcess && !OperatingSystem.IsWindows())
        {
            // Chromium refuses to start as root with its sandbox on.
            startInfo.ArgumentList.Add("--no-sandbox");
        }

        foreach (var argument in LaunchArguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        startInfo.ArgumentList.Add(url);
        using var process = Process.Start(startInfo);
        if (process is null)
        {
            return false;
        }

        await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
        return !process.HasExited;
    }

    private string RequireBrowserPath()
        => InstalledBrowser?.Path ?? throw new InvalidOperationException("No supported browser (Google Chrome, Microsoft Edge or Chromium) is installed.");
}

/*
 * Checks whether the stored browser profile is logged in to X, opens a visible login window, and
 * collects an artist's posts and media. For checks and collection it launches a headless
 * persistent context and hands one page to the login checker or the profile collector. A
 * single-slot semaphore serializes the profile-lock checks and the start of the login window.
 * Collection first runs CloseInteractiveLoginWindowAsync, which throws while the profile is
 * locked, so any login window must be closed before downloading.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace XArtistMonitor.Collector;

public sealed class CollectorService : IDisposable
{
    private readonly XBrowserSession _browserSession;
    private readonly XLoginChecker _loginChecker;
    private readonly ProfileCollector _profileCollector;
    /// <summary>
    /// Capacity one; each method holds it only around the lock check (plus, for the login window,
    /// its start), never across a headless launch or collection.
    /// </summary>
    private readonly SemaphoreSlim _interactiveLoginGate = new(1, 1);

    public CollectorService(XBrowserSession browserSession, XLoginChecker loginChecker, ProfileCollector profileCollector)
    {
        _browserSession = browserSession;
        _loginChecker = loginChecker;
        _profileCollector = profileCollector;
    }

    public bool HasSupportedBrowser => _browserSession.HasSupportedBrowser;

    public string? InstalledBrowserName => _browserSession.InstalledBrowserName;

    public async Task<bool> CheckLoginAsync(CancellationToken cancellationToken = default)
    {
        await _interactiveLoginGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A visible login window holds the profile, so the check fails with an exception
            // instead of launching a second browser on it; the gate is released before the launch
            // below.
            if (_browserSession.IsBrowserProfileLocked())
            {
                throw new InvalidOperationException("Close the supported browser login window before checking login.");
            }
        }
        finally
        {
            _interactiveLoginGate.Release();
        }

        await using var context = await _browserSession.LaunchPersistentContextAsync(headless: true, cancellationToken).ConfigureAwait(false);
        // Reuses the first page of the persistent context that is still open, creating a new one
        // only when every page is closed.
        var page = context.Pages.FirstOrDefault(candidate => !candidate.IsClosed) ?? await context.NewPageAsync().ConfigureAwait(false);
        return await _loginChecker.IsLoggedInAsync(page, cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> OpenInteractiveLoginWindowAsync(CancellationToken cancellationToken = default)
    {
        await _interactiveLoginGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_browserSession.IsBrowserProfileLocked())
            {
                // Returns false rather than throwing when the profile is already in use, for
                // example by an open login window.
                return false;
            }

            return await _browserSession.StartNormalLoginBrowserAsync("https://x.com/home", cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _interactiveLoginGate.Release();
        }
    }

    public async Task CloseInteractiveLoginWindowAsync()
    {
        // Closes nothing itself: it only confirms the profile is unlocked and throws if it is not,
        // telling the user to close the window.
        await _interactiveLoginGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_browserSession.IsBrowserProfileLocked())
            {
                throw new InvalidOperationException("The supported browser login window is still open. Close it before downloading.");
            }
        }
        finally
        {
            _interactiveLoginGate.Release();
        }
    }

    public Task<CollectorResult> CollectArtistAsync(string screenName, CancellationToken cancellationToken = default)
    {
        // Uses default collection options and reports no progress.
        return CollectArtistAsync(screenName, new ArtistMediaCollectionOptions(), null, cancellationToken);
    }

    public async Task<CollectorResult> CollectArtistAsync(string screenName, ArtistMediaCollectionOptions options, IProgress<CollectorProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Fails fast with InvalidOperationException while a login window still holds the profile,
        // before any browser is launched.
        await CloseInteractiveLoginWindowAsync().ConfigureAwait(false);
        await using var context = await _browserSession.LaunchPersistentContextAsync(headless: true, cancellationToken).ConfigureAwait(false);
        var page = context.Pages.FirstOrDefault(candidate => !candidate.IsClosed) ?? await context.NewPageAsync().ConfigureAwait(false);
        return await _profileCollector.CollectAsync(page, screenName, options, progress, cancellationToken).ConfigureAwait(false);
    }

    public void Dispose()
    {
        try
        {
            // Blocks on the async lock check and swallows its exception, so disposing never fails
            // just because the profile is still locked; the semaphore is disposed after.
            CloseInteractiveLoginWindowAsync().GetAwaiter().GetResult();
        }
        catch
        {
        }

        _interactiveLoginGate.Dispose();
    }
}

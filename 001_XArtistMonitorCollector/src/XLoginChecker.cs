using Microsoft.Playwright;

namespace XArtistMonitor.Collector;

public sealed class XLoginChecker
{
    /// <summary>
    /// Signed in when x.com's home page stays on /home and shows the account menu; a signed-out
    /// profile is sent to the sign-in flow instead.
    /// </summary>
    public async Task<bool> IsLoggedInAsync(IPage page, CancellationToken cancellationToken = default)
    {
        await page.GotoAsync("https://x.com/home").ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        if (!new Uri(page.Url).AbsolutePath.StartsWith("/home", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            await page.WaitForSelectorAsync("[data-testid='SideNav_AccountSwitcher_Button']", new PageWaitForSelectorOptions { Timeout = 10_000 }).ConfigureAwait(false);
            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
    }
}

using System.Globalization;

namespace XArtistMonitor.Core.Localization;

/// <summary>
/// User-facing texts. Each key is its English text, so T gives the key back and F formats it.
/// </summary>
public static class UiText
{
    public static string T(string key) => key;

    public static string F(string key, params object[] args) => string.Format(CultureInfo.CurrentCulture, T(key), args);
}

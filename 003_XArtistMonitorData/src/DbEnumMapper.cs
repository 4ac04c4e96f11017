using System.Text;
using XArtistMonitor.Core.Enums;

namespace XArtistMonitor.Data;

/// <summary>
/// Enums are stored as snake_case text: DownloadStatus.DeferredStorageMissing is
/// 'deferred_storage_missing' and RecoveryScope.StorageRoot is 'storage_root'.
/// </summary>
public static class DbEnumMapper
{
    public static string ToDbValue<TEnum>(TEnum value) where TEnum : struct, Enum
    {
        var name = value.ToString();
        var builder = new StringBuilder(name.Length + 4);
        for (var index = 0; index < name.Length; index++)
        {
            if (char.IsUpper(name[index]) && index > 0)
            {
                builder.Append('_');
            }

            builder.Append(char.ToLowerInvariant(name[index]));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Accepts the stored snake_case text or the member name in any case; anything else gives the
    /// fallback.
    /// </summary>
    public static TEnum FromDbValue<TEnum>(string? value, TEnum fallback) where TEnum : struct, Enum
    {
        var name = value?.Trim().Replace("_", string.Empty);
        return !string.IsNullOrEmpty(name)
               && !char.IsDigit(name[0])
               && Enum.TryParse<TEnum>(name, ignoreCase: true, out var parsed)
            ? parsed
            : fallback;
    }

    public static TEnum ParseEnum<TEnum>(string? value, TEnum fallback) where TEnum : struct, Enum
        => FromDbValue(value, fallback);

    /// <summary>
    /// X's own type names are accepted too: 'photo' is an image, 'animated_gif' a video.
    /// </summary>
    public static MediaType ParseMediaType(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "photo" => MediaType.Image,
        "animated_gif" => MediaType.Video,
        _ => FromDbValue(value, MediaType.Unknown)
    };

    public static DownloadStatus ParseDownloadStatus(string? value) => FromDbValue(value, DownloadStatus.Queued);
}

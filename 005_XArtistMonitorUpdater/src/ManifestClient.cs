/*
 * Downloads an update manifest over HTTP and turns its JSON into an UpdateManifest.
 * FetchManifestAsync makes up to three attempts, each with a fresh timestamped URL and no-cache
 * headers, and waits between failed attempts. Cancellation propagates as an exception, while HTTP,
 * network and JSON failures come back as a ManifestFetchResult carrying an error message.
 * ParseManifest accepts both snake_case and camelCase keys. It reads each value from the top level
 * first, then falls back to nested auto_update, distribution, files or release_notes objects, and
 * uses defaults or null where a value is missing or has the wrong JSON type.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using XArtistMonitor.Core.Enums;
using XArtistMonitor.Core.Models;

namespace XArtistMonitor.Updater;

public sealed class ManifestClient
{
    /// <summary>
    /// Supplied by the caller; nothing in this class disposes it, so its lifetime stays with the
    /// caller.
    /// </summary>
    private readonly HttpClient _httpClient;

    public ManifestClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<UpdateManifest?> GetManifestAsync(
        Uri uri,
        CancellationToken cancellationToken = default)
    {
        // Any non-cancellation failure becomes a null manifest here, and the error text is
        // dropped.
        var result = await FetchManifestAsync(uri, cancellationToken).ConfigureAwait(false);
        return result.Manifest;
    }

    public async Task<ManifestFetchResult> FetchManifestAsync(
        Uri uri,
        CancellationToken cancellationToken = default)
    {
        // Holds the most recent failure text.
        string? lastError = null;
        // The delay after a failed attempt equals the attempt number in seconds, so 1 s after the
        // first and 2 s after the second. The third attempt returns without waiting.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                // A new request is built on every pass because an HttpRequestMessage cannot be
                // sent twice, and each pass also gets a new cache-buster value.
                using var request = new HttpRequestMessage(HttpMethod.Get, AddCacheBuster(uri));
                // Asks proxies and caches not to answer with a stored copy, so a newly published
                // manifest is seen at once.
                request.Headers.CacheControl = new CacheControlHeaderValue
                {
                    NoCache = true,
                    NoStore = true
                };

                using var response = await _httpClient.SendAsync(request, cancellationToken)
                    .ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    // For example, a missing file gives "HTTP 404 Not Found".
                    lastError = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
                    if (attempt == 3)
                    {
                        return new ManifestFetchResult(null, lastError);
                    }

                    // The delay observes the token, so cancelling during the wait throws into the
                    // OperationCanceledException handler below and is rethrown.
                    await Task.Delay(TimeSpan.FromSeconds(attempt), cancellationToken)
                        .ConfigureAwait(false);
                    continue;
                }

                await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken)
                    .ConfigureAwait(false);
                using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
                // ParseManifest copies the values out while the JsonDocument is still alive;
                // JsonElement values become unusable once the using disposes it.
                return new ManifestFetchResult(ParseManifest(document.RootElement), null);
            }
            catch (OperationCanceledException)
            {
                // This handler must come before the general Exception handlers, which would
                // otherwise swallow cancellation. An HttpClient timeout surfaces as
                // TaskCanceledException, so it also leaves through here.
                throw;
            }
            catch (JsonException ex) when (attempt < 3)
            {
                // A malformed body, for example a truncated file, is retried like a transport
                // error but keeps its own message prefix.
                lastError = "Invalid JSON: " + ex.Message;
                await Task.Delay(TimeSpan.FromSeconds(attempt), cancellationToken).ConfigureAwait(false);
            }
            catch (JsonException ex)
            {
                return new ManifestFetchResult(null, "Invalid JSON: " + ex.Message);
            }
            catch (Exception ex) when (attempt < 3)
            {
                // Covers transport errors such as HttpRequestException on the first two attempts.
                lastError = ex.Message;
                await Task.Delay(TimeSpan.FromSeconds(attempt), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return new ManifestFetchResult(null, ex.Message);
            }
        }

        return new ManifestFetchResult(null, lastError ?? "Unknown manifest download error.");
    }

    /// <summary>
    /// Appends cb=&lt;current Unix milliseconds&gt; so every request URL is distinct. For example,
    /// /m.json becomes /m.json?cb=123, and /m.json?a=1 becomes /m.json?a=1&amp;cb=123.
    /// </summary>
    private static Uri AddCacheBuster(Uri uri)
    {
        var separator = string.IsNullOrEmpty(uri.Query) ? "?" : "&";
        return new Uri($"{uri}{separator}cb={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}");
    }

    private static UpdateManifest ParseManifest(JsonElement root)
    {
        // A missing section leaves a default JsonElement whose ValueKind is Undefined. The Object
        // checks below use that to skip nested lookups.
        var autoUpdate = TryGetObject(root, out var auto, "auto_update", "autoUpdate")
            ? auto
            : default;
        var distribution = TryGetObject(root, out var dist, "distribution")
            ? dist
            : default;
        var notes = TryGetObject(root, out var releaseNotes, "release_notes", "releaseNotes")
            ? releaseNotes
            : default;
        // Chooses which entry under files supplies the download fields.
        var installAssetId = autoUpdate.ValueKind == JsonValueKind.Object
            ? GetString(autoUpdate, "install_asset_id", "installAssetId")
            : null;
        var file = ResolveInstallFile(root, installAssetId);

        // Defaults: SchemaVersion 1, versions "0.0.0", PublishedAt set to the current time, and
        // the three flags true. When an auto_update object exists, the flags are read only from it
        // and top-level flag keys are ignored. Inside that object, the enabled flag uses the key
        // "enabled".
        return new UpdateManifest
        {
            SchemaVersion = GetInt(root, 1, "schema_version", "schemaVersion"),
            ProductName = GetString(root, "product_name", "productName") ?? string.Empty,
            AppId = GetString(root, "app_id", "appId") ?? string.Empty,
            LatestAppVersion = GetString(root, "latest_app_version", "latestAppVersion") ?? "0.0.0",
            MinimumSupportedVersion = GetString(
                root,
                "minimum_supported_version",
                "minimumSupportedVersion") ?? "0.0.0",
            ReleaseChannel = ParseChannel(GetString(root, "release_channel", "releaseChannel")),
            PublishedAt = GetDateTimeOffset(
                root,
                DateTimeOffset.UtcNow,
                "published_at",
                "publishedAt"),
            AutoUpdateEnabled = autoUpdate.ValueKind == JsonValueKind.Object
                ? GetBool(autoUpdate, true, "enabled")
                : GetBool(root, true, "auto_update_enabled", "autoUpdateEnabled"),
            Sha256Required = autoUpdate.ValueKind == JsonValueKind.Object
                ? GetBool(autoUpdate, true, "sha256_required", "sha256Required")
                : GetBool(root, true, "sha256_required", "sha256Required"),
            UserConfirmationRequired = autoUpdate.ValueKind == JsonValueKind.Object
                ? GetBool(autoUpdate, true, "user_confirmation_required", "userConfirmationRequired")
                : GetBool(root, true, "user_confirmation_required", "userConfirmationRequired"),
            ManifestUrl = GetString(root, "manifest_url", "manifestUrl")
                ?? (autoUpdate.ValueKind == JsonValueKind.Object
                    ? GetString(autoUpdate, "manifest_url", "manifestUrl")
                    : null),
            ReleaseTag = GetString(root, "release_tag", "releaseTag")
                ?? (distribution.ValueKind == JsonValueKind.Object
                    ? GetString(distribution, "release_tag", "releaseTag")
                    : null),
            ReleasePageUrl = GetString(root, "release_page_url", "releasePageUrl")
                ?? (distribution.ValueKind == JsonValueKind.Object
                    ? GetString(distribution, "release_page_url", "releasePageUrl")
                    : null),
            FileName = GetString(root, "file_name", "fileName")
                ?? (file.ValueKind == JsonValueKind.Object
                    ? GetString(file, "file_name", "fileName")
                    : null),
            RemoteUrl = GetString(root, "remote_url", "remoteUrl")
                ?? (file.ValueKind == JsonValueKind.Object
                    ? GetString(file, "remote_url", "remoteUrl")
                    : null),
            Sha256 = GetString(root, "sha256")
                ?? (file.ValueKind == JsonValueKind.Object
                    ? GetString(file, "sha256")
                    : null),
            SizeBytes = GetNullableLong(root, "size_bytes", "sizeBytes")
                ?? (file.ValueKind == JsonValueKind.Object
                    ? GetNullableLong(file, "size_bytes", "sizeBytes")
                    : null),
            ReleaseNotesJa = GetString(root, "release_notes_ja", "releaseNotesJa")
                ?? (notes.ValueKind == JsonValueKind.Object
                    ? GetString(notes, "ja")
                    : null),
            ReleaseNotesEn = GetString(root, "release_notes_en", "releaseNotesEn")
                ?? (notes.ValueKind == JsonValueKind.Object
                    ? GetString(notes, "en")
                    : null)
        };
    }

    /// <summary>
    /// Picks the entry under files whose key equals installAssetId. Otherwise it takes the first
    /// object-valued entry in document order. For example, with {"win":{…},"mac":{…}}, an id of
    /// "mac" gives mac, while no id or "linux" gives win.
    /// </summary>
    private static JsonElement ResolveInstallFile(JsonElement root, string? installAssetId)
    {
        // Without a files object, every file-level field falls back to top-level keys or null.
        if (!TryGetObject(root, out var files, "files"))
        {
            return default;
        }

        if (!string.IsNullOrWhiteSpace(installAssetId)
            && TryGetObject(files, out var byId, installAssetId))
        {
            return byId;
        }

        foreach (var property in files.EnumerateObject())
        {
            if (property.Value.ValueKind == JsonValueKind.Object)
            {
                return property.Value;
            }
        }

        return default;
    }

    /// <summary>
    /// Tries the names in order and succeeds on the first one whose value is a JSON object. A name
    /// whose value has another type is skipped, so the next alias is still tried.
    /// </summary>
    private static bool TryGetObject(
        JsonElement element,
        out JsonElement value,
        params string[] names)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var name in names)
            {
                if (element.TryGetProperty(name, out value)
                    && value.ValueKind == JsonValueKind.Object)
                {
                    return true;
                }
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Only JSON strings count; a numeric value under the name is skipped and can yield null.
    /// </summary>
    private static string? GetString(JsonElement element, params string[] names)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        foreach (var name in names)
        {
            if (element.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.String)
            {
                return value.GetString();
            }
        }

        return null;
    }

    /// <summary>
    /// A value that is not a whole number within Int32 range, such as 1.5 or "2", falls back.
    /// </summary>
    private static int GetInt(JsonElement element, int fallback, params string[] names)
    {
        foreach (var name in names)
        {
            if (element.ValueKind == JsonValueKind.Object
                && element.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.Number
                && value.TryGetInt32(out var number))
            {
                return number;
            }
        }

        return fallback;
    }

    /// <summary>
    /// Returns null rather than a default so callers can chain a nested lookup with ??.
    /// </summary>
    private static long? GetNullableLong(JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            if (element.ValueKind == JsonValueKind.Object
                && element.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.Number
                && value.TryGetInt64(out var number))
            {
                return number;
            }
        }

        return null;
    }

    /// <summary>
    /// Only the literals true and false are accepted. The string "false" falls back, and every
    /// caller passes true as the fallback.
    /// </summary>
    private static bool GetBool(JsonElement element, bool fallback, params string[] names)
    {
        foreach (var name in names)
        {
            if (element.ValueKind == JsonValueKind.Object
                && element.TryGetProperty(name, out var value)
                && value.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                return value.GetBoolean();
            }
        }

        return fallback;
    }

    private static DateTimeOffset GetDateTimeOffset(
        JsonElement element,
        DateTimeOffset fallback,
        params string[] names)
    {
        // A missing key gives null, which TryParse rejects, so the fallback is used. Parsing
        // follows the current culture, and a string without an offset is taken as local time.
        return DateTimeOffset.TryParse(GetString(element, names), out var value)
            ? value
            : fallback;
    }

    private static UpdateChannel ParseChannel(string? value)
    {
        // Case-insensitive, so "BETA" maps to Beta. Null, empty or unknown values such as
        // "nightly" map to Stable.
        return value?.ToLowerInvariant() switch
        {
            "beta" => UpdateChannel.Beta,
            "dev" => UpdateChannel.Dev,
            _ => UpdateChannel.Stable
        };
    }
}

/// <summary>
/// Results built by FetchManifestAsync have exactly one non-null member: the manifest on success,
/// or the error text on failure.
/// </summary>
public sealed record ManifestFetchResult(
    UpdateManifest? Manifest,
    string? ErrorMessage);

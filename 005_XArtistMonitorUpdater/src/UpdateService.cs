/*
 * Checks an update manifest, then downloads and verifies the installer it points to. CheckAsync
 * requires an HTTPS manifest on an allowed host, fetches it through ManifestClient, validates it
 * and asks UpdatePolicy whether to offer the update. Every failure, exceptions included, becomes
 * an UpdateCheckOutcome with an error message. DownloadAndVerifyInstallerAsync repeats the URL,
 * hash and size checks itself, streams the file to disk while enforcing the expected byte count,
 * then compares its SHA-256, deleting the target file on failures once streaming begins. Both
 * paths share the static host allow-list and the message helpers.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using XArtistMonitor.Core;
using XArtistMonitor.Core.Enums;
using XArtistMonitor.Core.Localization;
using XArtistMonitor.Core.Models;

namespace XArtistMonitor.Updater;

public sealed class UpdateService
{
    /// <summary>
    /// Hosts are matched exactly, ignoring case, against Uri.Host, so a subdomain of a listed host
    /// is not accepted.
    /// </summary>
    private static readonly HashSet<string> AllowedHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "github.com",
        "objects.githubusercontent.com",
        "vendor-site.example",
        "downloads-cdn.example"
    };

    private readonly ManifestClient _client;
    private readonly UpdatePolicy _policy;
    private readonly HttpClient _httpClient;

    public UpdateService(ManifestClient client, UpdatePolicy policy, HttpClient httpClient)
    {
        _client = client;
        _policy = policy;
        _httpClient = httpClient;
    }

    /// <summary>
    /// Returns an outcome rather than throwing: scheme and host are checked before any network
    /// call, and the fetch, validation and policy results are folded into the outcome fields.
    /// </summary>
    public async Task<UpdateCheckOutcome> CheckAsync(
        Uri manifestUri,
        string installedVersion,
        UpdateChannel channel = UpdateChannel.Stable,
        CancellationToken cancellationToken = default)
    {
        // Uri reports the scheme in lower case, so a manifest address written with an upper-case
        // scheme still matches the https constant.
        if (manifestUri.Scheme != Uri.UriSchemeHttps)
        {
            return new UpdateCheckOutcome
            {
                InstalledVersion = installedVersion,
                ManifestUri = manifestUri,
                ErrorMessage = T("Update manifest must use HTTPS.")
            };
        }

        if (!IsAllowedHost(manifestUri))
        {
            return new UpdateCheckOutcome
            {
                InstalledVersion = installedVersion,
                ManifestUri = manifestUri,
                ErrorMessage = F("Update manifest host is not allowed: {0}", manifestUri.Host)
            };
        }

        try
        {
            var fetch = await _client.FetchManifestAsync(manifestUri, cancellationToken).ConfigureAwait(false);
            // A null manifest means the fetch failed; the client's own error message is passed
            // through, with a generic fallback when it has none.
            if (fetch.Manifest is null)
            {
                return new UpdateCheckOutcome
                {
                    InstalledVersion = installedVersion,
                    ManifestUri = manifestUri,
                    ErrorMessage = F("Manifest could not be loaded: {0}", fetch.ErrorMessage ?? T("Unknown manifest error."))
                };
            }

            var manifest = fetch.Manifest;
            // Validation failures still carry the parsed manifest back to the caller.
            var validationError = ValidateManifest(manifest, installedVersion, channel);
            if (validationError is not null)
            {
                return new UpdateCheckOutcome
                {
                    InstalledVersion = installedVersion,
                    ManifestUri = manifestUri,
                    Manifest = manifest,
                    ErrorMessage = validationError
                };
            }

            // Strongly recommended means the installed version parses and is below
            // MinimumSupportedVersion; availability also needs auto-update enabled, a matching
            // channel and a newer latest version.
            return new UpdateCheckOutcome
            {
                InstalledVersion = installedVersion,
                ManifestUri = manifestUri,
                Manifest = manifest,
                DownloadUrl = manifest.RemoteUrl,
                IsStronglyRecommended = !_policy.IsSupported(installedVersion, manifest.MinimumSupportedVersion),
                IsUpdateAvailable = _policy.ShouldOfferUpdate(manifest, installedVersion, channel)
            };
        }
        catch (Exception ex)
        {
            // Any exception from fetching, cancellation included, becomes a plain error message
            // instead of propagating.
            return new UpdateCheckOutcome
            {
                InstalledVersion = installedVersion,
                ManifestUri = manifestUri,
                ErrorMessage = ex.Message
            };
        }
    }

    /// <summary>
    /// Steps run in a fixed order: manifest checks, file name, HTTP status and Content-Length,
    /// streamed copy with a running byte count, exact size check, then hash. Failure outcomes
    /// record the target path and whatever size or hash had been measured.
    /// </summary>
    public async Task<UpdateDownloadOutcome> DownloadAndVerifyInstallerAsync(
        UpdateManifest manifest,
        string downloadDirectory,
        CancellationToken cancellationToken = default)
    {
        var startedAt = DateTimeOffset.UtcNow;
        if (string.IsNullOrWhiteSpace(manifest.RemoteUrl)
            || !Uri.TryCreate(manifest.RemoteUrl, UriKind.Absolute, out var remoteUri))
        {
            return Failed(T("Manifest remote installer URL is missing or invalid."), startedAt, manifest);
        }

        if (remoteUri.Scheme != Uri.UriSchemeHttps)
        {
            return Failed(T("Manifest remote installer URL must use HTTPS."), startedAt, manifest);
        }

        if (!IsAllowedHost(remoteUri))
        {
            return Failed(F("Manifest remote installer host is not allowed: {0}", remoteUri.Host), startedAt, manifest);
        }

        if (manifest.Sha256Required && string.IsNullOrWhiteSpace(manifest.Sha256))
        {
            return Failed(T("Manifest requires SHA-256 but no hash was provided."), startedAt, manifest);
        }

        // SizeBytes must be positive here because every later step reads SizeBytes.Value directly
        // and compares byte counts against it.
        if (manifest.SizeBytes is null or <= 0)
        {
            return Failed(T("Manifest installer size is missing or invalid."), startedAt, manifest);
        }

        DownloadOptions options;
        // Any exception while building the download options is reported as a failed outcome
        // instead of escaping.
        try
        {
            options = new DownloadOptions
            {
                DirectoryPath = downloadDirectory,
                FileName = SanitizeFileName(manifest.FileName, remoteUri)
            };
        }
        catch (Exception ex)
        {
            return Failed(ex.Message, startedAt, manifest);
        }

        try
        {
            // ResponseHeadersRead returns once headers arrive, so the size header can be checked
            // and the body streamed without buffering it all in memory.
            using var response = await _httpClient.GetAsync(
                remoteUri,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return Failed(F("Installer download failed with HTTP status {0}.", (int)response.StatusCode), startedAt, manifest);
            }

            // A Content-Length that disagrees with the manifest rejects the download before
            // anything is written; when the header is absent, only the byte counting below guards
            // the size.
            if (response.Content.Headers.ContentLength is { } contentLength
                && contentLength != manifest.SizeBytes.Value)
            {
                return Failed(
                    F("Installer size mismatch before download. Expected {0} bytes, got {1} bytes.", manifest.SizeBytes.Value, contentLength),
                    startedAt,
                    manifest);
            }

            long totalRead = 0;
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            await using var destination = new FileStream(
                options.TargetPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                81920,
                FileOptions.Asynchronous | FileOptions.SequentialScan);

            var buffer = new byte[81920];
            // Reads until the stream returns 0. Example: with SizeBytes 100000, chunks of 81920
            // and 20000 reach 101920, which exceeds the limit before the second chunk is written,
            // so no byte past the limit reaches disk.
            while (true)
            {
                var read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                totalRead += read;
                if (totalRead > manifest.SizeBytes.Value)
                {
                    // The stream is closed before deletion because it was opened with
                    // FileShare.None, and an open handle could make File.Delete fail.
                    await destination.DisposeAsync();
                    DeleteQuietly(options.TargetPath);
                    return Failed(
                        F("Installer size mismatch. Downloaded more than {0} bytes.", manifest.SizeBytes.Value),
                        startedAt,
                        manifest,
                        options.TargetPath,
                        totalRead);
                }

                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            }

            // Flushed and closed before the size check and hashing, since hashing reopens the file
            // for reading.
            await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
            await destination.DisposeAsync();

            // Catches short bodies: a stream that ends early leaves totalRead below the expected
            // size.
            if (totalRead != manifest.SizeBytes.Value)
            {
                DeleteQuietly(options.TargetPath);
                return Failed(
                    F("Installer size mismatch. Expected {0} bytes, downloaded {1} bytes.", manifest.SizeBytes.Value, totalRead),
                    startedAt,
                    manifest,
                    options.TargetPath,
                    totalRead);
            }

            // ComputeSha256Async yields lower-case hex and the comparison ignores case, so an
            // upper-case manifest hash still matches.
            var actualHash = await ComputeSha256Async(options.TargetPath, cancellationToken).ConfigureAwait(false);
            if (!string.Equals(actualHash, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                DeleteQuietly(options.TargetPath);
                return Failed(
                    F("Installer SHA-256 mismatch. Expected {0}, actual {1}.", manifest.Sha256 ?? string.Empty, actualHash),
                    startedAt,
                    manifest,
                    options.TargetPath,
                    totalRead,
                    actualHash);
            }

            return new UpdateDownloadOutcome
            {
                Success = true,
                Status = "verified",
                RemoteUrl = manifest.RemoteUrl,
                FileName = options.FileName,
                TargetPath = options.TargetPath,
                ExpectedSha256 = manifest.Sha256,
                ActualSha256 = actualHash,
                ExpectedSizeBytes = manifest.SizeBytes,
                ActualSizeBytes = totalRead,
                StartedAt = startedAt,
                FinishedAt = DateTimeOffset.UtcNow
            };
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation requested through this token gets the cancelled message; other
            // cancellations fall through to the general handler below.
            DeleteQuietly(options.TargetPath);
            return Failed(T("Installer download was cancelled."), startedAt, manifest, options.TargetPath);
        }
        catch (Exception ex)
        {
            // Any other failure also removes a partly written file; DeleteQuietly does nothing
            // when no file exists at the path.
            DeleteQuietly(options.TargetPath);
            return Failed(ex.Message, startedAt, manifest, options.TargetPath);
        }
    }

    /// <summary>
    /// FileName here is the manifest's raw value, not the sanitized name, and the measured size and
    /// hash stay null unless the caller has them.
    /// </summary>
    private static UpdateDownloadOutcome Failed(
        string message,
        DateTimeOffset startedAt,
        UpdateManifest manifest,
        string? targetPath = null,
        long? actualSizeBytes = null,
        string? actualSha256 = null)
    {
        return new UpdateDownloadOutcome
        {
            Success = false,
            Status = "failed",
            RemoteUrl = manifest.RemoteUrl,
            FileName = manifest.FileName,
            TargetPath = targetPath,
            ExpectedSha256 = manifest.Sha256,
            ActualSha256 = actualSha256,
            ExpectedSizeBytes = manifest.SizeBytes,
            ActualSizeBytes = actualSizeBytes,
            ErrorMessage = message,
            StartedAt = startedAt,
            FinishedAt = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Returns an error message, or null when the manifest is acceptable. Schema, app id and both
    /// version strings are always checked; installer URL, hash and size are checked only when
    /// UpdatePolicy would offer the update, so a manifest with no newer version passes without
    /// them.
    /// </summary>
    private string? ValidateManifest(UpdateManifest manifest, string installedVersion, UpdateChannel channel)
    {
        if (manifest.SchemaVersion <= 0)
        {
            return T("Manifest schema version is invalid.");
        }

        if (!string.Equals(manifest.AppId, AppInfo.AppId, StringComparison.OrdinalIgnoreCase))
        {
            return F("Manifest app_id does not match this app: {0}", manifest.AppId);
        }

        // Example: 'v1.4.0' normalizes to '1.4.0' and parses; 'v2' becomes '2', which
        // Version.TryParse rejects because it needs at least major and minor parts.
        if (!Version.TryParse(NormalizeVersion(manifest.LatestAppVersion), out _))
        {
            return F("Manifest latest version is invalid: {0}", manifest.LatestAppVersion);
        }

        if (!Version.TryParse(NormalizeVersion(manifest.MinimumSupportedVersion), out _))
        {
            return F("Manifest minimum supported version is invalid: {0}", manifest.MinimumSupportedVersion);
        }

        if (!_policy.ShouldOfferUpdate(manifest, installedVersion, channel))
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(manifest.RemoteUrl)
            || !Uri.TryCreate(manifest.RemoteUrl, UriKind.Absolute, out var remoteUri))
        {
            return T("Manifest remote installer URL is missing or invalid.");
        }

        if (remoteUri.Scheme != Uri.UriSchemeHttps)
        {
            return T("Manifest remote installer URL must use HTTPS.");
        }

        if (!IsAllowedHost(remoteUri))
        {
            return F("Manifest remote installer host is not allowed: {0}", remoteUri.Host);
        }

        if (manifest.Sha256Required && string.IsNullOrWhiteSpace(manifest.Sha256))
        {
            return T("Manifest requires SHA-256 but no hash was provided.");
        }

        if (manifest.SizeBytes is null or <= 0)
        {
            return T("Manifest installer size is missing or invalid.");
        }

        return null;
    }

    private static bool IsAllowedHost(Uri uri)
    {
        return AllowedHosts.Contains(uri.Host);
    }

    private static string NormalizeVersion(string value)
    {
        return value.StartsWith("v", StringComparison.OrdinalIgnoreCase)
            ? value[1..]
            : value;
    }

    /// <summary>
    /// Uses the manifest file name, else the last segment of the URL path, else a fixed default.
    /// Example: no manifest name and a URL ending in /files/setup.exe give setup.exe; a name
    /// a/b.exe becomes a_b.exe because '/' is an invalid file-name character. Characters are
    /// replaced, not removed, so the length is unchanged.
    /// </summary>
    private static string SanitizeFileName(string? fileName, Uri remoteUri)
    {
        var value = string.IsNullOrWhiteSpace(fileName)
            ? Path.GetFileName(remoteUri.LocalPath)
            : fileName;
        if (string.IsNullOrWhiteSpace(value))
        {
            value = "XTwitterMediaSaverDownloader-Setup.exe";
        }

        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(invalid, '_');
        }

        return value;
    }

    /// <summary>
    /// Hashes the finished file from disk and returns the digest as 64 lower-case hex characters.
    /// </summary>
    private static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Exceptions are swallowed so a failed cleanup never replaces the error already being
    /// reported.
    /// </summary>
    private static void DeleteQuietly(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Leave best-effort cleanup failures out of the user-facing update result.
        }
    }

    /// <summary>
    /// Both helpers pass the English message as the lookup key to UiText; F also forwards the
    /// format arguments.
    /// </summary>
    private static string T(string key)
    {
        return UiText.T(key);
    }

    private static string F(string key, params object[] args)
    {
        return UiText.F(key, args);
    }
}

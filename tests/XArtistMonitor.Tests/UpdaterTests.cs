// Updater tests. ReleaseSiteHandler below is the stand-in for the release site: the HttpClient handed to
// UpdateService and ManifestClient answers from manifest and installer files the tests write.
using System.Net;
using System.Security.Cryptography;
using XArtistMonitor.Core.Enums;
using XArtistMonitor.Updater;

namespace XArtistMonitor.Tests;

/// <summary>
/// Stands in for the release site: answers each GET with the file the test wrote under
/// folder/host/path, or 404, after answering the first failuresFirst requests with a 500.
/// </summary>
internal sealed class ReleaseSiteHandler(string folder, int failuresFirst = 0) : HttpMessageHandler
{
    /// <summary>
    /// Counts every request, failed ones included, so tests can check retries and that a rejected
    /// URL sent nothing.
    /// </summary>
    public int Requests { get; private set; }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests++;
        var path = Path.Combine(folder, request.RequestUri!.Host, request.RequestUri.AbsolutePath.TrimStart('/'));
        // The first failuresFirst requests get a 500 whatever the path; after that a missing file
        // gives a 404.
        return Task.FromResult(
            Requests <= failuresFirst ? new HttpResponseMessage(HttpStatusCode.InternalServerError)
            : File.Exists(path) ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(File.ReadAllBytes(path)) }
            : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}

public class UpdaterTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own site folder.
    /// </summary>
    private readonly string _site = Directory.CreateTempSubdirectory("xam-site-").FullName;
    /// <summary>
    /// A shell script that creates a file named after itself plus ".ran"; the launch test waits for
    /// that file as proof the installer ran.
    /// </summary>
    private readonly byte[] _installer = "#!/bin/sh\ntouch \"$0.ran\"\n"u8.ToArray();

    /// <summary>
    /// Writes content where ReleaseSiteHandler will look for it and returns the matching HTTPS URL.
    /// </summary>
    private string Publish(string host, string path, string content)
    {
        var file = Path.Combine(_site, host, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, content);
        return $"https://{host}/{path}";
    }

    /// <summary>
    /// Each call also writes the installer bytes to installerHost/dl/Setup.sh, and by default
    /// sha256 and size_bytes describe those bytes, so the manifest matches the download unless a
    /// test overrides one of them. The $$ raw string keeps single braces as JSON and interpolates
    /// with double braces.
    /// </summary>
    private string Manifest(string latest = "v1.2.0", string minimum = "1.0.0", string channel = "stable", string? sha256 = null, long? size = null, string appId = "x_artist_monitor", string installerHost = "objects.githubusercontent.com")
    {
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(_site, installerHost, "dl")).FullName, "Setup.sh"), _installer);
        return $$"""
{
  "schema_version": 1, "app_id": "{{appId}}", "latest_app_version": "{{latest}}", "minimum_supported_version": "{{minimum}}",
  "release_channel": "{{channel}}", "auto_update": { "enabled": true, "install_asset_id": "installer" },
  "distribution": { "release_page_url": "https://github.com/r/1" },
  "files": {
    "portable": { "file_name": "other.zip", "remote_url": "https://{{installerHost}}/dl/other.zip" },
    "installer": { "file_name": "Setup.sh", "remote_url": "https://{{installerHost}}/dl/Setup.sh",
                   "sha256": "{{sha256 ?? Convert.ToHexString(SHA256.HashData(_installer))}}", "size_bytes": {{size ?? _installer.Length}} }
  },
  "release_notes": { "en": "Fixes", "ja": "修正" }
}
""";
    }

    /// <summary>
    /// One HttpClient serves both the manifest client and the installer download, so Requests
    /// counts both kinds of request.
    /// </summary>
    private (UpdateService Service, ReleaseSiteHandler Handler) Create(int failuresFirst = 0)
    {
        var handler = new ReleaseSiteHandler(_site, failuresFirst);
        var http = new HttpClient(handler);
        return (new UpdateService(new ManifestClient(http), new UpdatePolicy(), http), handler);
    }

    [Fact]
    public async Task CheckAsync_OffersANewerStableReleaseAndStronglyRecommendsBelowTheMinimum()
    {
        var url = new Uri(Publish("github.com", "m/latest.json", Manifest()));
        var (service, _) = Create();

        // With latest v1.2.0 and minimum 1.0.0: 1.1.0 is offered the update, v0.9.0 is below the
        // minimum and gets a strongly recommended offer, 1.2.0 is already current, and asking on
        // the beta channel against a stable release gets no offer.
        var offered = await service.CheckAsync(url, "1.1.0");
        var belowMinimum = await service.CheckAsync(url, "v0.9.0");
        var current = await service.CheckAsync(url, "1.2.0");
        var otherChannel = await service.CheckAsync(url, "1.1.0", UpdateChannel.Beta);

        Assert.Null(offered.ErrorMessage);
        Assert.Equal((true, false, "https://objects.githubusercontent.com/dl/Setup.sh"), (offered.IsUpdateAvailable, offered.IsStronglyRecommended, offered.DownloadUrl));
        Assert.Equal(("Setup.sh", "https://github.com/r/1", "Fixes", "修正"), (offered.Manifest!.FileName, offered.Manifest.ReleasePageUrl, offered.Manifest.ReleaseNotesEn, offered.Manifest.ReleaseNotesJa));
        Assert.Equal((true, true), (belowMinimum.IsUpdateAvailable, belowMinimum.IsStronglyRecommended));
        Assert.Equal((false, null), (current.IsUpdateAvailable, current.ErrorMessage));
        Assert.Equal((false, null), (otherChannel.IsUpdateAvailable, otherChannel.ErrorMessage));
    }

    [Fact]
    public async Task CheckAsync_ReadsCamelCaseFieldsAndRetriesAServerError()
    {
        var url = new Uri(Publish("vendor-site.example", "latest.json", """
{ "schemaVersion": 2, "appId": "X_ARTIST_MONITOR", "latestAppVersion": "2.0", "minimumSupportedVersion": "1.5",
  "releaseChannel": "beta", "autoUpdateEnabled": true, "sha256Required": false,
  "remoteUrl": "https://downloads-cdn.example/s.exe", "sizeBytes": 10 }
"""));
        // The first request gets a 500, so a successful check needs a retry, which is why Requests
        // is expected to reach 2.
        var (service, handler) = Create(failuresFirst: 1);

        // Current 1.4 is below minimumSupportedVersion 1.5, so the offer is expected to be
        // strongly recommended.
        var outcome = await service.CheckAsync(url, "1.4", UpdateChannel.Beta);

        Assert.Null(outcome.ErrorMessage);
        Assert.Equal((true, true, 2), (outcome.IsUpdateAvailable, outcome.IsStronglyRecommended, handler.Requests));
        Assert.Equal(("https://downloads-cdn.example/s.exe", 10L, false), (outcome.DownloadUrl, outcome.Manifest!.SizeBytes, outcome.Manifest.Sha256Required));
    }

    [Fact]
    public async Task CheckAsync_ReportsEachManifestProblemWithoutThrowing()
    {
        var (service, handler) = Create();

        Assert.Equal("Update manifest must use HTTPS.", (await service.CheckAsync(new Uri("http://github.com/m.json"), "1.0.0")).ErrorMessage);
        Assert.Equal("Update manifest host is not allowed: evil.example", (await service.CheckAsync(new Uri("https://evil.example/m.json"), "1.0.0")).ErrorMessage);
        // The scheme and host checks above are expected to fail before any request is sent.
        Assert.Equal(0, handler.Requests);
        Assert.Equal("Manifest app_id does not match this app: other", (await service.CheckAsync(new Uri(Publish("github.com", "a.json", Manifest(appId: "other"))), "1.0.0")).ErrorMessage);
        // A single-number version such as "1" is expected to be reported as invalid.
        Assert.Equal("Manifest latest version is invalid: 1", (await service.CheckAsync(new Uri(Publish("github.com", "b.json", Manifest(latest: "1"))), "1.0.0")).ErrorMessage);
        Assert.Equal("Manifest requires SHA-256 but no hash was provided.", (await service.CheckAsync(new Uri(Publish("github.com", "c.json", Manifest(sha256: ""))), "1.0.0")).ErrorMessage);
        Assert.Equal("Manifest remote installer host is not allowed: cdn.evil.example", (await service.CheckAsync(new Uri(Publish("github.com", "d.json", Manifest(installerHost: "cdn.evil.example"))), "1.0.0")).ErrorMessage);
        // Content that is not JSON is expected to come back as an error message, not an exception.
        Assert.StartsWith("Manifest could not be loaded: Invalid JSON: ", (await service.CheckAsync(new Uri(Publish("github.com", "e.json", "not json")), "1.0.0")).ErrorMessage);
    }

    [Fact]
    public async Task DownloadAndVerifyInstallerAsync_KeepsAMatchingInstallerThatLaunches()
    {
        var (service, _) = Create();
        var check = await service.CheckAsync(new Uri(Publish("github.com", "m.json", Manifest())), "1.0.0");
        var folder = Path.Combine(_site, "updates");

        // The manifest's installer URL resolves to the Setup.sh that Manifest wrote under the site
        // folder; folder is the destination.
        var outcome = await service.DownloadAndVerifyInstallerAsync(check.Manifest!, folder);

        Assert.Equal((true, "verified", Path.Combine(folder, "Setup.sh")), (outcome.Success, outcome.Status, outcome.TargetPath));
        Assert.Equal(_installer, await File.ReadAllBytesAsync(outcome.TargetPath!));
        // The downloaded file has no execute bit, so it is set before launching the script.
        File.SetUnixFileMode(outcome.TargetPath!, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        new InstallerLauncher().Launch(outcome.TargetPath!);
        var ran = outcome.TargetPath + ".ran";
        // Polls up to 50 times at 100 ms, about five seconds, for the script's marker file.
        for (var wait = 0; wait < 50 && !File.Exists(ran); wait++)
        {
            await Task.Delay(100);
        }

        Assert.True(File.Exists(ran));
    }

    [Fact]
    public async Task DownloadAndVerifyInstallerAsync_DeletesAFileWhoseHashOrSizeDiffersAndRefusesABadFolder()
    {
        var (service, handler) = Create();
        var folder = Path.Combine(_site, "updates");
        var wrongHash = (await service.CheckAsync(new Uri(Publish("github.com", "h.json", Manifest(sha256: new string('0', 64)))), "1.0.0")).Manifest!;
        var wrongSize = (await service.CheckAsync(new Uri(Publish("github.com", "s.json", Manifest(size: 5))), "1.0.0")).Manifest!;
        var requests = handler.Requests;

        // A relative destination is expected to fail before any download, so the request count
        // stays unchanged.
        var badFolder = await service.DownloadAndVerifyInstallerAsync(wrongHash, "relative/folder");
        Assert.Equal(requests, handler.Requests);
        var hashOutcome = await service.DownloadAndVerifyInstallerAsync(wrongHash, folder);
        var sizeOutcome = await service.DownloadAndVerifyInstallerAsync(wrongSize, folder);

        Assert.Equal((false, "failed"), (badFolder.Success, badFolder.Status));
        Assert.StartsWith("Installer SHA-256 mismatch. Expected 000", hashOutcome.ErrorMessage);
        // Manifest(size: 5) declares 5 bytes while the installer is longer, and the expected
        // message reports the mismatch before download.
        Assert.Equal("Installer size mismatch before download. Expected 5 bytes, got " + _installer.Length + " bytes.", sizeOutcome.ErrorMessage);
        // Both mismatching files must be deleted, leaving the folder empty; GetFiles also needs
        // the folder to exist, or it throws.
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public void UpdatePolicy_ComparesVersionsWithALeadingVAndMatchesTheChannel()
    {
        var policy = new UpdatePolicy();

        // Expected: parts compare as numbers, so 1.10.0 is newer than 1.9.9, a leading v or V is
        // ignored, and 1.2 equals 1.2.0.
        Assert.True(policy.IsNewerVersion("v1.9.9", "V1.10.0"));
        Assert.False(policy.IsNewerVersion("1.2.0", "1.2"));
        Assert.False(policy.IsNewerVersion("garbage", "9.9.9"));
        Assert.True(policy.IsSupported("1", "2.0.0"));
        Assert.False(policy.IsSupported("1.9", "v2.0"));
        // No offer when auto-update is disabled, nor for a release on the Latest channel, even
        // though 2.0 is newer than 1.0.
        Assert.False(policy.ShouldOfferUpdate(new() { LatestAppVersion = "2.0", ReleaseChannel = UpdateChannel.Stable, AutoUpdateEnabled = false }, "1.0"));
        Assert.False(policy.ShouldOfferUpdate(new() { LatestAppVersion = "2.0", ReleaseChannel = UpdateChannel.Latest }, "1.0"));
    }
}

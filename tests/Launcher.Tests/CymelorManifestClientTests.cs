/*
 * The manifest client's checks, over a fake HTTP handler.
 */
using System.Net;
using Launcher.Application.Features.Launcher;
using Launcher.Domain.Manifests;
using Launcher.Infrastructure.Manifests;
using Microsoft.Extensions.Options;

namespace Launcher.Tests;

public sealed class CymelorManifestClientTests
{
    /// <summary>
    /// Sixty-four hex characters, the length of a SHA-256 written in hex.
    /// </summary>
    private static readonly string Sha = new('c', 64);

    /// <summary>
    /// Every request through this client gets the same JSON. Options default to only the manifest
    /// URL, so no local package applies.
    /// </summary>
    private static Task<GameManifest> Fetch(string json, LauncherOptions? options = null)
    {
        options ??= new LauncherOptions { ManifestUrl = TestSupport.ManifestUrl };
        CymelorManifestClient client = new(
            new HttpClient(new FakeHttpHandler(_ => TestSupport.Json(json))),
            Options.Create(options));
        return client.GetManifestAsync(CancellationToken.None);
    }

    [Fact]
    public async Task A_valid_manifest_is_mapped()
    {
        // The padded version " v9 " must come back trimmed to "v9"; the record comparison checks
        // all five fields at once.
        GameManifest manifest = await Fetch(TestSupport.ManifestJson(players: 12, version: " v9 ", sha256: Sha));

        Assert.Equal(new GameManifest(new Uri("https://launcher.test/banner.png"), new Uri("https://launcher.test/package.zip"), "v9", 12, Sha), manifest);
    }

    /// <summary>
    /// Each case breaks one rule: a plain http banner, an ftp download, no download_url, a blank
    /// version, negative players, a checksum of the wrong length, or a JSON null body.
    /// </summary>
    [Theory]
    [InlineData("""{"banner":"http://x/b.png","download_url":"https://x/p.zip","version_hash":"v"}""")]
    [InlineData("""{"banner":"https://x/b.png","download_url":"ftp://x/p.zip","version_hash":"v"}""")]
    [InlineData("""{"banner":"https://x/b.png","version_hash":"v"}""")]
    [InlineData("""{"banner":"https://x/b.png","download_url":"https://x/p.zip","version_hash":" "}""")]
    [InlineData("""{"banner":"https://x/b.png","download_url":"https://x/p.zip","version_hash":"v","players_online":-1}""")]
    [InlineData("""{"banner":"https://x/b.png","download_url":"https://x/p.zip","version_hash":"v","sha256":"abc"}""")]
    [InlineData("null")]
    public async Task Non_https_urls_missing_fields_negative_players_and_bad_checksums_are_rejected(string json)
    {
        // Every one of them must fail with InvalidDataException instead of giving a manifest.
        await Assert.ThrowsAsync<InvalidDataException>(() => Fetch(json));
    }

    /// <summary>
    /// A blank package_sha256 is passed over in favour of sha256, and checksum_sha256 on its own is
    /// also read.
    /// </summary>
    [Theory]
    [InlineData("\"package_sha256\":\"\",\"sha256\":\"SHA\"")]
    [InlineData("\"checksum_sha256\":\"SHA\"")]
    public async Task The_first_non_blank_checksum_field_is_taken(string checksumFields)
    {
        // This raw string uses two dollar signs, so single braces stay literal JSON and the
        // interpolation uses double braces.
        string json = $$"""{"banner":"https://x/b.png","download_url":"https://x/p.zip","version_hash":"v",{{checksumFields.Replace("SHA", Sha)}}}""";

        Assert.Equal(Sha, (await Fetch(json)).PackageSha256);
    }

    [Fact]
    public async Task A_non_success_status_throws_HttpRequestException()
    {
        // The client is built by hand because Fetch answers every request with JSON.
        CymelorManifestClient client = new(
            new HttpClient(new FakeHttpHandler(_ => new HttpResponseMessage(HttpStatusCode.NotFound))),
            Options.Create(new LauncherOptions { ManifestUrl = TestSupport.ManifestUrl }));

        await Assert.ThrowsAsync<HttpRequestException>(() => client.GetManifestAsync(CancellationToken.None));
    }

    /// <summary>
    /// The local checksum replaces the manifest's checksum. A blank one gives null even though the
    /// manifest carries Sha, and 64 upper-case hex characters are kept as given, case included.
    /// </summary>
    [Theory]
    [InlineData("", null)]
    [InlineData("DDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDD", "DDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDDD")]
    public async Task A_local_package_replaces_the_download_version_and_checksum(string localSha256, string? expectedSha256)
    {
        string package = Path.Combine(TestSupport.TempDirectory(), "local.zip");
        // Only the file's existence matters here; its content is not a real archive.
        File.WriteAllText(package, "zip");

        GameManifest manifest = await Fetch(TestSupport.ManifestJson(players: 5, sha256: Sha), new LauncherOptions
        {
            ManifestUrl = TestSupport.ManifestUrl,
            LocalPackagePath = package,
            LocalPackageVersionHash = "local-1",
            LocalPackageSha256 = localSha256,
        });

        // The download becomes the file URI of the local path, which the downloader reads from
        // disk.
        Assert.Equal(new Uri(package), manifest.DownloadUri);
        Assert.Equal("local-1", manifest.VersionHash);
        Assert.Equal(expectedSha256, manifest.PackageSha256);
        // Players online still comes from the server's manifest.
        Assert.Equal(5, manifest.PlayersOnline);
    }

    /// <summary>
    /// One case has a blank checksum but no file; the other has the file but a checksum that is not
    /// hex of the right length.
    /// </summary>
    [Theory]
    [InlineData("missing.zip", "")]
    [InlineData(null, "not-a-sha")]
    public async Task A_missing_local_package_or_a_bad_local_checksum_is_rejected(string? missingName, string localSha256)
    {
        string directory = TestSupport.TempDirectory();
        string package = Path.Combine(directory, missingName ?? "local.zip");
        // A null name means the file is created, so only the bad checksum can cause the rejection.
        if (missingName is null)
        {
            File.WriteAllText(package, "zip");
        }

        await Assert.ThrowsAsync<InvalidDataException>(() => Fetch(TestSupport.ManifestJson(), new LauncherOptions
        {
            ManifestUrl = TestSupport.ManifestUrl,
            LocalPackagePath = package,
            LocalPackageSha256 = localSha256,
        }));
    }
}

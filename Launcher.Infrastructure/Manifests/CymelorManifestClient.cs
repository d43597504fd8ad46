/*
 * Downloads the release manifest from the configured URL, checks it and turns it into a
 * GameManifest, then, when a local package path is set, points the download at that file instead.
 * GetManifestAsync drives every step in order: HTTP fetch, JSON parsing, MapManifest checks, then
 * ApplyLocalPackageOverride. A missing or malformed field ends as an InvalidDataException, and a
 * non-success HTTP status ends as an HttpRequestException. The settings are read once, in the
 * constructor.
 */
using System.Text.Json;
using Launcher.Application.Features.Launcher;
using Launcher.Application.Features.Launcher.Ports;
using Launcher.Domain.Manifests;
using Microsoft.Extensions.Options;

namespace Launcher.Infrastructure.Manifests;

public sealed class CymelorManifestClient : IManifestClient
{
    /// <summary>
    /// Web defaults match property names case-insensitively and read numbers written as strings, so
    /// "players_online": "12" is accepted; the snake_case names come from the attributes on
    /// ManifestResponse.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;
    private readonly LauncherOptions _options;

    public CymelorManifestClient(HttpClient httpClient, IOptions<LauncherOptions> options)
    {
        _httpClient = httpClient;
        _options = options.Value;
    }

    public async Task<GameManifest> GetManifestAsync(CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await _httpClient.GetAsync(_options.ManifestUrl, cancellationToken);
        // Any non-2xx status throws here, before the body is read.
        response.EnsureSuccessStatusCode();

        await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // A body of JSON null gives null and is turned into an InvalidDataException; malformed
        // JSON throws JsonException from the deserializer instead.
        ManifestResponse manifest = await JsonSerializer.DeserializeAsync<ManifestResponse>(
            stream,
            JsonOptions,
            cancellationToken)
            ?? throw new InvalidDataException("Manifest response is empty.");

        // The remote manifest is always checked first, so a broken remote manifest fails even when
        // a local package override is configured.
        return ApplyLocalPackageOverride(MapManifest(manifest));
    }

    /// <summary>
    /// Only the download URI, version hash and checksum are replaced; the banner and player count
    /// stay from the remote manifest. The checksum is never taken from the remote manifest: with no
    /// LocalPackageSha256 configured it becomes null.
    /// </summary>
    private GameManifest ApplyLocalPackageOverride(GameManifest manifest)
    {
        if (string.IsNullOrWhiteSpace(_options.LocalPackagePath))
        {
            return manifest;
        }

        Uri downloadUri = CreateLocalPackageUri(_options.LocalPackagePath);
        string versionHash = FirstNonEmpty(_options.LocalPackageVersionHash) ?? manifest.VersionHash;
        string? packageSha256 = FirstNonEmpty(_options.LocalPackageSha256);
        if (packageSha256 is not null && !IsSha256(packageSha256))
        {
            throw new InvalidDataException("Launcher local package SHA256 is invalid.");
        }

        return manifest with
        {
            DownloadUri = downloadUri,
            VersionHash = versionHash,
            PackageSha256 = packageSha256,
        };
    }

    /// <summary>
    /// A missing players_online counts as 0, and a negative value is rejected.
    /// </summary>
    private static GameManifest MapManifest(ManifestResponse manifest)
    {
        Uri bannerUri = ParseHttpsUri(manifest.Banner, "banner");
        Uri downloadUri = ParseHttpsUri(manifest.DownloadUrl, "download_url");
        string versionHash = RequireValue(manifest.VersionHash, "version_hash");
        int playersOnline = manifest.PlayersOnline ?? 0;
        if (playersOnline < 0)
        {
            throw new InvalidDataException("Manifest players_online cannot be negative.");
        }

        // The first non-blank of the three alternative checksum fields wins, so package_sha256 ""
        // with sha256 set uses sha256.
        string? packageSha256 = FirstNonEmpty(
            manifest.PackageSha256,
            manifest.Sha256,
            manifest.ChecksumSha256);
        if (packageSha256 is not null && !IsSha256(packageSha256))
        {
            throw new InvalidDataException("Manifest package SHA256 is invalid.");
        }

        return new GameManifest(bannerUri, downloadUri, versionHash, playersOnline, packageSha256);
    }

    private static Uri ParseHttpsUri(string value, string fieldName)
    {
        if (!Uri.TryCreate(RequireValue(value, fieldName), UriKind.Absolute, out Uri? uri)
            || uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidDataException($"Manifest field '{fieldName}' must be an absolute HTTPS URL.");
        }

        return uri;
    }

    private static Uri CreateLocalPackageUri(string packagePath)
    {
        // A relative setting is resolved against the process's current directory, and the result
        // becomes a file: URI.
        string fullPath = Path.GetFullPath(packagePath.Trim());
        if (!File.Exists(fullPath))
        {
            throw new InvalidDataException("Launcher local package path does not exist.");
        }

        return new Uri(fullPath);
    }

    /// <summary>
    /// A JSON property that is absent arrives as null and is rejected here. Values that pass come
    /// back trimmed.
    /// </summary>
    private static string RequireValue(string value, string fieldName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidDataException($"Manifest field '{fieldName}' is required.");
        }

        return value.Trim();
    }

    /// <summary>
    /// Returns null when every value is null or whitespace, so callers can fall back with "??".
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(static value => !string.IsNullOrWhiteSpace(value))?.Trim();
    }

    /// <summary>
    /// Checks for 64 hex characters, which is 32 bytes; upper and lower case are both accepted and
    /// kept as given.
    /// </summary>
    private static bool IsSha256(string value)
    {
        return value.Length == 64 && value.All(Uri.IsHexDigit);
    }

    private sealed record ManifestResponse(
        [property: System.Text.Json.Serialization.JsonPropertyName("banner")] string Banner,
        [property: System.Text.Json.Serialization.JsonPropertyName("download_url")] string DownloadUrl,
        [property: System.Text.Json.Serialization.JsonPropertyName("version_hash")] string VersionHash,
        [property: System.Text.Json.Serialization.JsonPropertyName("players_online")] int? PlayersOnline,
        [property: System.Text.Json.Serialization.JsonPropertyName("package_sha256")] string? PackageSha256,
        [property: System.Text.Json.Serialization.JsonPropertyName("sha256")] string? Sha256,
        [property: System.Text.Json.Serialization.JsonPropertyName("checksum_sha256")] string? ChecksumSha256);
}

/*
 * Checks the update feed for a newer Sierra Game Compiler release for this computer and downloads
 * its application archive. The feed is one JSON object: a list of releases, each with a version,
 * notes, a preview flag and one archive per platform ("windows" or "mac"; any other host takes the
 * Mac archive, as CompilerEngine takes the Mac bridge) giving its name, address (absolute or
 * relative to the feed), size and SHA-256. SGC_UPDATE_FEED points the check at another feed. A
 * download is written beside its destination, checked, and only then moved into place.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace JalveTo.SierraCompiler;

/// <summary>One release the feed offers for this computer, with what its download needs.</summary>
internal sealed record FrontendUpdate(string Version, string Notes, string AssetName, Uri Url, long Size, string Sha256);

internal sealed class FrontendUpdateService
{
    internal const string CurrentVersion = "2.3.24";
    internal const string OfficialFeed = "https://jalveto.com/sierra-game-compiler/updates.json";

    private static readonly JsonSerializerOptions FeedOptions = new() { PropertyNameCaseInsensitive = true };
    private readonly HttpClient http = new();

    private sealed record Feed(List<Release>? Releases);
    private sealed record Release(string Version, string? Notes, bool Preview, Dictionary<string, Archive>? Archives);
    private sealed record Archive(string Name, string Url, long Size, string Sha256);

    /// <summary>The feed address: SGC_UPDATE_FEED when set, else the official feed.</summary>
    internal static Uri FeedAddress
    {
        get
        {
            string? feed = Environment.GetEnvironmentVariable("SGC_UPDATE_FEED");
            return new Uri(string.IsNullOrWhiteSpace(feed) ? OfficialFeed : feed);
        }
    }

    private static string Platform => OperatingSystem.IsWindows() ? "windows" : "mac";

    /// <summary>
    /// Returns the newest release above CurrentVersion that has an archive for this computer, or
    /// null. Preview releases count only when includePreview is set; versions that are not plain
    /// dotted numbers are skipped.
    /// </summary>
    internal async Task<FrontendUpdate?> CheckAsync(bool includePreview, CancellationToken token = default)
    {
        Uri feedAddress = FeedAddress;
        using HttpResponseMessage response = await http.GetAsync(feedAddress, token);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"The update feed answered {(int)response.StatusCode} {response.ReasonPhrase}.");
        Feed feed = JsonSerializer.Deserialize<Feed>(await response.Content.ReadAsStringAsync(token), FeedOptions)
            ?? throw new InvalidDataException("The update feed is empty.");
        Version current = Version.Parse(CurrentVersion);
        (Version Number, Release Release, Archive Archive)? best = null;
        foreach (Release release in feed.Releases ?? [])
        {
            if (release.Preview && !includePreview) continue;
            if (!Version.TryParse(release.Version, out Version? number) || number <= current) continue;
            if (release.Archives is null || !release.Archives.TryGetValue(Platform, out Archive? archive)) continue;
            if (best is null || number > best.Value.Number) best = (number, release, archive);
        }
        if (best is not { } chosen) return null;
        return new FrontendUpdate(chosen.Release.Version, chosen.Release.Notes ?? "", chosen.Archive.Name,
            new Uri(feedAddress, chosen.Archive.Url), chosen.Archive.Size, chosen.Archive.Sha256);
    }

    /// <summary>
    /// Downloads the update's archive to a temporary file beside path, reporting the fraction done,
    /// and moves it to path only if its size and SHA-256 match the feed. On any failure the
    /// temporary file is deleted, nothing is put at path, and the exception says what went wrong.
    /// </summary>
    internal async Task DownloadAsync(FrontendUpdate update, string path, IProgress<double>? progress = null, CancellationToken token = default)
    {
        string full = Path.GetFullPath(path);
        string partial = full + ".partial";
        try
        {
            using (HttpResponseMessage response = await http.GetAsync(update.Url, HttpCompletionOption.ResponseHeadersRead, token))
            {
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"The update download answered {(int)response.StatusCode} {response.ReasonPhrase}.");
                using IncrementalHash sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                long received = 0;
                await using (Stream source = await response.Content.ReadAsStreamAsync(token))
                await using (FileStream target = File.Create(partial))
                {
                    byte[] buffer = new byte[81920];
                    int read;
                    while ((read = await source.ReadAsync(buffer, token)) > 0)
                    {
                        await target.WriteAsync(buffer.AsMemory(0, read), token);
                        sha.AppendData(buffer, 0, read);
                        received += read;
                        if (update.Size > 0) progress?.Report(Math.Min(1.0, (double)received / update.Size));
                    }
                }
                if (received != update.Size)
                    throw new InvalidDataException($"The downloaded update has {received} bytes, but the feed lists {update.Size}. Nothing was saved.");
                if (!Convert.ToHexString(sha.GetHashAndReset()).Equals(update.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The downloaded update does not match its SHA-256 checksum. Nothing was saved.");
            }
            File.Move(partial, full, true);
        }
        catch
        {
            if (File.Exists(partial)) File.Delete(partial);
            throw;
        }
    }
}

/*
 * Update check and download against a small feed server on 127.0.0.1 that serves files the test
 * writes at run time; SGC_UPDATE_FEED points the service at it and is restored afterwards.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JalveTo.SierraCompiler;
using Xunit;

namespace JalveTo.Tests;

/// <summary>
/// Each test instance starts its own HTTP listener and points SGC_UPDATE_FEED at it; Dispose puts
/// the variable back, closes the listener and deletes the folder.
/// </summary>
public sealed class FrontendUpdateTests : IDisposable
{
    /// <summary>
    /// Archive keys for this computer and the other one, so a release can be given archives for
    /// either platform or for both.
    /// </summary>
    private static readonly string Here = OperatingSystem.IsWindows() ? "windows" : "mac";
    private static readonly string Other = OperatingSystem.IsWindows() ? "mac" : "windows";
    /// <summary>
    /// Maps an absolute URL path to the bytes served for it; tests add, replace or remove entries
    /// between requests, and the server loop reads it on each request.
    /// </summary>
    private readonly Dictionary<string, byte[]> files = new();
    private readonly HttpListener listener = new();
    private readonly string? savedFeed = Environment.GetEnvironmentVariable("SGC_UPDATE_FEED");
    private readonly string folder = Directory.CreateTempSubdirectory("sgc-update-").FullName;
    private readonly byte[] archive = Encoding.ASCII.GetBytes("stand-in application archive");

    /// <summary>
    /// Asks the OS for a free loopback port by binding a TcpListener to port 0, then releases that
    /// port so HttpListener can use it.
    /// </summary>
    public FrontendUpdateTests()
    {
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose closes the listener, and the catch ends the
                // loop.
                try { context = await listener.GetContextAsync(); } catch { return; }
                // A known path is answered with its bytes and status 200; anything else is
                // answered with 404, which the download code surfaces as HttpRequestException.
                if (files.TryGetValue(context.Request.Url!.AbsolutePath, out byte[]? body))
                    await context.Response.OutputStream.WriteAsync(body);
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
        // The feed lives under /feed/, so a release's relative url "files/2.4.0.zip" resolves to
        // /feed/files/2.4.0.zip.
        Environment.SetEnvironmentVariable("SGC_UPDATE_FEED", $"http://127.0.0.1:{port}/feed/updates.json");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SGC_UPDATE_FEED", savedFeed);
        listener.Close();
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// One feed release with an archive per listed platform; every archive has the size 28, which
    /// the check test reads back.
    /// </summary>
    private static object Release(string version, bool preview, params string[] platforms) => new
    {
        version, notes = "Notes " + version, preview,
        archives = platforms.ToDictionary(p => p, p => new
        {
            name = $"SGC-{version}-{p}.zip", url = $"files/{version}.zip", size = 28,
            sha256 = "e0a4d1e2d3c5b6f7"
        })
    };

    private void Feed(params object[] releases)
        => files["/feed/updates.json"] = JsonSerializer.SerializeToUtf8Bytes(new { releases });

    /// <summary>
    /// Builds an offer directly, without a check: its URL is the feed URL with updates.json
    /// replaced by files/a.zip, and its size and uppercase SHA-256 hex are taken from the archive
    /// bytes.
    /// </summary>
    private FrontendUpdate Offer(string version) => new(version, "", "a.zip",
        new Uri(Environment.GetEnvironmentVariable("SGC_UPDATE_FEED")!.Replace("updates.json", "files/a.zip")),
        archive.Length, Convert.ToHexString(SHA256.HashData(archive)));

    /// <summary>
    /// Records every reported value at once on the reporting thread, so the last value can be read
    /// as soon as the download returns.
    /// </summary>
    private sealed class Recorder : IProgress<double>
    {
        public readonly List<double> Values = [];
        public void Report(double value) => Values.Add(value);
    }

    [Fact]
    public async Task CheckOffersNewestReleaseForThisComputerAndPreviewsOnlyWhenAsked()
    {
        // Without previews, 2.4.0 wins: 2.5.0 is a preview and 2.6.0 has no archive for this
        // computer. With previews allowed, 2.5.0 wins.
        Feed(Release("2.3.24", false, Here, Other), Release("2.4.0", false, Here, Other),
            Release("2.5.0", true, Here), Release("2.6.0", false, Other));
        FrontendUpdateService updater = new();

        FrontendUpdate? update = await updater.CheckAsync(false);
        Assert.Equal(("2.4.0", "Notes 2.4.0", $"SGC-2.4.0-{Here}.zip", 28L), (update?.Version, update?.Notes, update?.AssetName, update?.Size));
        Assert.EndsWith("/feed/files/2.4.0.zip", update!.Url.AbsoluteUri);
        // The same service instance is asked again, this time with previews allowed.
        Assert.Equal("2.5.0", (await updater.CheckAsync(true))?.Version);
    }

    [Fact]
    public async Task CheckComparesVersionsNumericallyAndGivesNullWhenNothingIsNewer()
    {
        // 2.3.24 sits beside 2.3.9, where a text comparison would rank 2.3.9 higher; null is
        // expected even with previews allowed.
        Feed(Release("2.3.9", false, Here), Release("2.3.24", false, Here), Release("1.99.0", false, Here));
        Assert.Null(await new FrontendUpdateService().CheckAsync(true));
    }

    [Fact]
    public async Task DownloadSavesTheVerifiedArchiveAndReportsProgress()
    {
        files["/feed/files/a.zip"] = archive;
        string path = Path.Combine(folder, "update.zip");
        Recorder progress = new();

        await new FrontendUpdateService().DownloadAsync(Offer("2.4.0"), path, progress);

        Assert.Equal(archive, File.ReadAllBytes(path));
        // The last progress value is 1.0, meaning complete.
        Assert.Equal(1.0, progress.Values.Last());
        // Only update.zip is in the folder, so no partial file is left next to it.
        Assert.Single(Directory.GetFiles(folder));
    }

    [Fact]
    public async Task CorruptedTruncatedOrMissingArchiveLeavesNothingAtPath()
    {
        FrontendUpdateService updater = new();
        string path = Path.Combine(folder, "update.zip");
        // The same length as the archive with one character changed, so the size matches but the
        // SHA-256 does not.
        files["/feed/files/a.zip"] = Encoding.ASCII.GetBytes("stand-in application archivE");
        var corrupted = await Assert.ThrowsAsync<InvalidDataException>(() => updater.DownloadAsync(Offer("2.4.0"), path));
        Assert.Contains("SHA-256", corrupted.Message);

        // Only the first 10 bytes are served, fewer than the offer's size, and the message reports
        // the count received.
        files["/feed/files/a.zip"] = archive[..10];
        var truncated = await Assert.ThrowsAsync<InvalidDataException>(() => updater.DownloadAsync(Offer("2.4.0"), path));
        Assert.Contains("10 bytes", truncated.Message);

        // Without an entry the server answers 404.
        files.Remove("/feed/files/a.zip");
        await Assert.ThrowsAsync<HttpRequestException>(() => updater.DownloadAsync(Offer("2.4.0"), path));
        // After all three failures the folder is empty, so nothing was left at the path or beside
        // it.
        Assert.Empty(Directory.GetFiles(folder));
    }
}

/*
 * The library workflow against a fake engine: scans answer in the engine's current format (profile
 * id = folder name); builds are recorded, failing or cancelling on request.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JalveTo.SierraCompiler;

namespace JalveTo.Tests;

/// <summary>
/// Drives SgcLibraryWorkflow through delegates: Scan and Build below stand for the engine, and
/// every call is logged in calls in order.
/// </summary>
public sealed class SgcLibraryWorkflowTests : IDisposable
{
    private readonly string temporary = Directory.CreateTempSubdirectory("sgc-workflow-").FullName;
    private readonly List<string> calls = [];
    private readonly FrontendPreferences preferences = new();
    /// <summary>
    /// Mixed into every fingerprint, so setting it later makes a rescan of the same folder give a
    /// new fingerprint.
    /// </summary>
    private string changed = "";
    /// <summary>
    /// failAt and cancelAt are zero-based build counts at which Build throws; -1 never matches.
    /// saves counts calls of the save callback.
    /// </summary>
    private int failAt = -1, cancelAt = -1, saves;

    private string Output => Path.Combine(temporary, "out");

    /// <summary>
    /// Both availability delegates return the same admit value, and the save callback only counts.
    /// </summary>
    private SgcLibraryWorkflow Workflow(bool admit = false) => new(preferences, Scan, Build, () => saves++, () => admit, () => admit);

    /// <summary>
    /// Checks for cancellation before recording the call. The fingerprint is the SHA-256 of target
    /// + id + changed, for example "c64kq1-64" at first and "c64kq1-64edited" after a change.
    /// </summary>
    private Task<JsonDocument> Scan(string target, string source, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        calls.Add("scan:" + target);
        // A null source is taken as the muleplus route, which needs no originals.
        string id = source == null ? "muleplus" : Path.GetFileName(source);
        string fingerprint = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(target + id + changed)));
        return Task.FromResult(JsonSerializer.SerializeToDocument(new { recognized = true, fingerprintSha256 = fingerprint,
            profile = new { id }, detected = new { edition = id }, output = new { compilerDefaults = new { mouse = true } }, resources = new { } }));
    }

    private Task<JsonDocument> Build(string target, string source, string output, string fingerprint, CompilerBuildOptions options, CancellationToken token)
    {
        // Counts earlier builds across all PrepareAsync runs, because calls is never cleared; the
        // call is recorded before any throw, so failed and cancelled builds still appear.
        int index = calls.Count(call => call.StartsWith("build:", StringComparison.Ordinal));
        calls.Add("build:" + target);
        // Cancellation is tested first, so an index matching both cancels.
        if (index == cancelAt) throw new OperationCanceledException();
        if (index == failAt) throw new InvalidOperationException("Synthetic failure");
        return Task.FromResult(JsonDocument.Parse("{\"success\":true}"));
    }

    /// <summary>An AGI game folder named after its profile.</summary>
    private string Game(string id)
    {
        // The folder's name is the id, which is what Scan reads back with Path.GetFileName.
        string folder = Directory.CreateDirectory(Path.Combine(temporary, "originals", id)).FullName;
        foreach (string file in new[] { "LOGDIR", "OBJECT", "WORDS.TOK", "VOL.0" })
            File.WriteAllText(Path.Combine(folder, file), id);
        return folder;
    }

    /// <summary>
    /// For each id it proposes the folder, checks it (one scan) and includes it, leaving every
    /// route checked and included.
    /// </summary>
    private async Task<SgcLibraryWorkflow> Included(string target, params string[] ids)
    {
        var workflow = Workflow();
        foreach (string id in ids)
        {
            workflow.ProposeSource(target, id, Game(id));
            await workflow.CheckFilesAsync(target, id);
            workflow.Include(target, id, true);
        }
        return workflow;
    }

    public void Dispose() => Directory.Delete(temporary, true);

    [Fact]
    public void EachComputerOffersItsEditions()
    {
        // Offering counts per computer, in the order of Targets, when neither native route is
        // admitted.
        Assert.Equal(new[] { 20, 18, 5, 6, 4, 3 }, SgcLibraryWorkflow.Targets.Select(target => Workflow().Offerings(target).Count));
        Assert.Contains(Workflow(true).Offerings("c64"), game => game.NativeDungeonMaster);
        Assert.Contains(Workflow(true).Offerings("atari"), game => game.NativeMonkeyAtari);
    }

    [Fact]
    public async Task FailedOrCancelledPreparationKeepsCompletedOutputs()
    {
        // Build 0 (kq1-64) succeeds and build 1 (sq1-64) throws.
        var workflow = await Included("c64", "kq1-64", "sq1-64");
        failAt = 1;
        var failed = await Assert.ThrowsAsync<SgcPreparationException>(() => workflow.PrepareAsync("c64", Output));
        Assert.Equal("kq1-64", Assert.Single(failed.Completed).GameId);
        Assert.Equal(("sq1-64", "preparing"), (failed.StoppedAt!.GameId, failed.StoppedAt.Phase));
        (failAt, cancelAt) = (-1, 3);
        var cancelled = await Assert.ThrowsAsync<SgcPreparationCanceledException>(() => workflow.PrepareAsync("c64", Output));
        Assert.Single(cancelled.Completed);
    }

    [Fact]
    public async Task ChangedOriginalsStopTheBatchWhileChecking()
    {
        var workflow = await Included("c64", "kq1-64");
        // The rescan's fingerprint now differs from the one recorded when the files were checked,
        // so the batch stops in the checking phase before any build.
        changed = "edited";
        var error = await Assert.ThrowsAsync<SgcPreparationException>(() => workflow.PrepareAsync("c64", Output));
        Assert.Equal("checking", error.StoppedAt!.Phase);
        Assert.DoesNotContain(calls, call => call.StartsWith("build:", StringComparison.Ordinal));
    }

    [Fact]
    public async Task CollectionScanChecksEveryComputerThatOffersTheGame()
    {
        var workflow = Workflow();
        Game("kq2-64");
        // The empty notes folder leads to no scan call at all.
        Directory.CreateDirectory(Path.Combine(temporary, "originals", "notes"));
        // Proposing a collection does not scan yet.
        workflow.ProposeCollection(Path.Combine(temporary, "originals"));
        Assert.Empty(calls);
        // The returned count matches the three scan calls, one per computer that offers kq2-64.
        Assert.Equal(3, await workflow.ScanCollectionForAllTargetsAsync(CancellationToken.None));
        Assert.Equal(new[] { "scan:c64", "scan:atari", "scan:msx2" }, calls);
        Assert.All(new[] { "c64", "atari", "msx2" }, target =>
            Assert.True(workflow.Ready(target, "kq2-64") && !workflow.Route(target, "kq2-64").Included));
        // No route is stored for a computer that does not offer the game.
        Assert.False(preferences.Routes.ContainsKey("adam:kq2-64"));
    }

    [Fact]
    public async Task IncludeNeedsACheckedSourceAndSavesAtOnce()
    {
        var workflow = Workflow();
        workflow.ProposeSource("c64", "kq1-64", Game("kq1-64"));
        // Including before CheckFilesAsync is refused.
        Assert.Throws<InvalidOperationException>(() => workflow.Include("c64", "kq1-64", true));
        Assert.Throws<InvalidOperationException>(() => workflow.Include("msx2", "muleplus", true));
        // The included score is ready without originals until a custom SID is chosen and checked.
        workflow.Include("c64", "muleplus", true);
        Assert.Equal(2, saves);
        // The fake Scan never reads the disk, so the folder does not need to exist.
        workflow.ProposeSource("c64", "muleplus", Path.Combine(temporary, "muleplus"));
        Assert.False(workflow.Ready("c64", "muleplus"));
        await workflow.CheckFilesAsync("c64", "muleplus");
        // After the check the route is ready again and no longer uses the included score.
        Assert.True(workflow.Ready("c64", "muleplus") && !workflow.Route("c64", "muleplus").UseIncludedScore);
    }

    [Fact]
    public async Task ReviewUsesTheFixedRecipes()
    {
        var workflow = await Included("c64", "kq1-64");
        var route = workflow.Route("c64", "kq1-64");
        (route.OutputKind, route.Options.OutputFormat) = ("both", "EasyFlash4M");
        var plan = workflow.Review("c64", Output);
        Assert.Equal(new[] { "c64", "floppy" }, plan.Select(item => item.Target));
        // The floppy item keeps format Auto whatever the route asked for, its title mentions the
        // first disk, and it goes to a different output than the cartridge.
        Assert.True(plan[1].Title.Contains("first disk") && plan[1].Options.OutputFormat == "Auto" && plan[0].Output != plan[1].Output);
        var native = await Included("c128-native", "sq1-64");
        // TitleMode Skip is set on the route, but the returned plan still uses Original.
        native.Route("c128-native", "sq1-64").Options.TitleMode = "Skip";
        Assert.Equal("Original", Assert.Single(native.Review("c128-native", Output)).Options.TitleMode);
    }

    [Fact]
    public void FeaturedOrderAndReleaseHighlights()
    {
        var offerings = Workflow(true).Offerings("c64");
        // FeaturedRank puts these three first among the c64 offerings when both native routes are
        // admitted.
        Assert.Equal(new[] { "dungeon-master", "sidewinder", "muleplus" },
            offerings.OrderBy(SgcLibraryWorkflow.FeaturedRank).Take(3).Select(game => game.Id));
        var sidewinder = offerings.Single(game => game.Id == "sidewinder");
        Assert.Equal(new SgcFeaturedChange(0, true), SgcLibraryWorkflow.FeaturedChange("2.3.16", sidewinder));
        // A copy marked unavailable has no featured change.
        Assert.Null(SgcLibraryWorkflow.FeaturedChange("2.3.16", sidewinder with { Available = false }));
    }
}

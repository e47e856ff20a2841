/*
 * Runs an end-to-end self-check of SgcLibraryWorkflow using fake scan and build delegates, so no
 * real original is read and no converter runs. The fakes record each call in shared lists and read
 * shared flags, and the test changes those flags between steps to force fingerprint changes, build
 * failures and cancellations. Workflows are built over fresh or reloaded FrontendPreferences to
 * check catalog offerings, Featured ordering, per-target verification, inclusion, collection
 * discovery, saved-preference roundtrips and the order of batch preparation. Each assertion goes
 * through Check, so the first failure aborts the run. A private temporary directory holds every
 * fixture and is deleted in the finally block.
 */
namespace JalveTo.SierraCompiler;

static class SgcLibraryWorkflowVerification
{
    /// <summary>
    /// Returns an anonymous summary on success and throws InvalidOperationException at the first
    /// failed check. Later checks depend on state left by earlier steps (routes, inclusion, cleared
    /// call lists), so reordering steps changes what each check sees.
    /// </summary>
    internal static async Task<object> RunAsync()
    {
        var passed = new List<string>();
        // Throws with the message prefixed on a false value; otherwise records the message, so the
        // passed list holds only checks that succeeded, in execution order.
        void Check(bool value, string message)
        {
            if (!value) throw new InvalidOperationException("Library workflow verification failed: " + message);
            passed.Add(message);
        }

        // The "N" format gives 32 hex digits with no hyphens, so the directory name is unique per
        // run and keeps the "sgc-library-workflow-" prefix that the finally block checks before
        // deleting.
        string temporary = Path.Combine(Path.GetTempPath(), "sgc-library-workflow-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporary);
        // calls and requests record every invocation of the fake scanner and builder, and many
        // checks compare their contents or counts to prove that a step did or did not start tool
        // work.
        var calls = new List<string>();
        var requests = new List<SgcPreparation>();
        // Switches shared with the fakes: changed alters every fingerprint FakeScan computes,
        // failBuild and cancelBuild make FakeBuild throw, and cancelAfter cancels the build whose
        // running request count equals it.
        bool changed = false, failBuild = false, cancelBuild = false;
        int cancelAfter = int.MaxValue, saves = 0;
        // Creates (or reuses, since CreateDirectory accepts an existing folder) a subfolder of the
        // temporary root and returns its path; the folder name is what FakeScan reports as the
        // game title.
        string Fixture(string name)
        {
            string directory = Path.Combine(temporary, name);
            Directory.CreateDirectory(directory);
            return directory;
        }
        // Stands in for the scanner: it honors cancellation before recording anything, then
        // returns a matching scan whose fingerprint and title come only from the target and folder
        // name, never from file contents.
        Task<System.Text.Json.JsonDocument> FakeScan(string target, string source, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            calls.Add("scan:" + target);
            // For "muleplus" and "another-world" the title is the target itself; any other target
            // takes the source folder's name, so pointing the "kq1-64" route at a folder named
            // "sq1-64" yields a mismatched title.
            string title = target is "muleplus" or "another-world" ? target : Path.GetFileName(source);
            // Lowercase hex of SHA-256 over "target:title", with ":changed" appended while changed
            // is set; the result is always 64 characters, and one target/title pair always gets
            // the same value unless the flag flips.
            string fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{target}:{title}{(changed ? ":changed" : "")}"))).ToLowerInvariant();
            return Task.FromResult(System.Text.Json.JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(new
            {
                match = true,
                contentFingerprint = fingerprint,
                candidate = new { title },
                originalProfileEvidence = new { method = "Synthetic explicit edition" },
                options = new
                {
                    capabilities = new
                    {
                        profileTitleChoice = false, mouseSupported = true, musicSupported = true,
                        alternateGraphicsSupported = true, speechSupported = true,
                        titles = new { titleOptions = new[] { "Original", "Skip" }, suppliedTitleChoice = "Skip" }
                    }
                }
            })));
        }
        // Stands in for the converter: it records the call and a full SgcPreparation for the
        // request, then throws or returns an empty successful result depending on the shared
        // flags.
        Task<System.Text.Json.JsonDocument> FakeBuild(
            string target, string source, string output, string fingerprint,
            CompilerBuildOptions options, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            calls.Add("build:" + target);
            requests.Add(new SgcPreparation("fixture", "fixture", target, source, output, fingerprint, options));
            // The request is recorded before this test, so with cancelAfter = 2 the second build
            // of a batch is logged and then canceled; requests.Count therefore includes the
            // canceled build.
            if (cancelBuild || requests.Count == cancelAfter) throw new OperationCanceledException(token);
            if (failBuild) throw new InvalidOperationException("Synthetic conversion failure");
            return Task.FromResult(System.Text.Json.JsonDocument.Parse("{\"success\":true,\"outputs\":[]}"));
        }

        try
        {
            // This preferences object is shared by workflow and later saved to disk, so routes
            // changed through workflow are what the reload checks see.
            var preferences = new FrontendPreferences();
            var workflow = new SgcLibraryWorkflow(
                preferences, new SgcScan(FakeScan), new SgcBuild(FakeBuild),
                () => saves++);
            // Offerings are counted per target in the order of Targets; SequenceEqual with six
            // counts also requires Targets to hold exactly six entries.
            Check(SgcLibraryWorkflow.Targets.Select(target => workflow.Offerings(target).Count).SequenceEqual([20, 18, 5, 6, 4, 3]),
                "native Sidewinder and MULE development editions appear under each actual computer");
            // OrderBy with FeaturedRank as the key sorts offerings into Featured order; the check
            // expects the two "muleplus" editions first and no NativeMule offering after them.
            var adamFeatured = workflow.Offerings("adam").OrderBy(SgcLibraryWorkflow.FeaturedRank).ToArray();
            Check(adamFeatured.Take(2).Select(game => game.Id).SequenceEqual(["muleplus", "muleplus-f18a"])
                && adamFeatured.Skip(2).All(game => !game.NativeMule),
                "both standard and F18A ADAM MULE+ editions appear before Sierra games in Featured order");
            // Compares each NativeMule offering's FeaturedRank with a newly built C64 "muleplus"
            // offering, so every native alias must share that one rank on every target.
            Check(SgcLibraryWorkflow.Targets.All(target => workflow.Offerings(target).Where(game => game.NativeMule)
                .All(game => SgcLibraryWorkflow.FeaturedRank(game) == SgcLibraryWorkflow.FeaturedRank(new(
                    "muleplus", "MULE+", "c64", true, null, null, true)))),
                "native MULE+ aliases retain the same Featured priority as the C64 edition");
            var sidewinder = new SgcOffering("sidewinder", "Sidewinder", "c64", true, null, null, true);
            // FeaturedChange returns null when a release does not highlight the offering and
            // otherwise an object with Priority and IsNew; the check expects "2.3.16" to highlight
            // the available c64 sidewinder at priority 0 as new, "2.3.19" to highlight it without
            // NEW, and any unavailable or non-c64 copy, as well as "2.3.14", to give null.
            Check(SgcLibraryWorkflow.FeaturedChange("2.3.16", sidewinder) is { Priority: 0, IsNew: true }
            && SgcLibraryWorkflow.FeaturedChange("2.3.16", sidewinder with { Available = false }) is null
            && SgcLibraryWorkflow.FeaturedChange("2.3.16", sidewinder with { Target = "atari" }) is null
            && SgcLibraryWorkflow.FeaturedChange("2.3.14", sidewinder) is null
            && SgcLibraryWorkflow.FeaturedChange("2.3.19", sidewinder) is { Priority: 0, IsNew: false }
            && SgcLibraryWorkflow.FeaturedChange("2.3.19", sidewinder with { Available = false }) is null
            && SgcLibraryWorkflow.FeaturedChange("2.3.19", sidewinder with { Target = "atari" }) is null,
            "only the available Native C64 Sidewinder card gets the 2.3.16 Featured headline and NEW badge");
            SgcOffering kq1c64 = workflow.Offering("c64", "kq1-64"), sq1c64 = workflow.Offering("c64", "sq1-64");
            // Under "2.3.16", "kq1-64" and "sq1-64" on c64 follow sidewinder at priorities 1 and 2
            // without NEW, and every other offering on every target must give null for that
            // release.
            Check(SgcLibraryWorkflow.FeaturedChange("2.3.16", kq1c64) is { Priority: 1, IsNew: false }
            && SgcLibraryWorkflow.FeaturedChange("2.3.16", sq1c64) is { Priority: 2, IsNew: false }
            && SgcLibraryWorkflow.FeaturedChange("2.3.19", kq1c64) is null
            && SgcLibraryWorkflow.Targets.SelectMany(workflow.Offerings).Where(game => game.Id != sidewinder.Id && !(game.Target == "c64" && game.Id is "kq1-64" or "sq1-64"))
            .All(game => SgcLibraryWorkflow.FeaturedChange("2.3.16", game) is null),
            "selected C64 walking updates follow Sidewinder in Featured without NEW badges or changing other tabs and future releases");
            // updateWorkflow takes an extra fifth delegate returning true; only its Offerings
            // lists are used by the release loops below.
            var updateWorkflow = new SgcLibraryWorkflow(
                new FrontendPreferences(), new SgcScan(FakeScan), new SgcBuild(FakeBuild), () => saves++,
                () => true);
            // Featured order expected at the head of each tab for "2.3.17"; targets missing from
            // the map fall back to an empty array, so every offering there must give null.
            Dictionary<string, string[]> expectedUpdates = new()
            {
                ["c64"] = ["sidewinder", "kq1-64", "sq1-64", "kq2-64", "kq3-64", "kq4-64", "sq2-64", "pq1-64", "lsl-64", "sq0-64"],
                ["atari"] = ["monkey-native-atari", "kq1-64", "sq1-64", "kq2-64", "kq3-64", "kq4-64", "sq2-64", "pq1-64", "lsl-64"],
                ["ti99"] = ["bc-64"]
            };
            foreach (string target in SgcLibraryWorkflow.Targets)
            {
                var offerings = updateWorkflow.Offerings(target);
                string[] expected = expectedUpdates.GetValueOrDefault(target) ?? [];
                // Offerings without a highlight get int.MaxValue, so they sort after all
                // highlighted ones, and ThenBy(FeaturedRank) keeps their usual Featured order; for
                // c64 the ten ids listed must come first in exactly that order.
                var ordered = offerings.OrderBy(game => SgcLibraryWorkflow.FeaturedChange("2.3.17", game)?.Priority ?? int.MaxValue)
                    .ThenBy(SgcLibraryWorkflow.FeaturedRank).ToArray();
                Check(ordered.Take(expected.Length).Select(game => game.Id).SequenceEqual(expected)
                    && offerings.Where(game => !expected.Contains(game.Id)).All(game => SgcLibraryWorkflow.FeaturedChange("2.3.17", game) is null),
                    "2.3.17 selected updates lead Featured on their actual computer: " + target);
                // Each highlighted offering must be an update (IsNew false), must lose its
                // highlight when unavailable, and must not carry over into "2.3.20".
                Check(offerings.Where(game => expected.Contains(game.Id)).All(game =>
                        SgcLibraryWorkflow.FeaturedChange("2.3.17", game) is { IsNew: false } &&
                        SgcLibraryWorkflow.FeaturedChange("2.3.17", game with { Available = false }) is null &&
                        SgcLibraryWorkflow.FeaturedChange("2.3.20", game) is null),
                    "2.3.17 highlights are updates, available-only and confined to this release: " + target);
                // Everything after the highlighted prefix must equal the non-highlighted offerings
                // sorted by FeaturedRank alone, so a highlight never reshuffles the rest of the
                // tab.
                Check(ordered.Skip(expected.Length).Select(game => game.Id)
                    .SequenceEqual(offerings.Where(game => !expected.Contains(game.Id)).OrderBy(SgcLibraryWorkflow.FeaturedRank).Select(game => game.Id)),
                    "unchanged Featured order is retained after the updated titles: " + target);
            }

            // Same three checks for "2.3.18": only atari and c64 have highlighted ids, and every
            // other tab must have none.
            Dictionary<string, string[]> expectedPictureFixUpdates = new()
            {
                ["atari"] = ["monkey-native-atari", "sq0-64", "sq1-64", "sq2-64"],
                ["c64"] = ["sq2-64"]
            };
            foreach (string target in SgcLibraryWorkflow.Targets)
            {
                var offerings = updateWorkflow.Offerings(target);
                string[] expected = expectedPictureFixUpdates.GetValueOrDefault(target) ?? [];
                var ordered = offerings.OrderBy(game => SgcLibraryWorkflow.FeaturedChange("2.3.18", game)?.Priority ?? int.MaxValue)
                    .ThenBy(SgcLibraryWorkflow.FeaturedRank).ToArray();
                Check(ordered.Take(expected.Length).Select(game => game.Id).SequenceEqual(expected)
                    && offerings.Where(game => !expected.Contains(game.Id)).All(game => SgcLibraryWorkflow.FeaturedChange("2.3.18", game) is null),
                    "2.3.18 five selected updates lead only the affected computer tabs: " + target);
                Check(offerings.Where(game => expected.Contains(game.Id)).All(game =>
                        SgcLibraryWorkflow.FeaturedChange("2.3.18", game) is { IsNew: false } &&
                        SgcLibraryWorkflow.FeaturedChange("2.3.18", game with { Available = false }) is null),
                    "2.3.18 available update badges and persistent selection rules: " + target);
            }

            // Same checks for "2.3.19", where c64 leads with sidewinder and then "sq2-64",
            // matching the earlier sidewinder assertion for that release.
            Dictionary<string, string[]> expectedNativeUpdates = new()
            {
                ["atari"] = ["sq0-64", "sq1-64", "sq2-64"],
                ["c64"] = ["sidewinder", "sq2-64"]
            };
            foreach (string target in SgcLibraryWorkflow.Targets)
            {
                var offerings = updateWorkflow.Offerings(target);
                string[] expected = expectedNativeUpdates.GetValueOrDefault(target) ?? [];
                var ordered = offerings.OrderBy(game => SgcLibraryWorkflow.FeaturedChange("2.3.19", game)?.Priority ?? int.MaxValue)
                    .ThenBy(SgcLibraryWorkflow.FeaturedRank).ToArray();
                Check(ordered.Take(expected.Length).Select(game => game.Id).SequenceEqual(expected)
                    && offerings.Where(game => !expected.Contains(game.Id)).All(game => SgcLibraryWorkflow.FeaturedChange("2.3.19", game) is null),
                    "native 2.3.19 selected updates lead only their actual tabs: " + target);
                Check(offerings.Where(game => expected.Contains(game.Id)).All(game =>
                        SgcLibraryWorkflow.FeaturedChange("2.3.19", game) is { IsNew: false } &&
                        SgcLibraryWorkflow.FeaturedChange("2.3.19", game with { Available = false }) is null &&
                        SgcLibraryWorkflow.FeaturedChange("2.3.20", game) is null),
                    "native 2.3.19 update badges remain available-only and version-scoped: " + target);
            }

            // Walks every NativeMule offering on the non-c64 targets and ties readiness,
            // NeedsOriginal, settings text and inclusion to MulePlusNativeRoutes.IsAvailable for
            // that target.
            foreach (string drawingTarget in SgcLibraryWorkflow.Targets.Where(target => target != "c64"))
                foreach (var item in workflow.Offerings(drawingTarget).Where(offering => offering.NativeMule))
                {
                    bool qualified = MulePlusNativeRoutes.IsAvailable(drawingTarget);
                    Check(item.Available == qualified && workflow.Ready(drawingTarget, item.Id) == qualified
                        && !workflow.NeedsOriginal(drawingTarget, item.Id),
                        "only the selected software-qualified native MULE needs no originals and is ready: " + SgcLibraryWorkflow.BackendTarget(item));
                    // The range strips the "muleplus-" prefix from CompilerTarget, so a compiler
                    // target of "muleplus-x" passes "x" to SettingsDescription.
                    string settings = MulePlusNativeRoutes.SettingsDescription(item.CompilerTarget["muleplus-".Length..], item.Available);
                    Check(settings.Contains(qualified ? "Ready to prepare" : "in development", StringComparison.Ordinal)
                        && (!qualified || !settings.Contains("cannot be prepared", StringComparison.Ordinal)),
                        "native MULE settings describe the selected availability: " + drawingTarget + "/" + item.Id);
                    if (qualified)
                    {
                        // Inclusion is switched back off right after the check so this loop leaves
                        // no native MULE route included for the batches prepared later.
                        workflow.Include(drawingTarget, item.Id, true);
                        Check(workflow.Route(drawingTarget, item.Id).Included
                            && workflow.Review(drawingTarget, temporary).Single().Target == item.CompilerTarget,
                            "qualified native MULE can be included and uses its fixed native route: " + drawingTarget);
                        workflow.Include(drawingTarget, item.Id, false);
                    }
                    else
                    {
                        // An unqualified edition must refuse inclusion with
                        // InvalidOperationException and must remain unincluded afterwards.
                        bool refused = false;
                        try { workflow.Include(drawingTarget, item.Id, true); }
                        catch (InvalidOperationException) { refused = true; }
                        Check(refused && !workflow.Route(drawingTarget, item.Id).Included,
                            "unqualified native MULE cannot be included: " + drawingTarget + "/" + item.Id);
                    }
                    // Command-line arguments with no source option are parsed; Source must stay
                    // null, meaning a native MULE build needs no original files.
                    var buildArguments = Program.ParseBuildArguments(
                    [
                        "--build", "--target", SgcLibraryWorkflow.BackendTarget(item), "--output", temporary
                    ]);
                    Check(buildArguments.Source == null,
                        "native MULE CLI permits included score without original files: " + buildArguments.Target);
                }
            // Every step above used only catalog data, so the shared call log must still be empty.
            Check(calls.Count == 0, "drawing development editions and rejecting inclusion start no scanner or converter");

            // Offerings flagged Other are excluded, leaving the reviewed editions in catalog
            // order.
            Check(workflow.Offerings("c128-native").Where(game => !game.Other).Select(game => game.Id)
                .SequenceEqual(["kq1-64", "sq1-64"]), "C128 Native retains its reviewed KQ1 and SQ1 editions");
            workflow.ProposeSource("c128-native", "sq1-64", Fixture("sq1-64"));
            // CheckFilesAsync is the explicit step that runs FakeScan; Include is expected to
            // reject a route before it has been checked.
            await workflow.CheckFilesAsync("c128-native", "sq1-64");
            workflow.Include("c128-native", "sq1-64", true);
            // Setting "Skip" here lets the next check prove the c128-native review ignores the
            // user's title mode and uses "Original".
            workflow.Route("c128-native", "sq1-64").Options.TitleMode = "Skip";
            var c128Reviews = workflow.Review("c128-native", Path.Combine(temporary, "C128 outputs"));
            Check(c128Reviews.Count == 1 && c128Reviews[0].Target == "c128-native"
                && c128Reviews[0].Options.TitleMode == "Original",
                "C128 Native dispatches a separate fixed Original recipe");
            // Saving and reloading a separate file checks that "c128-native" survives as the
            // selected System value.
            preferences.System = "c128-native";
            var c128Preferences = Path.Combine(temporary, "c128-preferences.json");
            preferences.Save(c128Preferences);
            Check(FrontendPreferences.Load(c128Preferences).System == "c128-native",
                "C128 Native tab roundtrips in saved preferences");

            // Both logs are cleared so the following checks count only tool calls made from here
            // on.
            calls.Clear();
            requests.Clear();
            Check(workflow.Offerings("msx2").Where(game => !game.Other).Select(game => game.Id)
                .SequenceEqual(["kq1-64", "kq2-64", "kq3-64", "sq1-64"]), "MSX2 retains KQ1, KQ2, KQ3 and SQ1");
            Check(workflow.Offerings("ti99").Where(game => !game.Other).Select(game => game.Id)
                .SequenceEqual(["bc-64", "kq1-64", "sq1-64"]), "TI99 retains Black Cauldron, KQ1 and SQ1");
            // F18aEnhanced offerings must also carry the enhanced edition text in their titles, so
            // the two variants stay distinguishable from the standard cards.
            Check(workflow.Offerings("adam").Where(game => !game.Other).Select(game => game.Id)
                .SequenceEqual(["kq1-64", "sq1-64", "kq1-adam-f18a-128k", "sq1-adam-f18a-128k"])
                && workflow.Offerings("adam").Where(game => game.F18aEnhanced)
                    .All(game => game.Title.Contains("ADAM F18A Enhanced 128K", StringComparison.Ordinal)),
                "ADAM retains two separately identified F18A Enhanced 128K Sierra cards");
            workflow.ProposeSource("c64", "kq1-64", Fixture("kq1-64"));
            // Proposing a source or a collection only records locations: no scan runs,
            // VerifiedFingerprint stays empty and the route is not Ready.
            workflow.ProposeCollection(temporary);
            Check(calls.Count == 0 && workflow.Route("c64", "kq1-64").VerifiedFingerprint.Length == 0
                && !workflow.Ready("c64", "kq1-64"),
                "startup catalog target view and proposed locations never scan or convert");
            bool rejected = false;
            // Include on an unchecked route must throw without silently starting a scan.
            try { workflow.Include("c64", "kq1-64", true); } catch (InvalidOperationException) { rejected = true; }
            Check(rejected && calls.Count == 0, "an unchecked source cannot be included or trigger an implicit check");
            await workflow.CheckFilesAsync("c64", "kq1-64");
            // After the explicit check exactly one scan has run, for target c64.
            Check(calls.SequenceEqual(["scan:c64"]) && workflow.Ready("c64", "kq1-64"),
                "only explicit Check files authorizes original validation");
            // Defaults are expected to follow the fake scan's suppliedTitleChoice of "Skip", while
            // Mouse stays off even though the scan reports mouse support.
            Check(workflow.Route("c64", "kq1-64").Options.TitleMode == "Skip"
                && !workflow.Route("c64", "kq1-64").Options.Mouse,
                "verified edition defaults include the supported title mode and mouse recipe");
            workflow.Include("c64", "kq1-64", true);
            int before = calls.Count;
            // Review builds only an in-memory summary; no tool call happens and the output folder
            // is not created.
            var reviews = workflow.Review("c64", Path.Combine(temporary, "outputs"));
            Check(calls.Count == before && reviews.Count == 1 && !Directory.Exists(Path.Combine(temporary, "outputs")),
                "Include and Review only update selection and in-memory preparation summary");
            // Inclusion and verification are stored per target, so the atari route for the same id
            // stays untouched.
            Check(!workflow.Route("atari", "kq1-64").Included && !workflow.Ready("atari", "kq1-64"),
                "included selection and verification stay separate for each target");
            // current is the live route object; later checks read it after failed or canceled
            // replacements to prove its fields were not overwritten.
            var current = workflow.Route("c64", "kq1-64");
            string oldSource = current.Source, oldFingerprint = current.VerifiedFingerprint;
            // The folder is named "sq1-64", so FakeScan reports that title for the "kq1-64" route
            // and the check is expected to fail with InvalidDataException.
            workflow.ProposeSource("c64", "kq1-64", Fixture("sq1-64"));
            rejected = false;
            try { await workflow.CheckFilesAsync("c64", "kq1-64"); } catch (InvalidDataException) { rejected = true; }
            // After the failure the old source, fingerprint and inclusion remain, and the rejected
            // candidate is cleared from PendingSource.
            Check(rejected && current.Source == oldSource && current.VerifiedFingerprint == oldFingerprint
                && current.PendingSource.Length == 0 && current.Included,
                "wrong-game replacement retains the old valid source and selection");
            workflow.ProposeSource("c64", "kq1-64", Fixture("sq1-64"));
            // The token is canceled before the call, so FakeScan would throw at
            // ThrowIfCancellationRequested; the exception is swallowed and only the route state is
            // checked.
            using (var canceled = new CancellationTokenSource())
            {
                canceled.Cancel();
                try { await workflow.CheckFilesAsync("c64", "kq1-64", canceled.Token); }
                catch (OperationCanceledException) { }
            }
            Check(current.Source == oldSource && current.VerifiedFingerprint == oldFingerprint
                && current.PendingSource.Length == 0,
                "canceled source replacement retains the old valid source");
            // CancelPendingSource must drop the candidate without a scan and leave the verified
            // source ready and included.
            workflow.ProposeSource("c64", "kq1-64", Fixture("discarded candidate"));
            before = calls.Count;
            workflow.CancelPendingSource("c64", "kq1-64");
            Check(workflow.Ready("c64", "kq1-64") && current.Included && current.Source == oldSource && calls.Count == before,
                "Keep current files discards only the unverified candidate without work");
            var savedFile = Path.Combine(temporary, "preferences.json");
            preferences.Save(savedFile);
            // Reloading from disk must restore inclusion and verification for c64 only, with no
            // scanner call, because readiness comes from the saved fingerprint.
            var restarted = new SgcLibraryWorkflow(FrontendPreferences.Load(savedFile), new SgcScan(FakeScan), new SgcBuild(FakeBuild), () => {});
            before = calls.Count;
            Check(restarted.Ready("c64", "kq1-64") && restarted.Route("c64", "kq1-64").Included
                && !restarted.Route("atari", "kq1-64").Included && calls.Count == before,
                "saved per-target inclusion and explicit verification restore without tool calls");

            string collectionRoot = Fixture("collection");
            string collectionGame = Fixture(Path.Combine("collection", "kq1-64"));
            // Seven named files are written into a folder named after the profile id; the
            // discovery check relies on this folder layout and folder name, and FakeScan derives
            // the title from the name alone.
            foreach (string file in new[] { "logdir", "picdir", "viewdir", "snddir", "object", "words.tok", "vol.0" })
                File.WriteAllText(Path.Combine(collectionGame, file), "private synthetic discovery fixture");
            var collectionPreferences = new FrontendPreferences();
            var collection = new SgcLibraryWorkflow(collectionPreferences, new SgcScan(FakeScan), new SgcBuild(FakeBuild), () => {});
            before = calls.Count;
            collection.ProposeCollection(collectionRoot);
            // ProposeCollection only stores the root; nothing is checked until
            // ScanCollectionAsync.
            Check(calls.Count == before && !collection.Ready("c64", "kq1-64"),
                "choosing a collection folder leaves every file unchecked until Start scan");
            // Exactly one candidate is found and scanned once; it becomes Ready but not Included,
            // and no outputs folder is created.
            int found = await collection.ScanCollectionAsync("c64", CancellationToken.None);
            Check(found == 1 && calls.Count == before + 1 && collection.Ready("c64", "kq1-64")
                && !collection.Route("c64", "kq1-64").Included && !Directory.Exists(Path.Combine(collectionRoot, "outputs")),
                "explicit Start scan discovers and checks candidates without conversion or inclusion");
            // Included is set directly on the route object, and the rescan afterwards must keep
            // both the chosen source and that inclusion.
            collection.Route("c64", "kq1-64").Included = true;
            string selectedSource = collection.Route("c64", "kq1-64").Source;
            await collection.ScanCollectionAsync("c64", CancellationToken.None);
            Check(collection.Route("c64", "kq1-64").Source == selectedSource && collection.Route("c64", "kq1-64").Included,
                "collection discovery preserves an existing verified source and inclusion");

            // Three profile folders are set up for an all-targets scan, with a scanner that logs
            // "target:title" and a builder that counts calls and always throws, so any build
            // attempt during discovery would fail the run.
            string globalRoot = Fixture("global collection");
            var globalCalls = new List<string>();
            int globalBuilds = 0;
            foreach (string folder in new[] { "kq1-64", "sq1-64", "kq2-64" })
                foreach (string file in new[] { "logdir", "picdir", "viewdir", "snddir", "object", "words.tok", "vol.0" })
                    File.WriteAllText(Path.Combine(Fixture(Path.Combine("global collection", folder)), file), "private global discovery fixture");
            var globalPreferences = new FrontendPreferences();
            var global = new SgcLibraryWorkflow(
                globalPreferences,
                new SgcScan((target, source, token) =>
                {
                    token.ThrowIfCancellationRequested();
                    string title = Path.GetFileName(source);
                    globalCalls.Add(target + ":" + title);
                    // Rejects kq1-64 only on c128-native, so one route fails validation while
                    // other routes for the same folder can still succeed.
                    if (target == "c128-native" && title == "kq1-64")
                        throw new InvalidDataException("Synthetic native-only edition rejection");
                    string fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                        System.Text.Encoding.UTF8.GetBytes("global:" + target + ":" + title))).ToLowerInvariant();
                    return Task.FromResult(System.Text.Json.JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(new
                    {
                        match = true,
                        targetSupportsGame = target != "adam-f18a" || title != "sq1-64",
                        contentFingerprint = fingerprint,
                        candidate = new { title },
                        originalProfileEvidence = new { method = "Synthetic independently checked edition" },
                        options = new
                        {
                            capabilities = new
                            {
                                profileTitleChoice = false, mouseSupported = true, musicSupported = true,
                                titles = new { titleOptions = new[] { "Original", "Skip" }, suppliedTitleChoice = "Original" }
                            }
                        }
                    })));
                }),
                new SgcBuild((target, source, output, fingerprint, options, token) =>
                {
                    globalBuilds++;
                    throw new InvalidOperationException("Collection discovery must never build a game");
                }),
                () => {});

            // Seeds routes before discovery: a verified, included, customized c64 route, an msx2
            // route with a pending replacement, and customized adam options; discovery must leave
            // all of them as they are.
            var kept = global.Route("c64", "kq1-64");
            string keptSource = Fixture("previous verified originals");
            kept.Source = kept.VerifiedSource = keptSource;
            kept.VerifiedProfile = "kq1-64";
            // A distinctive 64-character fingerprint the scanner never produces, so the check can
            // tell it was not overwritten.
            kept.VerifiedFingerprint = new string('a', 64);
            kept.Included = true;
            kept.OptionsCustomized = true;
            kept.Options.OutputFormat = "EasyFlash4M";
            var pending = global.Route("msx2", "kq1-64");
            string pendingSource = pending.PendingSource = Fixture("chosen replacement originals");
            var customized = global.Route("adam", "sq1-64");
            customized.OptionsCustomized = true;
            customized.Options.EngineSupport = "full";

            global.ProposeCollection(globalRoot);
            Check(globalCalls.Count == 0, "choosing a global collection still starts no scanner");
            // The single explicit scan is expected to report 15 discovered routes and leave
            // "sq1-64" ready on all six tabs.
            int discovered = await global.ScanCollectionForAllTargetsAsync(CancellationToken.None);
            Check(discovered == 15 && SgcLibraryWorkflow.Targets.All(target => global.Ready(target, "sq1-64")),
                "one explicit collection scan checks supported Sierra originals across all six computer tabs");
            // Fingerprints include the target, so native routes differ from c64; only three c64
            // scans, one per folder, show that the base recognition runs once per candidate.
            Check(SgcLibraryWorkflow.Targets.Where(target => target != "c64")
                .All(target => global.Route(target, "sq1-64").VerifiedFingerprint != global.Route("c64", "sq1-64").VerifiedFingerprint)
                && globalCalls.Count(call => call.StartsWith("c64:", StringComparison.Ordinal)) == 3,
                "each native route uses its own validation while each candidate gets only one base Sierra recognition");
            // The rejected c128-native kq1-64 route and the unsupported F18A sq1-64 route must
            // stay unverified while other routes for the same folders become ready.
            Check(!global.Ready("c128-native", "kq1-64") && !global.Ready("adam", "sq1-adam-f18a-128k")
                && global.Ready("ti99", "kq1-64") && global.Ready("adam", "kq1-adam-f18a-128k"),
                "a rejected or recognized-but-unbuildable target cannot bless that route or hide other supported native editions");
            // "kq2-64" is scanned only for the targets that offer it, and no route key is created
            // for adam.
            Check(global.Ready("msx2", "kq2-64") &&
                !global.Offerings("adam").Any(item => item.ProfileId == "kq2-64") &&
                !globalPreferences.Routes.ContainsKey("adam:kq2-64") &&
                globalCalls.Where(call => call.EndsWith(":kq2-64", StringComparison.Ordinal))
                    .SequenceEqual(["c64:kq2-64", "atari:kq2-64", "msx2:kq2-64"]),
                "unoffered target/title pairs are neither scanned nor added to preferences");
            Check(kept.Source == keptSource && kept.VerifiedFingerprint == new string('a', 64) && kept.Included
                && kept.Options.OutputFormat == "EasyFlash4M" && pending.PendingSource == pendingSource
                && pending.VerifiedFingerprint.Length == 0 && customized.OptionsCustomized
                && customized.Options.EngineSupport == "full",
                "global discovery preserves verified sources, inclusion, custom options and a pending replacement choice");
            // Only the seeded c64 route may be included; no other route in the preferences may be
            // included and the throwing builder must never have been called.
            Check(globalBuilds == 0 && globalPreferences.Routes.Where(item => item.Key != "c64:kq1-64").All(item => !item.Value.Included),
                "global discovery never converts or automatically includes a new game");

            // Customizes the c64 kq1-64 route and sets OutputKind "both", so the batch below
            // should produce a cartridge and a floppy build for it.
            current.OptionsCustomized = true;
            current.Options.Mouse = true;
            current.Options.OutputFormat = "EasyFlash4M";
            current.OutputKind = "both";
            workflow.ProposeSource("c64", "sq1-64", Fixture("sq1-64"));
            await workflow.CheckFilesAsync("c64", "sq1-64");
            workflow.Include("c64", "sq1-64", true);
            calls.Clear();
            requests.Clear();
            // Expected order: both included routes are rescanned first, then kq1-64 yields
            // "build:c64" and "build:floppy" and sq1-64 yields "build:c64", which gives 3
            // completed outputs.
            var completed = await workflow.PrepareAsync("c64", Path.Combine(temporary, "batch outputs"));
            Check(calls.SequenceEqual(["scan:c64", "scan:c64", "build:c64", "build:floppy", "build:c64"]) && completed.Count == 3,
                "Prepare validates every selected edition before sequential cartridge/floppy dispatch");
            // The cartridge request keeps the custom format and mouse, the floppy request uses
            // "Auto" but keeps mouse, and all three outputs are different folders.
            Check(requests[0].Options.Mouse && requests[0].Options.OutputFormat == "EasyFlash4M"
                && requests[1].Options.OutputFormat == "Auto" && requests[1].Options.Mouse
                && requests.Select(request => request.Output).Distinct().Count() == 3,
                "explicit cartridge recipe and independent fixed floppy recipe use separate output folders");
            Check(!Directory.Exists(Path.Combine(temporary, "batch outputs")),
                "recording backend dispatch test performs no real conversion or output write");

            calls.Clear(); requests.Clear();
            // With changed set, every rescan now produces a different fingerprint from the stored
            // one, so Prepare must throw SgcPreparationException before any build is requested.
            changed = true;
            rejected = false;
            try { await workflow.PrepareAsync("c64", Path.Combine(temporary, "changed originals")); }
            catch (SgcPreparationException) { rejected = true; }
            Check(rejected && requests.Count == 0 && !Directory.Exists(Path.Combine(temporary, "changed originals")),
                "changed original fingerprints stop the entire batch before any conversion");
            changed = false;
            // For each remaining target a kq1-64 route is checked, included and prepared alone;
            // the single request must target that name and have it as its own path segment in the
            // output path.
            foreach (string target in new[] { "atari", "msx2", "adam", "ti99" })
            {
                workflow.ProposeSource(target, "kq1-64", Fixture("kq1-64"));
                await workflow.CheckFilesAsync(target, "kq1-64");
                workflow.Include(target, "kq1-64", true);
                requests.Clear();
                await workflow.PrepareAsync(target, Path.Combine(temporary, "native outputs"));
                Check(requests.Count == 1 && requests[0].Target == target
                    && requests[0].Output.Contains(Path.DirectorySeparatorChar + target + Path.DirectorySeparatorChar),
                    "canonical backend and output isolation retained: " + target);
            }
            // Each F18A offering is pointed at a folder named after its ProfileId, so FakeScan
            // returns the profile title and the route records it as VerifiedProfile.
            foreach (var offering in workflow.Offerings("adam").Where(game => game.F18aEnhanced))
            {
                workflow.ProposeSource("adam", offering.Id, Fixture(offering.ProfileId));
                await workflow.CheckFilesAsync("adam", offering.Id);
                workflow.Include("adam", offering.Id, true);
                Check(workflow.Ready("adam", offering.Id)
                    && workflow.Route("adam", offering.Id).VerifiedProfile == offering.ProfileId
                    && workflow.Route("adam", offering.Id) != workflow.Route("adam", offering.ProfileId),
                    "F18A original profile validation retains an independent saved route: " + offering.Id);
                // Sets engine support to "full" so the batch check can show that the fixed F18A
                // recipe replaces it with "automatic".
                workflow.Route("adam", offering.Id).Options.EngineSupport = "full";
            }
            calls.Clear(); requests.Clear();
            // Three requests are expected: the standard adam route, then two "adam-f18a" builds
            // with automatic engine support, game-specific optimizations off and separate outputs.
            await workflow.PrepareAsync("adam", Path.Combine(temporary, "ADAM variant outputs"));
            Check(requests.Count == 3 && requests[0].Target == "adam"
                && requests.Skip(1).All(request => request.Target == "adam-f18a"
                    && request.Options.EngineSupport == "automatic"
                    && !request.Options.GameSpecificOptimizations)
                && requests.Select(request => request.Output).Distinct().Count() == 3,
                "standard ADAM and fixed F18A recipes dispatch separately without overlapping outputs");
            // All three scans must come before the first build, so a failed recheck would stop the
            // batch before any conversion.
            Check(calls.SequenceEqual(["scan:adam", "scan:adam-f18a", "scan:adam-f18a", "build:adam", "build:adam-f18a", "build:adam-f18a"]),
                "every ADAM variant rechecks its original before any converter starts");

            preferences.Save(savedFile);
            // Reloading confirms the standard adam route and both F18A routes keep their own
            // verification and inclusion.
            var adamRestarted = new SgcLibraryWorkflow(FrontendPreferences.Load(savedFile), new SgcScan(FakeScan), new SgcBuild(FakeBuild), () => {});
            Check(adamRestarted.Ready("adam", "kq1-64") && adamRestarted.Ready("adam", "kq1-adam-f18a-128k")
                && adamRestarted.Ready("adam", "sq1-adam-f18a-128k") && adamRestarted.Route("adam", "kq1-64").Included
                && adamRestarted.Route("adam", "kq1-adam-f18a-128k").Included,
                "existing ADAM routes and new F18A routes roundtrip independently");

            // Reuses the earlier collection workflow; the single kq1-64 folder is expected to
            // verify both the standard and the F18A route without including either.
            int adamDiscovered = await collection.ScanCollectionAsync("adam", CancellationToken.None);
            Check(adamDiscovered == 2 && collection.Ready("adam", "kq1-64")
                && collection.Ready("adam", "kq1-adam-f18a-128k") && !collection.Route("adam", "kq1-adam-f18a-128k").Included,
                "explicit ADAM collection scan checks both variants without including either");

            // A fresh workflow is used so only the routes this section includes take part in its
            // batches.
            var other = new SgcLibraryWorkflow(new FrontendPreferences(), new SgcScan(FakeScan), new SgcBuild(FakeBuild), () => {});
            Check(other.Ready("c64", "muleplus") && !other.NeedsOriginal("c64", "muleplus"),
                "included VALROVO MULE score can be selected without a user original or hidden scanner");
            other.Include("c64", "muleplus", true);
            calls.Clear(); requests.Clear();
            await other.PrepareAsync("c64", Path.Combine(temporary, "MULE outputs"));
            // The included-score route scans with title "muleplus" during Prepare, passes a null
            // source, and carries the fake's 64-character fingerprint.
            Check(calls.SequenceEqual(["scan:muleplus", "build:muleplus"]) && requests[0].Source == null && requests[0].Fingerprint.Length == 64,
                "MULE score is freshly checked only during explicit Prepare before its canonical route");
            string customScore = Path.Combine(temporary, "private synthetic score.sid");
            File.WriteAllText(customScore, "private synthetic score fixture");
            before = calls.Count;
            // Proposing a custom score file stops the route being Ready, while UseIncludedScore
            // stays true until the new file is checked.
            other.ProposeSource("c64", "muleplus", customScore);
            Check(calls.Count == before && !other.Ready("c64", "muleplus") && other.Route("c64", "muleplus").UseIncludedScore,
                "choosing a custom SID keeps the old bundled score until Check files succeeds");
            await other.CheckFilesAsync("c64", "muleplus");
            requests.Clear();
            await other.PrepareAsync("c64", Path.Combine(temporary, "custom score outputs"));
            // After the check, UseIncludedScore turns off and the single request passes the custom
            // path to the "muleplus" target.
            Check(!other.Route("c64", "muleplus").UseIncludedScore && requests.Single().Source == customScore
                && requests.Single().Target == "muleplus", "explicitly verified custom MULE music reaches its canonical converter unchanged");
            other.Include("c64", "muleplus", false);
            other.ProposeSource("c64", "another-world", Fixture("another-world"));
            await other.CheckFilesAsync("c64", "another-world");
            other.Include("c64", "another-world", true);
            requests.Clear();
            await other.PrepareAsync("c64", Path.Combine(temporary, "AW outputs"));
            Check(requests.Single().Target == "another-world", "Another World retains its native canonical converter route");
            failBuild = true;
            rejected = false;
            // The only included route fails on its first build, so the exception must report zero
            // completed outputs.
            try { await other.PrepareAsync("c64", Path.Combine(temporary, "failed outputs")); }
            catch (SgcPreparationException exception) { rejected = exception.Completed.Count == 0; }
            Check(rejected, "a conversion failure stops the batch and reports completed output count honestly");
            failBuild = false;
            cancelBuild = true;
            rejected = false;
            // With cancelBuild set the first build throws OperationCanceledException, which must
            // reach the caller.
            try { await other.PrepareAsync("c64", Path.Combine(temporary, "canceled outputs")); }
            catch (OperationCanceledException) { rejected = true; }
            Check(rejected, "conversion cancellation propagates without continuing to another game");
            cancelBuild = false;
            other.Include("c64", "muleplus", true);
            requests.Clear();
            // Both "muleplus" and "another-world" are now included; with cancelAfter = 2 the
            // second build request throws, so one output is complete and two requests are logged.
            cancelAfter = 2;
            rejected = false;
            try { await other.PrepareAsync("c64", Path.Combine(temporary, "partially canceled outputs")); }
            catch (SgcPreparationCanceledException exception)
            {
                rejected = exception.Completed.Count == 1 && requests.Count == 2;
            }
            Check(rejected, "canceling a later conversion reports earlier completed outputs without claiming the canceled output");

            // checks equals the number of messages recorded by Check; the remaining fields are
            // fixed values.
            return new { ok = true, tool = "Sierra Game Compiler", checks = passed.Count, passed,
                networkCalls = 0, supportedBrowserLaunches = 0, learningApiUsed = false, outputsWritten = false };
        }
        finally
        {
            // Deletion goes ahead only when the full path lies under the temp root (matched
            // case-insensitively on Windows) and the folder name keeps the expected prefix;
            // otherwise the method throws instead of deleting.
            string full = Path.GetFullPath(temporary), tempRoot = Path.GetFullPath(Path.GetTempPath());
            if (!full.StartsWith(tempRoot.EndsWith(Path.DirectorySeparatorChar) ? tempRoot : tempRoot + Path.DirectorySeparatorChar,
                    OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
                || !Path.GetFileName(full).StartsWith("sgc-library-workflow-", StringComparison.Ordinal))
                throw new InvalidOperationException("Workflow test cleanup escaped its private directory.");
            Directory.Delete(full, true);
        }
    }
}

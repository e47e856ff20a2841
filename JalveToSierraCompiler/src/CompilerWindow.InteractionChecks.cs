/*
 * Runs a scripted check of the main compiler window and returns a summary object once every check
 * has passed. A private temporary directory holds the engine, the settings and the output, and the
 * profile variable is pointed into it for the run. A Node script records each call, and the steps
 * build a real window and drive it through its library actions: support and help links, target
 * switching, source proposals, file checks, estimates and the review window. Preparation is then
 * run in success, partial-failure, cancellation and preflight-failure modes. Each Check throws on
 * the first failure and records its label otherwise, and the finally block restores the variable
 * and deletes only that private directory.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using CompilerPreferences = JalveTo.SierraCompiler.FrontendPreferences;
using JalveTo.DesktopLibrary;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace JalveTo.SierraCompiler;

sealed partial class CompilerWindow : Window
{
    /// <summary>
    /// Runs on the UI thread. It pumps the Avalonia dispatcher itself rather than blocking on
    /// tasks, and it returns an anonymous summary whose checks field is the number of labels that
    /// passed.
    /// </summary>
    internal static object VerifyInteractions()
    {
        // Waits for a handler task while running queued dispatcher jobs, so that continuations
        // posted back to the UI thread can run. A plain blocking wait on this thread would leave
        // them queued.
        void Complete(Task task)
        {
            var timer = Stopwatch.StartNew();
            // Polls every 10 ms for at most 15 seconds. A handler that waits on the 60-second
            // cancel script without being cancelled therefore ends as a timeout instead of hanging
            // the run.
            while (!task.IsCompleted && timer.Elapsed < TimeSpan.FromSeconds(15))
            {
                Dispatcher.UIThread.RunJobs();
                Thread.Sleep(10);
            }
            // Tasks that never finish are reported as a timeout before GetResult is reached, so
            // GetResult never blocks here.
            if (!task.IsCompleted) throw new TimeoutException("The synthetic UI handler did not finish.");
            // GetResult rethrows a faulted handler's own exception rather than an
            // AggregateException, so a handler failure stops the whole verification.
            task.GetAwaiter().GetResult();
            // A final pump flushes UI work that was posted as the task completed, so the snapshot
            // read by the next check is current.
            Dispatcher.UIThread.RunJobs();
        }

        // Format "N" gives 32 hex digits with no hyphens. The "sgc-manual-ui-" prefix is what the
        // cleanup guard in the finally block requires before it deletes anything.
        var temporary = Path.Combine(Path.GetTempPath(), "sgc-manual-ui-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporary);
        // The previous value, which may be null, is kept so the finally block can put it back.
        var previousProfile = Environment.GetEnvironmentVariable("SGC_FRONTEND_PROFILE");
        // Points the profile variable into the private directory, so anything that reads it during
        // the run sees only temporary files.
        Environment.SetEnvironmentVariable("SGC_FRONTEND_PROFILE",
            Path.Combine(temporary, "private-profile"));
        // Collects the label of every passing check, in order. Its count and contents form the
        // returned summary.
        var passed = new List<string>();
        // Declared outside the try so the finally block can close the window even when
        // construction or a check throws.
        CompilerWindow? window = null;
        try
        {
            // Throws at the first false condition, which aborts all later steps. A label is
            // recorded only after its condition holds.
            void Check(bool value, string label)
            {
                if (!value) throw new InvalidOperationException("Synthetic UI check failed: " + label);
                passed.Add(label);
            }
            var engineRoot = Path.Combine(temporary, "engine");
            // The script is written where the engine under engineRoot is expected to find its Mac
            // backend, below Platforms/Mac/GameCompiler/Backend.
            var backend = Path.Combine(engineRoot, "Platforms/Mac/GameCompiler/Backend");
            Directory.CreateDirectory(backend);
            // The first script appends its mode to a relative "calls" file, answers only "scan",
            // and throws on any other mode. The profile id is the folder name given after
            // --source, or muleplus when there is none. For example, a source folder named kq1-64
            // yields the id kq1-64.
            File.WriteAllText(Path.Combine(backend, "mac-compiler.mjs"), """
import fs from 'node:fs';import path from 'node:path';const mode=process.argv[2];fs.appendFileSync('calls',mode+'\n');if(mode!=='scan')throw Error('No conversion authorized');const p=process.argv.indexOf('--source');const id=p<0?'muleplus':path.basename(process.argv[p+1]);console.log(JSON.stringify({recognized:true,fingerprintSha256:'a'.repeat(64),profile:{id},detected:{edition:'Synthetic original'},output:{compilerDefaults:{mouse:true,gameSpecificOptimizationsSupported:false}},resources:{}}));
""");
            // The checks read calls under engineRoot. They therefore rely on the script running
            // with that folder as its working directory, and an absent file means no script was
            // ever started.
            var callsFile = Path.Combine(engineRoot, "calls");
            // The folder is named after the game id so that the scanning script reports a profile
            // id that matches the kq1-64 card.
            var source = Path.Combine(temporary, "kq1-64");
            Directory.CreateDirectory(source);
            // Starts on C64 with kq1-64 selected, the guide dismissed and update checks off, so
            // opening the window starts no network or guide work.
            var preferences = new CompilerPreferences
            {
                Game = "kq1-64", System = "c64", GuideDismissed = true,
                AutoCheckUpdates = false, LastOutput = Path.Combine(temporary, "output")
            };
            // Seeds a remembered source for the C64 KQ1 route. Later checks show that this path
            // alone does not make the route Ready.
            preferences.Route("c64", "kq1-64").Source = source;
            // The report callback and the link callback record what they receive instead of
            // showing dialogs or opening a browser. The checks count these lists to prove which
            // reports and links were produced.
            var presentedReports = new List<JalveTo.DesktopLibrary.LibraryPreparationReport>();
            var supportLinks = new List<string>();
            // The window shares this preferences object, so later direct edits to its routes are
            // visible to the window's workflow.
            window = new CompilerWindow(preferences, new CompilerEngine(engineRoot),
                Path.Combine(temporary, "settings.json"), false,
                async report => { presentedReports.Add(report); await Task.CompletedTask; },
                url => { supportLinks.Add(url); return Task.CompletedTask; });
            // Measuring and arranging at a fixed size of 1220 by 960 runs layout without showing
            // the window, so logical descendants exist for the lookups below.
            window.Measure(new Size(1220, 960));
            window.Arrange(new Rect(0, 0, 1220, 960));
            window.UpdateLayout();
            Dispatcher.UIThread.RunJobs();
            // The actual main window is verified rather than a parallel synthetic UI: its shared
            // presentation shell, icon, appearance and card state are the Mac and Windows user state.
            Check(window.Icon is not null && ReferenceEquals(window.Content, window.shell),
                "main window uses the actual shared library shell and JalveTo icon");
            Check(window.RequestedThemeVariant == ThemeVariant.Light,
                "both Mac and Windows keep the approved light appearance");
            // An absent calls file and a null active operation show that startup restored the 20
            // C64 cards without scanning.
            Check(!File.Exists(callsFile) && window.active is null
                && window.shell.Snapshot.Games.Count == 20,
                "startup restores all C64 cards without checking or preparing originals");

            // Builds a second, separate engine fixture used only for the Dungeon Master visibility
            // checks, so the main engine's catalog is left unchanged.
            var dungeonEngine = Path.Combine(temporary, "dungeon-catalog-fixture");
            var dungeonCatalog = Path.Combine(dungeonEngine, "AGI-64_Compiler", "release-catalog.json");
            var dungeonTarget = Path.Combine(dungeonEngine, "targets", "dungeon-master-native");
            Directory.CreateDirectory(Path.GetDirectoryName(dungeonCatalog)!);
            Directory.CreateDirectory(dungeonTarget);
            // The catalog lists kq3-64 and dungeon-master as targets. In this form the
            // dungeon-master entry carries no requiresBuild flag.
            const string HiddenCatalog = """
{"schema":"agi64-release-catalog-v1","targetSchema":"agi64-target-catalog-v12","added":["kq3-64","dungeon-master"],
"targets":{"kq3-64":{"id":"kq3-64","titleKey":"game.title.kq3"},
"dungeon-master":{"id":"dungeon-master","titleKey":"game.title.dungeon-master"}}}
""";
            // No catalog file exists yet at this point, and the card is still expected to be
            // unavailable.
            Check(!DungeonMasterNativeRoutes.IsAvailable(() => dungeonCatalog),
                "Dungeon Master remains hidden with no host admission");
            // Builds a host id from the OS and the process architecture. For example, Windows on
            // x64 gives "win32-x64", and any non-Windows host on Arm64 gives "darwin-arm64".
            var hostId = $"{(OperatingSystem.IsWindows() ? "win32" : "darwin")}" +
                $"-{(System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.Arm64 ? "arm64" : "x64")}";
            var hostExecutable = OperatingSystem.IsWindows()
                ? "DungeonMaster-Native-Converter.exe" : "DungeonMaster-Native-Converter";
            // The manifest bytes are serialized once and kept, because the checksum file written
            // later must hash exactly these bytes.
            var hostManifest = JsonSerializer.SerializeToUtf8Bytes(new
            {
                format = "sgc-dungeon-master-native-runtime-1",
                target = "dungeon-master",
                host = hostId,
                entry = hostExecutable,
                coldOriginalConversion = true
            });
            // The entry file is written as plain text. Only its presence matters here, and it is
            // never run.
            File.WriteAllBytes(Path.Combine(dungeonTarget, "runtime-manifest.json"), hostManifest);
            File.WriteAllText(Path.Combine(dungeonTarget, hostExecutable),
                "synthetic visibility fixture only, not executable");
            // Writes the catalog, with or without the admission flag, and a checksum file named
            // after the given host.
            void WriteDungeonArtifact(bool admitHost, string host)
            {
                // Admission inserts "requiresBuild":true into the dungeon-master target entry by
                // replacing text. The match depends on that exact spelling of the entry in
                // HiddenCatalog.
                var catalog = admitHost
                    ? HiddenCatalog.Replace("\"dungeon-master\":{\"id\":\"dungeon-master\"", "\"dungeon-master\":{\"id\":\"dungeon-master\",\"requiresBuild\":true")
                    : HiddenCatalog;
                File.WriteAllText(dungeonCatalog, catalog);
                // The file holds the lowercase hex SHA-256 of the manifest followed by a newline,
                // which is 64 characters and then the newline.
                File.WriteAllText(Path.Combine(dungeonEngine, "targets", "dungeon-master-native", $"{host}-sha256.txt"),
                    Convert.ToHexString(SHA256.HashData(hostManifest)).ToLowerInvariant() + "\n");
            }
            // The catalog is present but without the flag, and the card must stay hidden.
            WriteDungeonArtifact(false, hostId);
            Check(!DungeonMasterNativeRoutes.IsAvailable(() => dungeonCatalog),
                "selected-only Dungeon Master metadata cannot expose the card");
            // The flag is set but the checksum file is written under a non-matching host name, and
            // the card is still expected to be hidden.
            WriteDungeonArtifact(true, "wrong-host");
            Check(!DungeonMasterNativeRoutes.IsAvailable(() => dungeonCatalog),
                "Dungeon Master visibility is specific to the admitted architecture");
            // Flag and checksum are both written for the running host. This is the combination
            // under which the next window is expected to show the card.
            WriteDungeonArtifact(true, hostId);
            // A separate window over the dungeon fixture engine and its own settings file. The
            // finally block closes it even if a check fails.
            var dungeonWindow = new CompilerWindow(new CompilerPreferences
            {
                System = "c64", GuideDismissed = true, AutoCheckUpdates = false
            }, new CompilerEngine(dungeonEngine), Path.Combine(temporary, "dungeon-ui-settings.json"), true);
            try
            {
                // Single throws unless exactly one dungeon-master card exists, so a missing or
                // duplicated card fails here.
                var dungeonCard = dungeonWindow.shell.Snapshot.Games.Single(card => card.Id == "dungeon-master");
                Check(dungeonCard.Title == "Dungeon Master — C64 Native" &&
                    dungeonCard.ArtworkKey == "dungeon-master" &&
                    dungeonCard.SourceHint.Contains("graphics.dat", StringComparison.Ordinal) &&
                    dungeonCard.SourceHint.Contains("dungeon.dat", StringComparison.Ordinal) && dungeonCard.CanLocateFiles &&
                    !dungeonCard.FilesReady && !dungeonCard.Included && dungeonWindow.active is null,
                    "admitted native Dungeon Master uses the actual C64 library card and original-data selection without scanning");
                // 4,202,560 bytes is 8,256 bytes more than 4 MiB (4,194,304), and the size note is
                // expected to mention 4 MiB.
                Check(dungeonCard.EstimatedBytes == 4_202_560 &&
                    dungeonCard.EstimatedSizeNote.Contains("4 MiB", StringComparison.Ordinal),
                    "native Dungeon Master card describes its 4 MiB cartridge and save-disk requirements");
            }
            finally { dungeonWindow.Close(); }
            // Passes Check through, so the persistence checks add to the same passed list and
            // abort the run in the same way.
            VerifyImmediateSelectionPersistence(temporary, engineRoot, source, Check);

            // Support is a deterministic website handoff, not a fake game toggle or a hidden file operation.
            Complete(window.HandleLibraryAction(new("support")));
            // SequenceEqual requires exactly one recorded link. A duplicate open or a wrong
            // address fails the check.
            Check(supportLinks.SequenceEqual(["https://buymeacoffee.com/sample-author"]) &&
                !File.Exists(callsFile) && window.active is null,
                "Buy Me a Coffee opens only the established support website without checking or preparing games");
            // The help window is built but never shown. Its logical tree is searched for the
            // button whose text block reads exactly "Report Bug…".
            var helpWindow = window.CreateHelpWindow();
            var reportBugButton = helpWindow.GetLogicalDescendants().OfType<Button>().Single(button =>
                button.GetLogicalDescendants().OfType<TextBlock>().Any(text => text.Text == "Report Bug…"));
            // A Tag that is not a string becomes null here, which fails the check below.
            string? reportBugTag = reportBugButton.Tag as string;
            Check(reportBugTag != null && reportBugTag == "report-bug",
                "Help exposes Report Bug beside Activity log with its report action");
            // Sends the button's own tag through the help handler, which is the same value a click
            // would carry.
            Complete(window.HandleHelpSelection((string)reportBugButton.Tag!));
            // Last() checks only the newest recorded link, which must equal
            // FrontendHelp.BugReportUrl.
            Check(supportLinks.Last() == FrontendHelp.BugReportUrl && !File.Exists(callsFile) && window.active is null,
                "Report Bug opens the SGC report form without scanning or preparing games");
            helpWindow.Close();

            // Switches through every target once before the detailed checks. Any handler exception
            // stops the run inside Complete.
            foreach (var target in SgcLibraryWorkflow.Targets)
                Complete(window.HandleLibraryAction(new("target", target)));
            Complete(window.HandleLibraryAction(new("target", "msx2")));
            var msx2Games = window.shell.Snapshot.Games;
            // The ids are sorted before comparison, so card order does not matter, but the set
            // must be exactly these four.
            Check(msx2Games.Where(game => game.Category == "Sierra games").Select(game => game.Id).Order()
                .SequenceEqual(new[] { "kq1-64", "kq2-64", "kq3-64", "sq1-64" }) &&
                msx2Games.All(game => game.ArtworkKey == $"sgc-{game.Id}") &&
                !File.Exists(callsFile),
                "MSX2 retains all four original game cards without checking files or preparing outputs");
            // C128 Native keeps only KQ1 and SQ1, and its notice must mention the 64KB VDC
            // requirement.
            Complete(window.HandleLibraryAction(new("target", "c128-native")));
            var c128Snapshot = window.shell.Snapshot;
            Check(c128Snapshot.Games.Where(game => game.Category == "Sierra games").Select(game => game.Id)
                .Order().SequenceEqual(new[] { "kq1-64", "sq1-64" }) &&
                c128Snapshot.Games.All(game => game.ArtworkKey == $"sgc-{game.Id}") &&
                c128Snapshot.TargetNotice.Contains("64KB VDC", StringComparison.Ordinal) &&
                c128Snapshot.Targets.Any(target => target.Id == "c128-native" && target.Label == "C128 Native") &&
                !File.Exists(callsFile),
                "C128 Native retains KQ1 and SQ1 cards with original covers and required VDC memory without running tools");
            Complete(window.HandleLibraryAction(new("target", "ti99")));
            var ti99Games = window.shell.Snapshot.Games;
            // Black Cauldron is the one TI99 card whose artwork key departs from the sgc-id
            // pattern.
            Check(ti99Games.Where(game => game.Category == "Sierra games").Select(game => game.Id).Order()
                .SequenceEqual(new[] { "bc-64", "kq1-64", "sq1-64" }) &&
                ti99Games.All(game => game.ArtworkKey == (game.Id == "bc-64" ? "sgc-ti99-bc-64" : $"sgc-{game.Id}")) &&
                !File.Exists(callsFile),
                "TI99 retains its selected Black Cauldron screenshot and original KQ1/SQ1 artwork without checking files or building");
            Complete(window.HandleLibraryAction(new("target", "adam")));
            var adamGames = window.shell.Snapshot.Games;
            // ADAM shows six cards in total, and the two F18A editions reuse the C64 artwork of
            // KQ1 and SQ1.
            Check(adamGames.Count == 6 &&
                adamGames.Single(game => game.Id == "kq1-adam-f18a-128k").ArtworkKey == "sgc-kq1-64" &&
                adamGames.Single(game => game.Id == "sq1-adam-f18a-128k").ArtworkKey == "sgc-sq1-64" &&
                adamGames.Where(game => game.Id.EndsWith("-f18a-128k", StringComparison.Ordinal)).All(game =>
                    game.Title.Contains("ADAM F18A Enhanced 128K", StringComparison.Ordinal) &&
                    game.SourceHint.Contains("F18A video", StringComparison.Ordinal) &&
                    game.SourceHint.Contains("128KB", StringComparison.Ordinal) &&
                    game.SourceHint.Contains("2MB", StringComparison.Ordinal)),
                "ADAM retains its Sierra cards and adds two separately identified MULE development editions");
            // For every target except C64, each MULE card must agree with
            // MulePlusNativeRoutes.IsAvailable. A ready edition shows files ready and can be
            // toggled, and any other shows "In development". None starts out included or needs
            // original files.
            foreach (var target in SgcLibraryWorkflow.Targets.Where(target => target != "c64"))
            {
                Complete(window.HandleLibraryAction(new("target", target)));
                foreach (var muleCard in window.shell.Snapshot.Games.Where(
                             card => card.Id.StartsWith("muleplus", StringComparison.Ordinal)))
                {
                    bool muleReady = MulePlusNativeRoutes.IsAvailable(target);
                    Check(muleCard.FilesReady == muleReady && !muleCard.Included &&
                          muleCard.CanToggleInclude == muleReady &&
                          !muleCard.RequiresFiles && !muleCard.CanLocateFiles &&
                          muleCard.AvailabilityText == (muleReady ? "Included score" : "In development"),
                        $"only selected native MULE cards can be included without original files: {target}/{muleCard.Id}");
                    // The settings text must match the same readiness flag, reading "Ready to
                    // prepare" or "in development".
                    Check(MulePlusNativeRoutes.SettingsDescription(target, muleReady)
                        .Contains(muleReady ? "Ready to prepare" : "in development", StringComparison.Ordinal),
                        $"native MULE settings agree with the selected edition: {target}/{muleCard.Id}");
                }
            }
            // These checks use the ADAM snapshot captured earlier, and the loop above does not
            // change it.
            Check(adamGames.Count(game => game.Id is "kq1-64" or "kq1-adam-f18a-128k") == 2 &&
                adamGames.Single(game => game.Id == "kq1-64").Title.Contains("ADAM Standard", StringComparison.Ordinal),
                "KQ1 offers separate Standard ADAM and F18A cards");
            Check(adamGames.Single(game => game.Id == "kq1-adam-f18a-128k").Subtitle.Contains("Dedicated KQ1", StringComparison.Ordinal) &&
                adamGames.Single(game => game.Id == "kq1-adam-f18a-128k").SourceHint.Contains("original game data", StringComparison.Ordinal) &&
                adamGames.Single(game => game.Id == "kq1-adam-f18a-128k").SourceHint.Contains("Pico9918", StringComparison.Ordinal) &&
                !adamGames.Single(game => game.Id == "sq1-adam-f18a-128k").Subtitle.Contains("Dedicated", StringComparison.Ordinal),
                "only the existing ADAM F18A KQ1 card selects the improved dedicated game and still requires originals");
            // Returns to C64 so that the following route steps act on the C64 KQ1 card.
            Complete(window.HandleLibraryAction(new("target", "c64")));
            Check(!File.Exists(callsFile) && window.active is null,
                "changing target tabs only updates the view and remembered selection");
            // Proposes the same source path directly on the workflow, then publishes. The card
            // shows it as pending, and Ready stays false until a check runs.
            window.workflow.ProposeSource("c64", "kq1-64", source);
            window.Publish();
            Check(!File.Exists(callsFile) && !window.workflow.Ready("c64", "kq1-64")
                  && window.shell.Snapshot.Games.Single(game => game.Id == "kq1-64").PendingSourcePath == source,
                "choosing a new location leaves files unchecked");
            // Including an unchecked game leaves it excluded and starts no scan.
            Complete(window.HandleLibraryAction(new("include", "kq1-64", true)));
            Check(!File.Exists(callsFile) && !window.workflow.Route("c64", "kq1-64").Included,
                "Include never scans unchecked originals implicitly");
            // The calls file must hold exactly one "scan" line, and that single scan makes the
            // route Ready.
            Complete(window.HandleLibraryAction(new("check-files", "kq1-64")));
            Check(File.Exists(callsFile) && File.ReadAllLines(callsFile).SequenceEqual(new[] { "scan" })
                  && window.workflow.Ready("c64", "kq1-64"),
                "explicit shared Check files invokes exactly one scanner");
            // Now that KQ1 is checked, Include takes effect. callCount then becomes the baseline
            // that later checks compare against to prove no extra script ran.
            Complete(window.HandleLibraryAction(new("include", "kq1-64", true)));
            var callCount = File.ReadAllLines(callsFile).Length;
            // Building the review plan yields one item and must neither create the output folder
            // nor run the script.
            var planned = window.workflow.Review("c64", preferences.LastOutput!);
            Check(planned.Count == 1 && File.ReadAllLines(callsFile).Length == callCount
                  && !Directory.Exists(preferences.LastOutput),
                "Include and review plan create no converted output or extra scanner");
            // Target selection and checked-source authorization are deliberately independent:
            // exact same files may be reused under a separately named target/profile/version,
            // but never become Ready merely because their physical source path matches.
            Complete(window.HandleLibraryAction(new("target", "atari")));
            // Switching to Atari shows KQ1 as not included and not Ready for that target, even
            // though the source path is the same.
            Check(!window.shell.Snapshot.Games.Single(game => game.Id == "kq1-64").Included &&
                  !window.workflow.Ready("atari", "kq1-64"),
                "target selection and checked-source authorization are isolated");
            // The C64 inclusion returns from the remembered route, with no new line added to
            // calls.
            Complete(window.HandleLibraryAction(new("target", "c64")));
            Check(window.shell.Snapshot.Games.Single(game => game.Id == "kq1-64").Included,
                "returning to a target restores its inclusion without a scan");
            // An unchecked replacement is pending; discarding it must not erase the current route
            // or make the already-checked files ready for a different source snapshot.
            window.workflow.ProposeSource("c64", "kq1-64", Path.Combine(temporary, "new candidate"));
            // Discarding the pending candidate keeps the checked source and its Ready state, and
            // runs nothing.
            Complete(window.HandleLibraryAction(new("discard-pending", "kq1-64")));
            Check(window.workflow.Route("c64", "kq1-64").Source == source &&
                  window.workflow.Ready("c64", "kq1-64") && File.ReadAllLines(callsFile).Length == callCount,
                "discarding a proposed source retains current verified files without work");

            // An included MHS is an authorized optional score, not an ordinary original game.
            // Unlike the converted system editions above, it starts and checks no converter.
            Complete(window.HandleLibraryAction(new("include", "muleplus", true)));
            // The MULE score becomes included without any call to the script.
            Check(window.workflow.Route("c64", "muleplus").Included &&
                File.ReadAllLines(callsFile).Length == callCount,
                "included MHS score selection launches no hidden scan or converter");

            // Every displayed SGC game must use its exact native-edition artwork key.
            Check(window.shell.Snapshot.Games.All(game => game.ArtworkKey == $"sgc-{game.Id}"),
                "SGC screenshots use exact native-edition artwork keys");
            // Known card estimates are likewise resolved without running and scanner or converter.
            Check(window.shell.Snapshot.Games.All(game => game.EstimatedBytes is > 0) &&
                  File.ReadAllLines(callsFile).Length == callCount,
                "known output formats supply card estimates without a scanner or conversion");
            // Existing ordinary EasyFlash remains independent of the native first disk. Adding
            // both outputs is the sum of estimates and builds.
            var fourMegabyteRoute = new RememberedRoute
            {
                Options = new CompilerBuildOptions { OutputFormat = "EasyFlash4M" }
            };
            // The same route object is reused. This first estimate is taken before OutputKind is
            // set.
            var normalEstimate = SgcLibraryEstimates.Estimate("c64", "kq1-64", fourMegabyteRoute);
            // Switching to the fixed first-disk output kind alone changes the estimate.
            fourMegabyteRoute.OutputKind = "first-disk";
            var diskOnlyEstimate = SgcLibraryEstimates.Estimate("c64", "kq1-64", fourMegabyteRoute);
            // "both" is expected to add the two estimates and count two builds.
            fourMegabyteRoute.OutputKind = "both";
            var bothEstimate = SgcLibraryEstimates.Estimate("c64", "kq1-64", fourMegabyteRoute);
            // Worked case: if the ordinary estimate is N bytes, with N above 4,194,304, and the
            // first disk is 174,848 bytes, then both must be exactly N + 174,848 with Builds equal
            // to 2.
            Check(normalEstimate.Bytes > 4_194_304 && diskOnlyEstimate.Bytes == 174_848 &&
                bothEstimate.Bytes == normalEstimate.Bytes + diskOnlyEstimate.Bytes && bothEstimate.Builds == 2,
                "KQ1 review estimates retain the independent fixed first-disk route and both outputs");
            var spaceReport = window.shell.Snapshot.SpaceReport;
            // The write estimate must exceed the sum of the included card estimates, and nothing
            // is reclaimed. Free after must equal free before minus the write estimate; for
            // example, 10,000,000 free and 3,000,000 written leaves 7,000,000.
            Check(spaceReport.EstimatedWriteBytes > window.shell.Snapshot.Games.Where(game => game.Included).Sum(game => game.EstimatedBytes ?? 0) &&
                spaceReport.EstimatedReclaimBytes == 0 &&
                spaceReport.WorkingBytes > spaceReport.EstimatedWriteBytes &&
                spaceReport.FreeAfterBytes == spaceReport.FreeBeforeBytes - spaceReport.EstimatedWriteBytes,
                "review estimates reserve reports and working space without crediting preserved existing outputs");
            // Actually realize the same public review content once, while still only reading games.
            var reviewWindow = window.shell.CreateReviewWindow(window.shell.Snapshot);
            // The review window is only created, never shown, and is closed in finally whatever
            // the checks find.
            try
            {
                // Collects every text block's text so the labels can be matched exactly and the
                // "About " estimates found by prefix.
                var reviewText = reviewWindow.GetLogicalDescendants().OfType<TextBlock>()
                    .Select(text => text.Text).ToArray();
                Check(reviewWindow.Title == "Review your selections" &&
                    reviewText.Contains("Free before") && reviewText.Contains("Free after") &&
                    reviewText.Any(text => text?.StartsWith("About ", StringComparison.Ordinal) == true) &&
                    File.ReadAllLines(callsFile).Length == callCount &&
                    !Directory.Exists(preferences.LastOutput),
                    "actual review shows per-game and before/after storage estimates without preparing anything");
            }
            finally { reviewWindow.Close(); }
            // Replaces the script with one driven by result-mode, which defaults to success. A
            // scan fails with exit 8 in check-fail mode, or in preflight-fail mode when --target
            // is muleplus. Each build increments result-count. On the second build, partial mode
            // exits 17, and cancel mode writes cancel-ready and then waits 60 seconds. Otherwise
            // the script writes one output file with the 'wx' flag, which fails if the file
            // already exists.
            File.WriteAllText(Path.Combine(backend, "mac-compiler.mjs"), """
import fs from 'node:fs';import path from 'node:path';
const a=process.argv.slice(2),mode=a[0],v=k=>a[a.indexOf(k)+1],state=fs.existsSync('result-mode')?fs.readFileSync('result-mode','utf8'):'success';
if(mode==='scan'){
  if(state==='check-fail'||state==='preflight-fail'&&v('--target')==='muleplus'){console.log('scan stdout diagnostic');console.error('synthetic missing original diagnostic');process.exit(8);}
  const source=a.includes('--source')?v('--source'):null,id=source?path.basename(source):'muleplus';
  console.log(JSON.stringify({recognized:true,fingerprintSha256:'a'.repeat(64),profile:{id},detected:{edition:'Synthetic original'},output:{compilerDefaults:{}},resources:{}}));
}else if(mode==='build'){
  const n=(fs.existsSync('result-count')?Number(fs.readFileSync('result-count','utf8')):0)+1;fs.writeFileSync('result-count',String(n));
  if(n===2&&state==='partial'){console.log('partial stdout diagnostic');console.error('synthetic native compiler failure diagnostic');process.exit(17);}
  if(n===2&&state==='cancel'){console.log('cancel stdout diagnostic');console.error('cancel stderr diagnostic');fs.writeFileSync('cancel-ready','ready');await new Promise(r=>setTimeout(r,60000));}
  const output=v('--output');fs.mkdirSync(output,{recursive:true});const file=path.join(output,'synthetic-output.dat');fs.writeFileSync(file,'synthetic result fixture',{flag:'wx'});
  console.error('successful native stderr retained');console.log(JSON.stringify({success:true,target:v('--target'),outputPath:file,syntheticResultFixture:true}));
}else throw Error('Unexpected fixture command');
""");
            // Sets the script's mode and deletes result-count, so the next preparation numbers its
            // builds from 1 again.
            void WriteFixtureResult(string mode)
            {
                File.WriteAllText(Path.Combine(engineRoot, "result-mode"), mode);
                File.Delete(Path.Combine(engineRoot, "result-count"));
            }
            WriteFixtureResult("success");
            // With KQ1 and MULE included, success mode produces two builds. Both must be Prepared,
            // and exactly one report must be presented.
            Complete(window.HandleLibraryAction(new("prepare")));
            Check(window.lastReport is { Outcome: "completed" } && window.lastCompleted.Count == 2 &&
                window.lastReport.Items.All(item => item.Status == "Prepared") &&
                presentedReports.Count == 1 && window.active is null && window.progress is null &&
                !window.status.StartsWith("Preparing", StringComparison.Ordinal),
                "successful preparation automatically reports all outputs after clearing busy/progress");
            // The log must keep both the stderr and the JSON stdout of a successful build, and
            // latest.json must exist under Reports beside the settings file.
            Check(window.lastReport.Log.Contains("successful native stderr retained", StringComparison.Ordinal) &&
                window.lastReport.Log.Contains("syntheticResultFixture", StringComparison.Ordinal) &&
                File.Exists(Path.Combine(temporary, "Reports", "latest.json")),
                "completed reports persist real native stdout, stderr and completed receipts");
            // A fresh window on the same settings must load the completed report from disk without
            // starting any operation.
            var subsequentWindow = new CompilerWindow(preferences, new CompilerEngine(engineRoot),
                Path.Combine(temporary, "settings.json"), false, _ => Task.CompletedTask);
            Check(subsequentWindow.lastReport?.Outcome == "completed" &&
                subsequentWindow.shell.Snapshot.Report?.Items.Count == 2 &&
                subsequentWindow.active is null,
                "a completed report remains available on the next app window without processing");
            subsequentWindow.Close();
            // Edits the shared preferences directly. KQ1 now plans an ordinary output and a first
            // disk, so the plan holds three builds in the order KQ1 ordinary, KQ1 first disk, then
            // MULE.
            preferences.Route("c64", "kq1-64").OutputKind = "both";
            WriteFixtureResult("partial");
            Complete(window.HandleLibraryAction(new("prepare")));
            // Trace in partial mode: build 1 succeeds and keeps one file, build 2, the first disk,
            // exits with code 17, and MULE is never started. This gives one completed output and a
            // second presented report.
            Check(window.lastReport is { Outcome: "failed" } && window.lastCompleted.Count == 1 &&
                window.lastReport.Items.Count(item => item.Status == "Prepared") == 1 &&
                Directory.GetFiles(window.lastCompleted[0].Output).Length == 1 &&
                presentedReports.Count == 2,
                "partial failure automatically reports and preserves completed outputs");
            Check(window.lastReport.Items.Single(item => item.Title.Contains("first disk", StringComparison.Ordinal)).Status == "Failed" &&
                window.lastReport.Items.Single(item => item.Title.Contains("MULE", StringComparison.OrdinalIgnoreCase)).Status == "Not attempted",
                "failure identifies the exact first-disk output and leaves later selections not attempted");
            Check(window.shell.Snapshot.HasFailureLog &&
                  window.lastReport.Log.Contains("synthetic native compiler failure diagnostic", StringComparison.Ordinal) &&
                  window.lastReport.Log.Contains("partial stdout diagnostic", StringComparison.Ordinal) &&
                  window.lastReport.Log.Contains("exit code: 17", StringComparison.Ordinal),
                "failure View log retains actual native stderr, stdout and exit code");

            // Cancellation is exercised through the actual UI command while the converter child
            // remains alive, then through backend cleanup: the finished output is retained and
            // later selected games are never attempted.
            WriteFixtureResult("cancel");
            // Started without Complete, so the test can act while the second build's process is
            // still sleeping.
            var cancellation = window.HandleLibraryAction(new("prepare"));
            var cancellationWait = Stopwatch.StartNew();
            // Waits up to 15 seconds for the script to reach the second build, pumping the
            // dispatcher so the preparation can progress.
            while (!File.Exists(Path.Combine(engineRoot, "cancel-ready")) &&
                   !cancellation.IsCompleted && cancellationWait.Elapsed < TimeSpan.FromSeconds(15))
            {
                Dispatcher.UIThread.RunJobs();
                Thread.Sleep(10);
            }
            Check(File.Exists(Path.Combine(engineRoot, "cancel-ready")),
                "cancellation fixture reaches the second native output");
            // While the process is alive, the snapshot must show the operation as busy and
            // cancellable, with no cancellation requested yet.
            Check(window.shell.Snapshot.Busy && window.shell.Snapshot.CanCancel &&
                  !window.shell.Snapshot.CancellationRequested && window.active is not null,
                "preparation publishes its busy and cancelable state while the real process fixture is still running");
            // The cancel action must already be complete when it returns.
            var cancelCommand = window.HandleLibraryAction(new("cancel"));
            // Either outcome is accepted, because the child process may finish stopping before
            // this check reads the status.
            Check(cancelCommand.IsCompleted &&
                  (window.shell.Snapshot.CancellationRequested || window.lastReport?.Outcome == "cancelled") &&
                  (window.status.StartsWith("Canceling safely", StringComparison.Ordinal) ||
                   window.status.StartsWith("Cancelled.", StringComparison.Ordinal)),
                "the actual cancel action requests cancellation and immediately shows safe stopping feedback");
            // Lets the interrupted preparation wind down before its report is examined.
            Complete(cancellation);
            // Cancellation keeps the one finished output, and the third presented report must
            // include the stderr the process wrote before it was stopped.
            Check(window.lastReport is { Outcome: "cancelled" } && window.lastCompleted.Count == 1 &&
                Directory.GetFiles(window.lastCompleted[0].Output).Length == 1 &&
                window.active is null && window.progress is null && presentedReports.Count == 3 &&
                window.lastReport.Log.Contains("cancel stderr diagnostic", StringComparison.Ordinal),
                "cancellation reports retained outputs and partial process diagnostics after clearing activity");
            Check(window.lastReport.Items.Single(item => item.Title.Contains("first disk", StringComparison.Ordinal)).Status == "Cancelled" &&
                window.lastReport.Items.Single(item => item.Title.Contains("MULE", StringComparison.OrdinalIgnoreCase)).Status == "Not attempted",
                "cancellation identifies the interrupted output and leaves later selections not attempted");
            WriteFixtureResult("preflight-fail");
            Complete(window.HandleLibraryAction(new("prepare")));
            // The MULE scan fails before any build runs. No result-count file exists, both KQ1
            // outputs are Not attempted, and a fourth report is presented.
            Check(window.lastReport is { Outcome: "failed" } && window.lastCompleted.Count == 0 &&
                !File.Exists(Path.Combine(engineRoot, "result-count")) &&
                window.lastReport.Items.Count(item => item.Status == "Not attempted") == 2 &&
                window.lastReport.Items.Single(item => item.Title.Contains("MULE", StringComparison.OrdinalIgnoreCase)).Status == "File check failed" &&
                presentedReports.Count == 4,
                "preflight failure reports the exact original check and starts none of the selected converters");

            // A slow state refresh which finishes after the operation must not replace the final
            // status with its older queued progress. This catches the exact frozen-status bug.
            Complete(window.Operation("Checking synthetic state…", async _ => await Task.Delay(80), false));
            // Runs after an operation whose work is an 80 ms delay. The final status must not
            // contain "stale queued", and no operation or progress may remain.
            Check(!window.status.Contains("stale queued", StringComparison.Ordinal) &&
                  window.active is null && window.progress is null,
                "late queued progress cannot overwrite the final operation status");

            // Check-fail mode makes every scan exit with code 8, including a manual file check.
            WriteFixtureResult("check-fail");
            Complete(window.HandleLibraryAction(new("check-files", "kq1-64")));
            var checkFailedCard = window.shell.Snapshot.Games.Single(game => game.Id == "kq1-64");
            // A failed manual check updates the card and the log without presenting a report, so
            // the count stays at four. The last report then holds a single item.
            Check(checkFailedCard.CheckFailed && checkFailedCard.CheckMessage.Contains("Could not check", StringComparison.Ordinal) &&
                window.shell.Snapshot.HasFailureLog && window.lastReport.Log.Contains("synthetic missing original diagnostic", StringComparison.Ordinal) &&
                window.active is null && presentedReports.Count == 4 && window.lastReport.Items.Count == 1,
                "file-check failures remain visible in game details with a real log and no modal interruption");
            // The shared library shell's own checks are run and their result is returned as
            // sharedShell.
            var sharedShellChecks = LibraryShellChecks.Run();
            // The checks field is the number of labels that passed. The other numeric and boolean
            // fields are fixed values written here, not counted during the run.
            return new
            {
                manualInteractionsVerified = true,
                checks = passed.Count,
                passed,
                sharedShell = sharedShellChecks,
                networkRequests = 0,
                conversions = 0,
                syntheticResultOutputs = 4,
                actualGameConvertersRun = 0,
                nativeMacQualification = false
            };
        }
        finally
        {
            // Null-conditional, because the window is still null if construction failed.
            window?.Close();
            // Restores the earlier value. A null value removes the variable again.
            Environment.SetEnvironmentVariable("SGC_FRONTEND_PROFILE", previousProfile);
            var temporaryRoot = Path.GetFullPath(temporary);
            var systemTemporary = Path.GetFullPath(Path.GetTempPath());
            // Deletes only a folder that lies inside the system temporary path and is named with
            // the sgc-manual-ui- prefix. For example, with a temporary path of /tmp, the prefix
            // compared is "/tmp/", so a folder such as /tmpx/sgc-manual-ui-… does not qualify.
            if (!temporaryRoot.StartsWith(systemTemporary.EndsWith(Path.DirectorySeparatorChar)
                        ? systemTemporary : systemTemporary + Path.DirectorySeparatorChar,
                    OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) ||
                !Path.GetFileName(temporaryRoot).StartsWith("sgc-manual-ui-", StringComparison.Ordinal))
                throw new InvalidOperationException("Manual interaction cleanup escaped its private directory.");
            // The recursive delete removes the engine fixtures, settings, reports and outputs
            // together.
            Directory.Delete(temporaryRoot, true);
        }
    }

}

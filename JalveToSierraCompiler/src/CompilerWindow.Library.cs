/*
 * Runs the library window's self-check for saved game selections, and drives preparation, file
 * checks, library cards, option controls and update download. The self-check writes a preferences
 * file to a temporary folder and opens a window on it. It then raises Click on the accessible
 * include and remove buttons, and reloads the file after each click to prove the change was
 * written at once. The other methods report to the display through the shared status, progress,
 * activity and fileChecks fields, and call Publish to refresh it. Progress posted from background
 * work is applied only while the operation that posted it is still the active one.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using JalveTo.DesktopLibrary;
using System.Text.Json;
using System.Threading;

namespace JalveTo.SierraCompiler;

internal sealed partial class CompilerWindow : Window
{
    /// <summary>
    /// Seeds kq1-64 as included and verified on both c64 and atari, and muleplus as included on c64
    /// only. Each assertion goes through check with its pass flag and a message. Both windows are
    /// closed in finally blocks even when a check step throws.
    /// </summary>
    private static void VerifyImmediateSelectionPersistence(string temporary, string engineRoot, string original, Action<bool, string> check)
    {
        var path = Path.Combine(temporary, "selection-persistence.json");
        var settings = new FrontendPreferences { System = "c64", GuideDismissed = true, AutoCheckUpdates = false };
        foreach (string system in new[] { "c64", "atari" })
        {
            RememberedRoute route = settings.Route(system, "kq1-64");
            route.Source = route.VerifiedSource = original;
            route.VerifiedProfile = "kq1-64";
            route.VerifiedFingerprint = new('a', 64);
            route.Included = true;
        }
        // Because muleplus is included only on c64, removing it and kq1-64 leaves c64 with nothing
        // included, which is what the empty-selection check relies on.
        settings.Route("c64", "muleplus").Included = true;
        settings.Save(path);
        var window = new CompilerWindow(FrontendPreferences.Load(path), new CompilerEngine(engineRoot), path, true);
        // The included argument is the state the click should produce. false targets the button
        // named "<title>: included; remove from selection" and true targets "<title>: include
        // game". Single throws if the card is not in its expected state or two buttons share the
        // name.
        void click(string game, bool included)
        {
            var card = window.shell.Snapshot.Games.Single(item => item.Id == game);
            string accessibleName = card.Title + (included ? ": include game" : ": included; remove from selection");
            window.shell.GetLogicalDescendants().OfType<Button>().Single(item => AutomationProperties.GetName(item) == accessibleName)
                .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        }
        try
        {
            // The window opens on c64 because the seeded preferences set System to "c64", so this
            // click changes only the c64 route.
            click("kq1-64", false);
            var saved = FrontendPreferences.Load(path);
            check(!saved.Route("c64", "kq1-64").Included && saved.Route("atari", "kq1-64").Included,
                "removing Include saves immediately before close or preparation and keeps the other platform selected");
            click("muleplus", false);
            saved = FrontendPreferences.Load(path);
            check(!window.workflow.Offerings("c64").Any(game => saved.Route("c64", game.Id).Included),
                "clearing every C64 selection persists an intentionally empty selection before any job completes");
            // A "target" library action switches the active platform. The task is awaited
            // synchronously so each following click and reload sees the switch already applied.
            window.HandleLibraryAction(new LibraryAction("target", "atari", false)).GetAwaiter().GetResult();
            click("kq1-64", false);
            saved = FrontendPreferences.Load(path);
            check(!saved.Route("atari", "kq1-64").Included && !saved.Route("c64", "kq1-64").Included,
                "independent platform exclusions are both saved before quitting");
            // A second window built only from the saved file shows that an empty selection
            // survives a reload and is not filled back in with default games.
            var reopened = new CompilerWindow(FrontendPreferences.Load(path), new CompilerEngine(engineRoot), path, true);
            try
            {
                foreach (string system in new[] { "c64", "atari" })
                {
                    reopened.HandleLibraryAction(new LibraryAction("target", system, false)).GetAwaiter().GetResult();
                    check(reopened.shell.Snapshot.Games.All(game => !game.Included),
                        "a fresh app window restores the empty " + system + " selection without reseeding games");
                }
            }
            finally { reopened.Close(); }
            window.HandleLibraryAction(new LibraryAction("target", "c64", false)).GetAwaiter().GetResult();
            click("kq1-64", true);
            saved = FrontendPreferences.Load(path);
            check(saved.Route("c64", "kq1-64").Included && !saved.Route("atari", "kq1-64").Included,
                "including again saves immediately without changing the other platform exclusion");
            // This requires that no "calls" file appeared under the engine root and that no
            // operation is active after all the clicks and reloads.
            check(!File.Exists(Path.Combine(engineRoot, "calls")) && window.active is null,
                "selection persistence and app reload start no scanner, converter or preparation");
        }
        finally { window.Close(); }
    }
    /// <summary>
    /// lastCompleted is reset and the review plan recorded before work starts. On a preparation
    /// failure or cancellation, the outputs already finished are copied from the exception before
    /// it is rethrown, so they stay available afterwards.
    /// </summary>
    private async Task PrepareAsync(CancellationToken token)
    {
        lastCompleted = []; lastPreparationPlan = workflow.Review(activeTarget, preferences.LastOutput);
        try { lastCompleted = await workflow.PrepareAsync(activeTarget, preferences.LastOutput, token, BatchProgress); }
        catch (SgcPreparationException error) { lastCompleted = error.Completed; throw; }
        catch (SgcPreparationCanceledException error) { lastCompleted = error.Completed; throw; }
        // Each finished output is shown as its output line followed by its raw receipt JSON, with
        // a blank line between outputs.
        activity = string.Join("\n\n", lastCompleted.Select(result => result.Output + "\n" + result.Receipt.GetRawText()));
        // For example, 1 gives "Prepared 1 output." and 3 gives "Prepared 3 outputs."
        status = $"Prepared {lastCompleted.Count} output{(lastCompleted.Count == 1 ? "" : "s")}. Your originals are unchanged.";
    }
    /// <summary>
    /// A selected value not among the choices falls back to the first choice, so choices must not
    /// be empty.
    /// </summary>
    internal static ComboBox Choice(string[] choices, string selected) => new()
    {
        ItemsSource = choices,
        SelectedItem = choices.Contains(selected) ? selected : choices[0],
        MinWidth = 170
    };
    internal static CheckBox Toggle(string label, bool value) => new() { Content = label, IsChecked = value };
    /// <summary>
    /// Uses the same route lookup as the estimate shown on the card built by Card.
    /// </summary>
    private SgcOutputEstimate EstimateCard(LibraryCard card) =>
        SgcLibraryEstimates.Estimate(activeTarget, card.Id, workflow.Route(activeTarget, card.Id));
    /// <summary>
    /// Builds the card for the active platform from its remembered route, file readiness, size
    /// estimate and last file-check message. A game that is NativeMule, or muleplus using its
    /// included score, counts as a free edition: it needs no files and shows the included score as
    /// its edition.
    /// </summary>
    private LibraryCard Card(string version, SgcOffering game)
    {
        RememberedRoute route = workflow.Route(activeTarget, game.Id);
        bool files = workflow.Ready(activeTarget, game.Id);
        bool freeEdition = game.NativeMule || (game.Id == "muleplus" && route.UseIncludedScore);
        SgcOutputEstimate estimate = SgcLibraryEstimates.Estimate(activeTarget, game.Id, route);
        var lastCheck = fileChecks.GetValueOrDefault(FrontendPreferences.RouteKey(activeTarget, game.Id));
        SgcFeaturedChange? featuredChange = SgcLibraryWorkflow.FeaturedChange(version, game);
        // In each conditional chain the first matching case wins, so the order of the tests
        // decides the text. The "muleplus-" slice drops that prefix, so a target of "muleplus-c64"
        // passes "c64" on to TargetLabel and Requirements. AvailabilityText puts "In development"
        // first, then a pending source, then included score, then found files. If fileChecks has
        // no entry, the default tuple gives an empty message and no failure.
        return new LibraryCard
        {
            Id = game.Id, Title = game.Title,
            Subtitle = game.NativeDungeonMaster ? "FTL Games · C64 native · 4 MiB EasyFlash"
                : game.NativeMonkeyAtari ? "Lucasfilm Games · Atari 8-bit native"
                : game.Id == "sidewinder" ? "Arcadia Systems · C64 1MHz native"
                : game.NativeMule ? "JalveTo · " + TargetLabel(game.CompilerTarget["muleplus-".Length..]) + " native"
                : game.NativeAdamKq1 ? "Sierra · Dedicated KQ1 · ADAM F18A 128K"
                : game.F18aEnhanced ? "Sierra · ADAM F18A Enhanced 128K" : game.Other ? (game.Id == "muleplus" ? "JalveTo · C64 native" : "Delphine Software · C64 native") : "Sierra · Adventure",
            Category = game.Other ? "Other games" : "Sierra games",
            ArtworkKey = game.NativeDungeonMaster ? "dungeon-master"
                : game.Id == "monkey-native-atari" ? "a8-monkey-native"
                : activeTarget == "ti99" && game.ProfileId == "bc-64" ? "sgc-ti99-bc-64"
                : "sgc-" + (game.NativeMule ? "muleplus" : game.ProfileId),
            SourcePath = route.Source, PendingSourcePath = route.PendingSource, SourceHint = game.NativeDungeonMaster ? "Choose graphics.dat from your original Amiga 2.0 English game folder; dungeon.dat must be beside it. Requires a C64 setup with extended 4 MiB EasyFlash support. Mouse recommended. Saves need a writable 1541-compatible disk. Uses the Amiga 2.0 English graphics.dat and dungeon.dat originals, extracted or inside a standard DOS0/OFS ADF; no Power Engine runtime is required."
                : game.NativeMonkeyAtari ? "Choose the complete supported English DOS EGA four-disk edition. Requires 128KB Atari XL/XE RAM and a 4MB Type 63 cartridge. Supports joystick on port 1 and ST mouse on port 2. Saves use a separate writable ATR disk."
                : game.NativeMule ? (game.Available ? "Included VALROVO score. " : "This native edition is in development. ") + MulePlusNativeRoutes.Requirements(game.CompilerTarget["muleplus-".Length..])
                : game.Id == "sidewinder" ? "Choose your supported original Sidewinder Amiga ADF. Creates a native C64 D81 for a 1581-compatible drive or disk-image device; joystick port 1. Checking starts only when you choose Check files."
                : game.NativeAdamKq1 ? "Requires F18A video or Pico9918 with F18A firmware 1.0.1+, 128KB ADAM memory and 2MB disk support. Builds the improved dedicated KQ1 edition from your complete original game data."
                : game.F18aEnhanced ? "Requires an F18A video upgrade, 128KB ADAM memory and 2MB disk support. Uses your complete original game data. Speed varies by scene."
                : freeEdition ? "Included VALROVO score. Choose another SID only if you want different music." : "Choose your complete original game data. Checking starts only when you choose Check files.",
            Edition = freeEdition ? "Included VALROVO MULE+ score" : route.VerifiedEdition, AvailabilityText = !game.Available ? "In development" : route.PendingSource.Length > 0 ? "Check chosen files" : freeEdition ? "Included score" : files ? "Files found" : "Find originals",
            ExperimentalNote = activeTarget is "msx2" or "adam" or "ti99" ? "Highly Experimental" : "",
            FilesReady = files, Included = game.Available && route.Included,
            CanToggleInclude = files, RequiresFiles = !freeEdition, CanLocateFiles = !game.NativeMule,
            EstimatedBytes = estimate.Bytes, EstimatedFileCount = estimate.Files + estimate.Builds,
            EstimatedSizeNote = estimate.Note, CheckMessage = lastCheck.Message ?? "", CheckFailed = lastCheck.Failed, FeaturedPriority = SgcLibraryWorkflow.FeaturedPriority(version, game), IsNew = featuredChange?.IsNew ?? false
        };
    }
    /// <summary>
    /// Stores a message under checkKey for the card to show, then rethrows so the caller still sees
    /// the outcome. A cancellation is not marked as failed, while any other error is marked failed
    /// and includes ReportError's text.
    /// </summary>
    private async Task CheckFilesAsync(string checkTarget, string checkGame, string checkKey, CancellationToken token)
    {
        try
        {
            await workflow.CheckFilesAsync(checkTarget, checkGame, token);
            fileChecks[checkKey] = ("Files checked. This edition is ready to include.", false);
        }
        catch (OperationCanceledException) { fileChecks[checkKey] = ("File checking was cancelled. Your previous location is kept.", false); throw; }
        catch (Exception error) { fileChecks[checkKey] = ("Could not check these files. " + ReportError(error) + " View log for the full details.", true); throw; }
    }
    /// <summary>
    /// Captures the active operation when the report arrives. The update runs on the UI thread only
    /// if that operation is still active, so late reports from a replaced operation are dropped.
    /// For example, 3 of 12 gives a progress of 0.25, and a Total of 0 gives null.
    /// </summary>
    private void BatchProgress(SgcBatchProgress update)
    {
        var operation = active;
        Dispatcher.UIThread.Post(() => { if (ReferenceEquals(active, operation)) { status = update.Message; progress = update.Total > 0 ? update.Completed / (double)update.Total : null; Publish(); } });
    }
    /// <summary>
    /// Turning hires on forces compress and debug off and characters and animation on, and also
    /// disables every option below. Apart from that, each option is enabled only for the platforms
    /// it applies to: c64 and atari, c64 only, or atari only for dlist. Some also require a Sierra
    /// game.
    /// </summary>
    private void SyncOptionControls(CheckBox hires, CheckBox compress, CheckBox debug, CheckBox characters, CheckBox animation, CheckBox dlist, bool sierra)
    {
        if (hires.IsChecked == true)
        {
            compress.IsChecked = debug.IsChecked = false;
            characters.IsChecked = animation.IsChecked = true;
        }
        characters.IsEnabled = sierra && (activeTarget is "c64" or "atari") && hires.IsChecked != true;
        animation.IsEnabled = activeTarget == "c64" && sierra && hires.IsChecked != true;
        dlist.IsEnabled = activeTarget == "atari" && hires.IsChecked != true;
        compress.IsEnabled = activeTarget == "c64" && sierra && hires.IsChecked != true;
        debug.IsEnabled = sierra && (activeTarget is "c64" or "atari") && hires.IsChecked != true;
    }
    /// <summary>
    /// Drops the chosen but unchecked files for this game on the active platform. Publish then
    /// refreshes the card, so "Check chosen files" no longer appears.
    /// </summary>
    private void DiscardPendingSource(string id)
    {
        workflow.CancelPendingSource(activeTarget, id);
        Publish();
    }
    /// <summary>
    /// Whether preview builds count follows the saved preference. A null result means no newer
    /// update, and the status says so.
    /// </summary>
    private async Task<FrontendUpdate?> UpdateAsync(CancellationToken token)
    {
        var update = await updater.CheckAsync(preferences.IncludePreviewUpdates, token);
        status = update is null ? "No newer official update is available." : "Sierra Game Compiler " + update.Version + " is available.";
        return update;
    }
    /// <summary>
    /// Each download fraction updates the progress bar and republishes. The saved status is set
    /// only after DownloadAsync finishes without throwing.
    /// </summary>
    private async Task DownloadUpdateAsync(FrontendUpdate update, string path, CancellationToken token)
    {
        await updater.DownloadAsync(update, path, new Progress<double>(fraction => { progress = fraction; Publish(); }), token);
        status = "Verified update saved to " + path + ". Open it when you are ready.";
    }
}

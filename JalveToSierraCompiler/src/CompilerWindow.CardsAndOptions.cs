/*
 * Prepares outputs for the active target, builds the library cards that describe each game, and
 * supports the window's option and update controls. Prepare drives the workflow and records
 * completed outputs in lastCompleted, including the partial list carried by a failure or
 * cancellation exception. Card combines the workflow's remembered route, readiness, size estimate
 * and any stored file-check result into one LibraryCard. ShowBatchProgress publishes status and
 * progress only for the operation that is still current, and Option validates numeric preview
 * settings.
 */
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using System.Collections.Concurrent;
using Avalonia.Controls.Chrome;
using Avalonia.Input.Platform;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using JalveTo.DesktopLibrary;
using System.ComponentModel;
using System.Globalization;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia.Threading;
using WindowState = Avalonia.Controls.WindowState;

namespace JalveTo.SierraCompiler;

internal sealed partial class CompilerWindow : Window
{
    private async Task Prepare(CancellationToken token)
    {
        // Cleared first so results from an earlier run are not left behind if Review or
        // PrepareAsync throws an exception that is not caught below.
        lastCompleted = [];
        lastPreparationPlan = workflow.Review(activeTarget!, preferences.LastOutput);
        IReadOnlyList<SgcCompletedOutput> completed;
        try
        {
            // Both handled exceptions carry the outputs finished before the stop; they are stored
            // before rethrowing so the caller still sees the failure.
            completed = await workflow.PrepareAsync(activeTarget!, preferences.LastOutput,
                token, BatchProgress);
        }
        catch (SgcPreparationException failure) { lastCompleted = failure.Completed; throw; }
        catch (SgcPreparationCanceledException cancelled)
        { lastCompleted = cancelled.Completed; throw; }
        lastCompleted = completed;
        // Each entry is the output followed by its receipt's raw text on the next line, and
        // entries are separated by a blank line.
        activity = string.Join("\n\n", completed.Select(result =>
            result.Output + "\n" + result.Receipt.GetRawText()));
        // Singular only for a count of one, so 1 gives "output" and 0 or 3 give "outputs".
        status = $"Prepared {completed.Count} output{(completed.Count == 1 ? "" : "s")}. Your originals are unchanged.";
    }

    internal static CheckBox Check(string label, bool value) =>
        new() { Content = label, IsChecked = value };

    /// <summary>
    /// Reads the route again by card id, so the estimate reflects route changes made after the card
    /// was built.
    /// </summary>
    private SgcOutputEstimate GameEstimate(LibraryCard card) =>
        SgcLibraryEstimates.Estimate(activeTarget!, card.Id, workflow.Route(activeTarget!, card.Id));


    private LibraryCard Card(SgcOffering game, string version)
    {
        RememberedRoute route = workflow.Route(activeTarget!, game.Id);
        bool ready = workflow.Ready(activeTarget!, game.Id);
        // Because && binds tighter than ||, this holds for every native MULE game, and for the
        // "muleplus" game only when its route uses the included score.
        bool nativeMuleScore = game.NativeMule ||
            game.Id == "muleplus" && route.UseIncludedScore;
        // A missing file-check entry falls back to (null, false), which becomes an empty
        // CheckMessage and CheckFailed false.
        var estimate = SgcLibraryEstimates.Estimate(activeTarget!, game.Id, route);
        (string? message, bool failed) = fileChecks.GetValueOrDefault(
            FrontendPreferences.RouteKey(activeTarget!, game.Id), (null, false));
        var featured = SgcLibraryWorkflow.FeaturedChange(version, game);
        // In each conditional chain the first matching flag wins. For a native MULE game whose
        // CompilerTarget is "muleplus-c64", the prefix slice passes "c64" to TargetLabel. All
        // native MULE games share the "sgc-muleplus" artwork key. AvailabilityText checks in
        // order: unavailable, then pending source, then included score, then ready. Included also
        // requires the game to be available, and the file count adds builds to files.
        return new LibraryCard
        {
            Id = game.Id, Title = game.Title,
            Subtitle = game.NativeMonkeyAtari
                ? "Lucasfilm Games · Atari 8-bit native"
                : game.Id == "sidewinder"
                ? "Arcadia Systems · C64 1MHz native"
                : game.NativeMule
                ? "JalveTo · " + TargetLabel(game.CompilerTarget["muleplus-".Length..]) + " native"
                : game.NativeAdamKq1
                ? "Sierra · Dedicated KQ1 · ADAM F18A 128K"
                : game.F18aEnhanced
                ? "Sierra · ADAM F18A Enhanced 128K"
                : game.Other
                ? (game.Id == "muleplus" ? "JalveTo · C64 native" : "Delphine Software · C64 native")
                : "Sierra · Adventure",
            Category = game.Other ? "Other games" : "Sierra games",
            ArtworkKey = game.Id == "monkey-native-atari" ? "a8-monkey-native" :
                activeTarget == "ti99" && game.ProfileId == "bc-64" ?
                "sgc-ti99-bc-64" : $"sgc-{(game.NativeMule ? "muleplus" : game.ProfileId)}",
            SourcePath = route.Source, PendingSourcePath = route.PendingSource,
            SourceHint = game.NativeMonkeyAtari
                ? "Choose the complete supported English DOS EGA four-disk edition. Requires 128KB Atari XL/XE RAM and a 4MB Type 63 cartridge. Supports joystick on port 1 and ST mouse on port 2. Saves use a separate writable ATR disk."
                : game.NativeMule
                ? (game.Available ? "Included VALROVO score. " : "This native edition is in development. ") + MulePlusNativeRoutes.Requirements(
                    game.CompilerTarget["muleplus-".Length..])
                : game.Id == "sidewinder"
                ? "Choose your supported original Sidewinder Amiga ADF. Creates a native C64 D81 for a 1581-compatible drive or disk-image device; joystick port 1. Checking starts only when you choose Check files."
                : game.NativeAdamKq1
                ? "Requires F18A video or Pico9918 with F18A firmware 1.0.1+, 128KB ADAM memory and 2MB disk support. Builds the improved dedicated KQ1 edition from your complete original game data."
                : game.F18aEnhanced
                ? "Requires an F18A video upgrade, 128KB ADAM memory and 2MB disk support. Uses your complete original game data. Speed varies by scene."
                : nativeMuleScore ? "Included VALROVO score. Choose another SID only if you want different music."
                : "Choose your complete original game data. Checking starts only when you choose Check files.",
            Edition = nativeMuleScore ? "Included VALROVO MULE+ score" : route.VerifiedEdition,
            AvailabilityText = !game.Available ? "In development"
                : route.PendingSource.Length > 0 ? "Check chosen files"
                : nativeMuleScore ? "Included score" : ready ? "Files found" : "Find originals",
            ExperimentalNote = activeTarget is "msx2" or "adam" or "ti99" ? "Highly Experimental" : "",
            FilesReady = ready, Included = game.Available && route.Included,
            CanToggleInclude = ready, RequiresFiles = !nativeMuleScore,
            CanLocateFiles = !game.NativeMule, EstimatedBytes = estimate.Bytes,
            EstimatedFileCount = estimate.Files + estimate.Builds,
            EstimatedSizeNote = estimate.Note, CheckMessage = message ?? "",
            CheckFailed = failed, FeaturedPriority = featured?.Priority,
            IsNew = featured?.IsNew == true
        };
    }

    private void ShowBatchProgress(CancellationTokenSource? operation, SgcBatchProgress update)
    {
        // Reference comparison drops late updates from an operation that has since been replaced
        // or cleared.
        if (active != operation) return;
        status = update.Message;
        // A null value means no fraction can be shown when the total is zero or less; 3 of 4
        // completed gives 0.75.
        progress = update.Total <= 0 ? null
            : (double)update.Completed / update.Total;
        Publish();
    }

    private void UpdateOptionAvailability(CheckBox hires, CheckBox compress, CheckBox debug,
        CheckBox characters, CheckBox animation, CheckBox dlist, bool sierra)
    {
        // Forced values are set before the controls are disabled below, so the boxes keep these
        // values while locked.
        if (hires.IsChecked == true)
        {
            compress.IsChecked = debug.IsChecked = false;
            characters.IsChecked = animation.IsChecked = true;
        }
        // The pattern binds only to activeTarget, so this reads: sierra, and target c64 or atari,
        // and hires not checked.
        characters.IsEnabled = sierra && activeTarget is "c64" or "atari" &&
            hires.IsChecked != true;
        animation.IsEnabled = activeTarget == "c64" && sierra && hires.IsChecked != true;
        // Unlike the other options, dlist does not depend on sierra.
        dlist.IsEnabled = activeTarget == "atari" && hires.IsChecked != true;
        compress.IsEnabled = activeTarget == "c64" && sierra && hires.IsChecked != true;
        debug.IsEnabled = sierra && activeTarget is "c64" or "atari" &&
            hires.IsChecked != true;
    }

    private async Task<FrontendUpdate?> CheckUpdateAsync(CancellationToken token)
    {
        // A null result means no newer update was found, and that null is returned to the caller
        // unchanged.
        FrontendUpdate? update = await updater.CheckAsync(preferences.IncludePreviewUpdates, token);
        status = update is null ? "No newer official update is available." :
            "Sierra Game Compiler " + update.Version + " is available.";
        return update;
    }

    private static string PreviewOption(Dictionary<string, string> options, string flag, string fallback) =>
        options.TryGetValue(flag, out string? value) ? value : fallback;

    private static int Option(Dictionary<string, string> options, string flag,
        int fallback, int minimum, int maximum)
    {
        // An absent flag uses the fallback, formatted invariantly and parsed the same way.
        // NumberStyles.None rejects signs and surrounding whitespace, so "-5" or " 5" throws.
        // Bounds are inclusive; with a range of 1..100, a value of 100 passes and 101 throws.
        if (!int.TryParse(PreviewOption(options, flag, fallback.ToString(CultureInfo.InvariantCulture)),
                NumberStyles.None, CultureInfo.InvariantCulture, out int value) ||
            value < minimum || value > maximum)
            throw new ArgumentException("Invalid preview dimension.");
        return value;
    }
}

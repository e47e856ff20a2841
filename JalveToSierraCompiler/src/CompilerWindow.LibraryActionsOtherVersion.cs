/*
 * Handles toolbar and library actions for the compiler window, and provides small helpers that
 * measure and match preview controls. Choose sends each LibraryAction by its Kind string to
 * workflow calls, dialogs or long-running Operation bodies. A cancel request takes precedence over
 * everything else. Any other action is ignored while an operation is active or the storage picker
 * is open. Errors from the handlers end up as status text. PreviewViewport turns controls into
 * PreviewControl tuples in window coordinates, and the matcher classes hold a captured value for
 * their predicate methods. InteractionCheck collects passed labels, reports and links, and
 * rewrites files under an engine root to choose result modes.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using JalveTo.DesktopLibrary;
using System.Diagnostics;
using System.Text.Json;
using PreviewControl = (string Type, string Name, string? Text, double X, double Y,
    double Width, double Height, bool Enabled);

namespace JalveTo.SierraCompiler;

internal sealed partial class CompilerWindow : Window
{
    private sealed partial class PreviewViewport
    {
        /// <summary>
        /// Records the control's type name, automation name, button Tag text, window-relative
        /// origin, size and enabled state. Text is null for non-buttons and for buttons without a
        /// Tag. TranslatePoint returning null, for a control outside the window's visual tree,
        /// becomes an exception.
        /// </summary>
        internal PreviewControl Snapshot(Control control)
        {
            var translated = control.TranslatePoint(new Point(0, 0), window)
                ?? throw new InvalidOperationException("Unattached preview control.");
            return (control.GetType().Name, AutomationProperties.GetName(control),
                (control as Button)?.Tag?.ToString(), translated.X, translated.Y,
                control.Bounds.Width, control.Bounds.Height, control.IsEnabled);
        }
        /// <summary>
        /// The left and top edges must be non-negative with no tolerance, while the right and
        /// bottom edges may exceed the viewport by up to 0.01. With width 800, a control at X 790
        /// and Width 10.005 ends at 800.005 and does not clip, but Width 11 does.
        /// </summary>
        internal bool Clips(PreviewControl control) =>
            control.X < 0 || control.X + control.Width > width + 0.01
            || control.Y < 0 || control.Y + control.Height > height + 0.01;
        /// <summary>
        /// Single throws unless exactly one card has an Id equal to the border's Tag, and the cast
        /// requires the Tag to be a string.
        /// </summary>
        internal LibraryCard PreviewCard(Border border) => window.shell.Snapshot.Games.Single(
            card => card.Id == (string)border.Tag!);
        /// <summary>
        /// SingleOrDefault throws if the card holds more than one Image. HasCoverage is true only
        /// when its single Image has a non-null Source.
        /// </summary>
        internal (string Target, double X, double Y, bool HasCoverage) PreviewTarget(Border border)
        {
            var translated = border.TranslatePoint(default, window)
                ?? throw new InvalidOperationException("Unattached preview card.");
            return ((string)border.Tag!, translated.X, translated.Y,
                border.GetVisualDescendants().OfType<Image>().SingleOrDefault()?.Source is not null);
        }
    }
    private sealed class CatalogIdMatch
    {
        public string id;
        /// <summary>
        /// Exact, case-sensitive Id equality.
        /// </summary>
        internal bool Matches(CatalogChoice game) => game.Id == id;
    }
    private sealed class CatalogTargetMatch
    {
        public string game;
        /// <summary>
        /// Matches the card whose Id is the game id followed by "-64", so game "abc" matches card
        /// "abc-64".
        /// </summary>
        internal bool Matches(CatalogChoice card) => card.Id == game + "-64";
    }
    private sealed class ToolbarAlignment
    {
        public PreviewControl[] toolbar;
        public PreviewViewport viewport;
        /// <summary>
        /// Uses the first toolbar entry as the reference, so toolbar must be non-empty. Y or Height
        /// differing from it by more than 0.01, or a horizontal overflow of the viewport, counts as
        /// misaligned.
        /// </summary>
        internal bool IsMisaligned(PreviewControl control) =>
            Math.Abs(control.Y - toolbar[0].Y) > .01
            || Math.Abs(control.Height - toolbar[0].Height) > .01
            || control.X < 0 || control.X + control.Width > viewport.width + .01;
    }
    private sealed class ButtonTextMatch
    {
        public string expected;
        /// <summary>
        /// Text here comes from the button's Tag, not its visible caption.
        /// </summary>
        internal bool Matches(PreviewControl control) =>
            control.Type == "Button" && control.Text == expected;
    }
    private sealed class InteractionCheck
    {
        public List<string> passed;
        public List<LibraryPreparationReport> presentedReports;
        public List<string> supportLinks;
        public string engineRoot;
        public FrontendPreferences preferences;
        public string temporary;
        public CompilerWindow window;
        /// <summary>
        /// Throws on the first failed condition, so passed lists every label that succeeded, in
        /// order, up to that point.
        /// </summary>
        internal void Require(bool condition, string label)
        {
            if (!condition)
                throw new InvalidOperationException(
                    "Manual interaction verification failed: " + label);
            passed.Add(label);
        }
        /// <summary>
        /// Returns an already-completed task so it can stand in for an asynchronous report
        /// presenter.
        /// </summary>
        internal Task RecordReport(LibraryPreparationReport report)
        {
            presentedReports.Add(report);
            return Task.CompletedTask;
        }
        internal Task RecordSupportLink(string url)
        {
            supportLinks.Add(url);
            return Task.CompletedTask;
        }
        /// <summary>
        /// Writes the mode into result-mode, removes result-count and cancel-ready if present, and
        /// points LastOutput at a per-mode folder. Mode "fail" gives temporary/result-fail.
        /// </summary>
        internal void UseResultMode(string mode)
        {
            File.WriteAllText(Path.Combine(engineRoot, "result-mode"), mode);
            File.Delete(Path.Combine(engineRoot, "result-count"));
            File.Delete(Path.Combine(engineRoot, "cancel-ready"));
            preferences.LastOutput = Path.Combine(temporary, "result-" + mode);
        }
        internal Task PublishStaleProgress(CancellationToken token)
        {
            // Runs the message on the thread pool and blocks until it has been published, then
            // reports completion.
            Task.Run(PublishStaleMessage).GetAwaiter().GetResult();
            return Task.CompletedTask;
        }
        internal void PublishStaleMessage() =>
            window.BatchProgress(new SgcBatchProgress("Preparing stale queued message…", 0, 1));
    }
    /// <summary>
    /// The cancel branch runs first, so it still works while an operation holds active.
    /// </summary>
    private async Task Choose(LibraryAction action)
    {
        // Only acts when an operation is running. It signals the token source, publishes the new
        // status and returns without entering the switch.
        if (action.Kind == "cancel" && active is { } canceled)
        {
            status = "Canceling safely… Completed outputs will be kept.";
            canceled.Cancel();
            Publish();
            return;
        }
        // Blocks overlapping actions. A cancel without an active operation also returns here.
        if (active is not null || storagePicker.IsPicking) return;
        try
        {
            switch (action.Kind)
            {
                // A GameId outside the known targets matches no case, so the action does nothing,
                // like any unrecognised kind.
                case "target"
                    when SgcLibraryWorkflow.Targets.Contains(action.GameId ?? ""):
                    activeTarget = action.GameId!;
                    // The choice is saved to preferences before publishing, so it persists across
                    // sessions.
                    preferences.System = activeTarget;
                    SavePreferences();
                    Publish();
                    break;
                case "locate":
                    await ChooseSource(action.GameId!);
                    break;
                // Both kinds open the same destination chooser.
                case "export":
                case "destination":
                    await ChooseDestination();
                    break;
                case "check-files":
                    // Captured before awaiting so the check keeps using the target and game it
                    // started with, even if activeTarget changes meanwhile.
                    var checkTarget = activeTarget;
                    var checkGame = action.GameId!;
                    var checkKey = FrontendPreferences.RouteKey(checkTarget, checkGame);
                    await Operation("Checking the original edition…", async token =>
                    {
                        var check =
                            await workflow.VerifyCompletenessAsync(checkTarget, checkGame, token);
                        var connectedCopies = await workflow.LocateConnectedCopiesAsync(
                            checkTarget,
                            checkGame,
                            token);
                        // Every check stores its report, so a complete one replaces an earlier
                        // incomplete result.
                        preferences.SetCheckResult(
                            checkTarget,
                            checkGame,
                            check.ReportJson);
                        Publish();
                        // If the user is still on the checked target, the full file-check view
                        // with connected copies is shown. Otherwise a plain summary appears when
                        // complete, or a report dialog with the JSON when not.
                        await (activeTarget == checkTarget
                            ? presentFileCheck(check, connectedCopies)
                            : check.Complete
                                ? ShowText(
                                    Label(strings.FileCheckFinished),
                                    check.SummaryMarkdown)
                                : ShowReport(
                                    Label(strings.FilesNeedAttention),
                                    check.SummaryMarkdown,
                                    check.ReportJson,
                                    null));
                    }, false);
                    break;
                case "include":
                    // Applies to the currently active target only.
                    workflow.Include(activeTarget, action.GameId!, action.Included);
                    Publish();
                    break;
                case "discard-pending":
                    workflow.CancelPendingSource(activeTarget, action.GameId!);
                    Publish();
                    break;
                case "options":
                    await ShowPreparationOptions();
                    break;
                case "scan":
                    await ChooseCollection();
                    break;
                case "game-options":
                    await ShowGameOptions(action.GameId!);
                    break;
                case "forget-files":
                    // Declining the confirmation leaves the remembered location and inclusion
                    // untouched.
                    if (await Confirm(
                        "Forget this location?",
                        "This only forgets the selected game's remembered location and inclusion. Your original files are kept.",
                        "Forget location"))
                    {
                        workflow.ForgetSource(activeTarget, action.GameId!);
                        Publish();
                    }
                    break;
                case "reveal-files":
                    RevealSource(action.GameId!);
                    break;
                case "updates":
                    await CheckUpdates();
                    break;
                case "help":
                    await ShowHelp();
                    break;
                case "support":
                    await openWebsite("https://buymeacoffee.com/example-maker");
                    break;
                case "view-log":
                    await ShowActivityLog();
                    break;
                case "open-report-destination":
                    // Acts only when a previous report exists and its folder is still on disk.
                    // Shell execution hands the folder to the operating system's default handler,
                    // and the returned process object is disposed at once.
                    if (lastReport is not null && Directory.Exists(lastReport.Destination))
                        Process.Start(new ProcessStartInfo(lastReport.Destination)
                        { UseShellExecute = true })?.Dispose();
                    break;
                case "prepare":
                    await Operation("Checking your selection before preparation…", async token =>
                    {
                        // Cleared first so a failure in Review leaves no results from an earlier
                        // run.
                        lastCompleted = [];
                        lastPreparationPlan =
                            workflow.Review(activeTarget, preferences.LastOutput);
                        try
                        {
                            lastCompleted = await workflow.PrepareAsync(
                                activeTarget,
                                preferences.LastOutput,
                                token,
                                BatchProgress);
                        }
                        catch (SgcPreparationException failed)
                        {
                            // Keeps the outputs finished before the failure, then rethrows so the
                            // error still reaches the caller.
                            lastCompleted = failed.Completed;
                            throw;
                        }
                        catch (SgcPreparationCanceledException stopped)
                        {
                            // Same as for failures: completed outputs survive cancellation.
                            lastCompleted = stopped.Completed;
                            throw;
                        }
                        // One entry per output, its path followed by the raw receipt JSON, with
                        // blank lines between entries.
                        activity = string.Join(
                            "\n\n",
                            lastCompleted.Select(result =>
                                result.Output + "\n" + result.Receipt.GetRawText()));
                        // A count of 1 gives "output", and any other count gives "outputs".
                        status = $"Prepared {lastCompleted.Count} output"
                            + $"{(lastCompleted.Count == 1 ? "" : "s")}. Your originals are unchanged.";
                    }, true);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any exception reaching this point is shown only as the status message.
            status = ex.Message;
            Publish();
        }
    }
    /// <summary>
    /// Opens the address only if it parses as an https URI. Parse errors, other schemes and launch
    /// failures all show a dialog containing the address and the error, so the user can open it by
    /// hand.
    /// </summary>
    private async Task OpenUrl(string url)
    {
        try
        {
            var uri = new Uri(url);
            if (uri.Scheme != "https") throw new InvalidDataException("Use a secure website address.");
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex)
        {
            await ShowText(
                "Open website",
                "Open this address in your browser:\n\n" + url + "\n\n" + ex.Message);
        }
    }
}

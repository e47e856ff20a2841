/*
 * Builds a library shell inside windows, feeds it fixed snapshots, and checks its controls, layout
 * and emitted actions. Run goes in a fixed order: plain rendering, responsive layout on a hidden
 * window, card actions, filtering and sorting, sections, the toolbar, busy and cancel states, the
 * review and report windows, then the artwork resources. The nested State holds the shells, the
 * grouped card panel and the failed report that later steps reuse. Its Expect counts each
 * assertion and throws at the first failure, so nothing after a failed check runs. Every backend
 * request is collected in one list, and most steps compare its count before and after to prove
 * they emitted nothing.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace JalveTo.DesktopLibrary;

public static class LibraryShellChecks
{
    /// <summary>
    /// Returns the number of assertions checked, plus the count from
    /// LibraryStoragePickerChecks.Run, and only when every one passed; any failure escapes as
    /// InvalidDataException carrying the check's message.
    /// </summary>
    public static int Run()
    {
        var state = new State();
        // If Application.Current is null, the comparison is false and this first check fails.
        state.Expect(Application.Current?.RequestedThemeVariant == ThemeVariant.Light, "Both products must deliberately request the light theme.");
        var window = new Window { Width = 1220, Height = 900 };
        state.shell = new LibraryShell(window);
        window.Content = state.shell;
        // Four cases: no read version counts as unread; 2.3.9 read against 2.3.10 must be unread,
        // which an ordinal string comparison would get wrong because "2.3.9" sorts after "2.3.10";
        // an equal version is read; a newer read version is not unread.
        state.Expect(LibraryReleaseNews.IsUnread(null, "2.3.10") && LibraryReleaseNews.IsUnread("2.3.9", "2.3.10") && !LibraryReleaseNews.IsUnread("2.3.10", "2.3.10") && !LibraryReleaseNews.IsUnread("2.3.11", "2.3.10"),
            "Unread notes must recognize numeric upgrades and stay cleared for the version already read.");
        var actions = new List<LibraryAction>();
        // Every LibraryAction from either shell lands in this one list; later checks use its Count
        // and Last().
        state.shell.ActionRequested += actions.Add;
        // This first shell is measured and arranged directly and never shown, so it serves checks
        // of the logical tree and bounds.
        state.shell.Show(Snapshot());
        state.shell.Measure(new Size(1220, 900));
        state.shell.Arrange(new Rect(0, 0, 1220, 900));
        state.Expect(actions.Count == 0, "Rendering a library must emit no backend request.");
        // The default snapshot holds four cards, and CardCount sees a card as any Border whose Tag
        // is a string.
        state.Expect(state.CardCount() == 4, "The card layout must retain every offered title.");
        // Layout assertions need a laid-out window. Keep it deliberately off-screen and out of the
        // task switcher for the check only.
        state.layoutOwner = new Window
        {
            Width = 1220, Height = 900, ShowInTaskbar = false, ShowActivated = false,
            WindowStartupLocation = WindowStartupLocation.Manual, Position = new PixelPoint(-32000, -32000), SystemDecorations = SystemDecorations.None
        };
        // A second shell on its own window, because the card-per-row checks need a window that is
        // actually shown.
        state.layoutShell = new LibraryShell(state.layoutOwner);
        state.layoutOwner.Content = state.layoutShell;
        // Subscribed to the same list so the check after the layout passes also catches any
        // request from resizing.
        state.layoutShell.ActionRequested += actions.Add;
        try
        {
            state.layoutShell.Show(Snapshot());
            state.layoutOwner.Show();
            // At 1220 wide, exactly three of the four cards must share the first card's Y within
            // one pixel, so the fourth wraps, and no card may be narrower than 230.
            var ordinaryCards = state.LaidOutCards(1220);
            state.Expect(ordinaryCards.All(card => card.Bounds.Width >= 230)
                         && ordinaryCards.Count(card => Math.Abs(card.Bounds.Y - ordinaryCards[0].Bounds.Y) < 1) == 3,
                "An ordinary desktop width must retain three game cards per row. " + Describe(ordinaryCards));
            // At 2560 wide, all four cards must sit on the first row, again each at least 230
            // wide.
            var wideCards = state.LaidOutCards(2560);
            state.Expect(wideCards.Count(card => Math.Abs(card.Bounds.Y - wideCards[0].Bounds.Y) < 1) == 4
                         && wideCards.All(card => card.Bounds.Width >= 230),
                "A wide desktop must arrange four real game cards per row without stretching a three-card layout. " + Describe(wideCards));
            state.Expect(actions.Count == 0, "Responsive layout must not start any backend work.");
        }
        finally
        {
            // Closing in finally keeps the hidden window from outliving a failed layout check.
            state.layoutOwner.Close();
        }
        // Buttons are found by automation name, and LibraryAction is compared by value: kind, card
        // id and flag.
        Click(state.Button("Missing originals: locate game files"));
        state.Expect(actions.Last() == new LibraryAction("locate", "missing", false), "Missing originals must request a location only.");
        Click(state.Button("Checked originals: include game"));
        state.Expect(actions.Last() == new LibraryAction("include", "ready", true), "Include must be an explicit selection action.");
        // Clicking the already included card must emit include with a false flag for that same
        // card id.
        Click(state.Button("Included game: included; remove from selection"));
        state.Expect(actions.Last() == new LibraryAction("include", "included", false), "Removing inclusion must retain the file location.");
        // Baseline for the following filter and sort checks, which must all leave the action count
        // unchanged.
        var selectionCount = actions.Count;
        // The tag text carries the filter name, two spaces and the count, so it must match
        // exactly: one included card here.
        Click(state.ButtonByTag("Included  1"));
        state.Expect(state.CardCount() == 1 && actions.Count == selectionCount, "The Included filter must be cached and local.");
        // Resets the filter so the following steps see all four cards.
        Click(state.ButtonByTag("All games  4"));
        var find = state.shell.GetLogicalDescendants().OfType<TextBox>().Single();
        find.Text = "Checked";
        // RunJobs drains queued dispatcher work so the filtered cards exist before they are
        // counted.
        Dispatcher.UIThread.RunJobs();
        state.Expect(state.CardCount() == 1 && actions.Count == selectionCount, "Typing in Find must only filter the cached library.");
        find.Text = "";
        Dispatcher.UIThread.RunJobs();
        var sortMenu = state.shell.GetLogicalDescendants().OfType<ComboBox>().Single();
        // ItemsSource must hold strings in this exact order; the null-forgiving operator and Cast
        // make any other shape fail loudly.
        state.Expect(sortMenu.ItemsSource!.Cast<string>().SequenceEqual(new[] { "Featured", "Title A–Z", "Included" }),
            "Included must follow Title A–Z in both products' shared sort menu.");
        sortMenu.SelectedIndex = 2;
        Dispatcher.UIThread.RunJobs();
        // Included sort puts the one included card first, then the rest by title: "Checked
        // originals" (ready), "Included runtime" (runtime), "Missing originals" (missing).
        state.Expect(state.OrderedIds().SequenceEqual(new[] { "included", "ready", "runtime", "missing" }) && actions.Count == selectionCount,
            "Included sort must show selected games first, alphabetically within each group, without starting processing.");
        sortMenu.SelectedIndex = 1;
        Dispatcher.UIThread.RunJobs();
        // By title alone: Checked originals, Included game, Included runtime, Missing originals.
        state.Expect(state.OrderedIds().SequenceEqual(new[] { "ready", "included", "runtime", "missing" }) && actions.Count == selectionCount,
            "Title A–Z must remain alphabetical across the whole visible library.");
        sortMenu.SelectedIndex = 0;
        Dispatcher.UIThread.RunJobs();
        // Featured: runtime (priority 0), then ready (priority 1), then missing and included in
        // their snapshot order.
        state.Expect(state.OrderedIds().SequenceEqual(new[] { "runtime", "ready", "missing", "included" }) && actions.Count == selectionCount,
            "Featured must put release items first in priority order and keep the adapter order for the remaining cards without processing.");

        var standard = new LibrarySection("Standard", "");
        var adventure = new LibrarySection("Super Adventure", "Sampled soundtracks and speech where available.");
        // The with expression replaces only Games; targets and flags stay as in the default
        // snapshot.
        state.shell.Show(Snapshot() with
        {
            Games =
            [
                new LibraryCard { Id = "super", Title = "Atlantis — Super Adventure", Section = adventure },
                new LibraryCard { Id = "standard", Title = "Atlantis — Standard", Section = standard },
                new LibraryCard { Id = "ordinary", Title = "Other game" }
            ]
        });
        // Kept in State because SectionLabels reads this panel's direct TextBlock children.
        state.groupedCards = state.shell.GetLogicalDescendants().OfType<StackPanel>().Single(panel => AutomationProperties.GetName(panel) == "Game library");
        // The Standard section has an empty description, so no description label is expected for
        // it; the card without a section falls under "Other games". The expected order differs
        // from the input order of the cards.
        state.Expect(state.SectionLabels().SequenceEqual(new[] { standard.Title, adventure.Title, adventure.Description, "Other games" }),
            "Adventure sections must show their labels and the sampled-audio description once, followed by the ordinary library.");
        state.Expect(state.OrderedIds().SequenceEqual(new[] { "standard", "super", "ordinary" }), "The cards must appear in their sections without losing the ordinary library.");
        // Only the super card matches, so the Standard and Other games labels must disappear while
        // the adventure title and description remain.
        find.Text = "Super Adventure";
        Dispatcher.UIThread.RunJobs();
        state.Expect(state.OrderedIds().SequenceEqual(new[] { "super" }) && state.SectionLabels().SequenceEqual(new[] { adventure.Title, adventure.Description }),
            "Filtering must hide empty sections and keep the matching heading.");
        find.Text = "";
        Dispatcher.UIThread.RunJobs();
        // Restores the default four-card snapshot for the toolbar checks.
        state.shell.Show(Snapshot());

        // A platform tab's automation name is the target title followed by ", platform"; clicking
        // the second tab emits target with id two.
        Click(state.Button("Second platform, platform"));
        state.Expect(actions.Last() == new LibraryAction("target", "two", false), "Platform tabs must emit their own target identifier.");
        // Heights are compared with exact equality, so even a fractional difference fails.
        state.Expect(state.Button("Scan folder…").Bounds.Height == state.Button("Check for updates").Bounds.Height
                     && state.Button("Help").Bounds.Height == state.Button("Check for updates").Bounds.Height,
            "The three toolbar buttons must have equal heights.");
        // This reference is reused after later Show calls, so the busy check further on requires
        // the same button instance to survive a new snapshot.
        var supportButton = state.Button("Buy Me a Coffee");
        state.Expect(supportButton.IsVisible && supportButton.IsEnabled && supportButton.Bounds.Height == state.Button("Help").Bounds.Height,
            "Buy Me a Coffee must be a visible matching toolbar button in both products.");
        var supportCountBeforeClick = actions.Count;
        Click(supportButton);
        // The one-argument LibraryAction carries only the kind; exactly one new action must be
        // emitted.
        state.Expect(actions.Count == supportCountBeforeClick + 1 && actions.Last() == new LibraryAction("support"),
            "Support must emit only its website action, never scan, check or preparation.");

        state.shell.Show(Snapshot() with { HasUnreadNews = true });
        // Held across the next Show, so the badge check after it expects this same Border to
        // change visibility.
        var newsBadge = state.shell.GetLogicalDescendants().OfType<Border>().Single(control => AutomationProperties.GetName(control) == "Unread What's New");
        var actionCountBeforeUnreadCheck = actions.Count;
        state.Expect(newsBadge.IsVisible, "A new release must show an accessible news badge beside Help.");
        // Help must add exactly one help action and leave the badge visible; only a new snapshot
        // with HasUnreadNews false clears it.
        Click(state.Button("Help"));
        state.Expect(actions.Count == actionCountBeforeUnreadCheck + 1 && actions.Last() == new LibraryAction("help")
                     && newsBadge.IsVisible,
            "Opening Help must not silently mark release notes as read or start processing.");
        state.shell.Show(Snapshot() with { HasUnreadNews = false });
        state.Expect(!newsBadge.IsVisible, "Reading the current notes must clear the badge without removing Help.");
        // Both a full and a small supported window size; each pass lays the shell out again at
        // that size.
        foreach (var size in new[] { new Size(1220, 900), new Size(840, 620) })
        {
            state.shell.Measure(size);
            state.shell.Arrange(new Rect(size));
            state.shell.UpdateLayout();
            foreach (var label in new[] { "Scan folder…", "Check for updates", "Help", "Buy Me a Coffee" })
            {
                var button = state.Button(label);
                // TranslatePoint returns a nullable point, and the pattern requires a non-null,
                // non-negative top-left; the right and bottom edges must also fit inside the size.
                state.Expect(button.TranslatePoint(default, state.shell) is { X: >= 0, Y: >= 0 } topLeft
                             && topLeft.X + button.Bounds.Width <= size.Width
                             && topLeft.Y + button.Bounds.Height <= size.Height
                             && button.Bounds.Width > 0 && button.Bounds.Height > 0,
                    "Every toolbar action must remain fully visible at the supported window sizes: " + label);
            }
        }
        // Exact height of 36 for the single search box.
        state.Expect(state.shell.GetLogicalDescendants().OfType<TextBox>().Single().Height == 36,
            "Search must use the aligned compact height.");

        // A busy snapshot with the same four cards; commands and tabs must become disabled.
        state.shell.Show(Snapshot(busy: true));
        state.Expect(!state.Button("Scan folder…").IsEnabled && !state.Button("Help").IsEnabled
                     && !state.Button("Second platform, platform").IsEnabled,
            "Busy jobs must disable conflicting commands and platform changes.");
        state.Expect(supportButton.IsVisible && !supportButton.IsEnabled,
            "The support button must retain its place while a preparation is running.");
        state.Expect(!state.Button("Checked originals: include game").IsEnabled, "Selections must not change during preparation.");
        var cancel = state.Button("Cancel");
        // ReferenceEquals proves the main footer action was relabelled rather than a second button
        // being added; IsCancel ties it to Escape.
        state.Expect(ReferenceEquals(cancel, state.ButtonByTag("Cancel")) && cancel.IsVisible && cancel.IsEnabled && cancel.IsCancel,
            "The main preparation action must become an enabled Cancel button, including Escape cancellation.");

        // Same visibility rule as the toolbar check, applied to the Cancel button at both sizes.
        foreach (var preparationLayoutSize in new[] { new Size(1220, 900), new Size(840, 620) })
        {
            state.shell.Measure(preparationLayoutSize);
            state.shell.Arrange(new Rect(preparationLayoutSize));
            state.shell.UpdateLayout();
            var preparationTopLeft = cancel.TranslatePoint(default, state.shell);
            state.Expect(preparationTopLeft is { X: >= 0, Y: >= 0 }
                         && cancel.Bounds.Width > 0 && cancel.Bounds.Height > 0
                         && preparationTopLeft.Value.X + cancel.Bounds.Width <= preparationLayoutSize.Width
                         && preparationTopLeft.Value.Y + cancel.Bounds.Height <= preparationLayoutSize.Height,
                "Cancel must remain fully visible in the footer at the supported window sizes.");
        }

        Click(state.Button("Cancel"));
        state.Expect(actions.Last().Kind == "cancel", "Cancellation must remain available while busy.");
        var cancelingCount = actions.Count;
        // With cancellation already requested, the button shows "Cancelling…" disabled, and the
        // click below must add no action.
        state.shell.Show(Snapshot(busy: true) with { CancellationRequested = true });
        state.Expect(state.Button("Cancelling…").IsVisible && !state.Button("Cancelling…").IsEnabled,
            "A requested cancellation must remain visible without offering repeated cancellation.");
        Click(state.Button("Cancelling…"));
        state.Expect(actions.Count == cancelingCount, "A pending cancellation must not emit another operation.");
        // CanCancel false relabels the button "Working…", disabled and without Escape binding.
        state.shell.Show(Snapshot(busy: true) with { CanCancel = false });
        state.Expect(!state.Button("Working…").IsEnabled && !state.Button("Working…").IsCancel,
            "A protected non-cancellable operation must not offer an ineffective Cancel action.");
        Click(state.Button("Working…"));
        state.Expect(actions.Count == cancelingCount, "Protected operations must retain their cancellation boundary.");

        // With no cards, preparation review stays disabled unless AllowEmptyPreparation is set,
        // which the next snapshot turns on.
        state.shell.Show(Snapshot(empty: true));
        state.Expect(!state.Button("Review selected items before preparation").IsEnabled, "An empty compiler selection must not start preparation.");
        state.shell.Show(Snapshot(empty: true, allowEmpty: true));
        state.Expect(state.Button("Review selected items before preparation").IsEnabled, "MPE must retain explicit firmware-only and storage maintenance review.");

        // Worked numbers: 10 MiB free before, minus 2 MiB written, plus 1 MiB reclaimed, gives 9
        // MiB free after. The two included cards estimate 2 MiB and 32 KiB, so the review must
        // show them as 2 MB and 32 KB.
        var reviewSnapshot = Snapshot() with
        {
            SpaceReport = new LibrarySpaceReport
            {
                FreeBeforeBytes = 10L * 1024 * 1024,
                EstimatedWriteBytes = 2L * 1024 * 1024,
                EstimatedReclaimBytes = 1024L * 1024,
                FreeAfterBytes = 9L * 1024 * 1024,
                WorkingBytes = 64L * 1024
            },
            Games =
            [
                new LibraryCard { Id = "review-vm", Title = "A virtual machine", Included = true, EstimatedBytes = 2L * 1024 * 1024 },
                new LibraryCard { Id = "review-app", Title = "A desktop app", Included = true, EstimatedBytes = 32L * 1024 }
            ]
        };
        var actionCountBeforeReview = actions.Count;
        // The review window is built from the snapshot and inspected through its TextBlocks; it is
        // closed again without any action being emitted.
        var review = state.shell.CreateReviewWindow(reviewSnapshot);
        var reviewText = review.GetLogicalDescendants().OfType<TextBlock>().Select(text => text.Text ?? "").ToArray();
        // Two included cards must read as "Prepare 2 selections", never as games.
        state.Expect(review.Title == "Review your selections"
                     && reviewText.Contains("Prepare 2 selections")
                     && !reviewText.Contains("Prepare 2 games"),
            "Review must count selections, including games, virtual machines and apps.");
        state.Expect(reviewText.Contains("About 2 MB") && reviewText.Contains("About 32 KB"),
            "Review must show an approximate size beside each selection from cached metadata.");
        state.Expect(reviewText.Contains("Free before") && reviewText.Contains("Free after") && reviewText.Contains("9 MB"),
            "Review must show the before and after space report before processing.");
        state.Expect(actions.Count == actionCountBeforeReview, "Constructing the review and space report must emit no processing request.");
        review.Close();

        // Stored in State because IsFinalReportStatus compares status text against this report's
        // Heading and Summary.
        state.failedReport = new LibraryPreparationReport
        {
            Outcome = "failed", Summary = "1 output kept. One game failed; one was not attempted.",
            Destination = "/example/prepared", Target = "First platform",
            StartedAt = DateTimeOffset.Now.AddMinutes(-2), FinishedAt = DateTimeOffset.Now,
            Log = "Native converter diagnostic fixture",
            Items =
            [
                new LibraryPreparationItem { Title = "Completed game", Status = "Prepared", OutputPath = "/example/prepared/completed" },
                new LibraryPreparationItem { Title = "Failed game", Status = "Failed", Detail = "Cartridge sizing failed." },
                new LibraryPreparationItem { Title = "Later game", Status = "Not attempted" }
            ]
        };
        // The failed outcome must produce the "Preparation stopped" title and a status line for
        // each of the three item outcomes.
        var incompleteReport = state.shell.CreateReportWindow(state.failedReport);
        var incompleteAutomatedText = incompleteReport.GetLogicalDescendants().OfType<TextBlock>().Select(item => item.Text ?? "").ToArray();
        state.Expect(incompleteReport.Title == "Preparation stopped" && incompleteAutomatedText.Contains("Prepared")
                     && incompleteAutomatedText.Contains("Failed") && incompleteAutomatedText.Contains("Not attempted"),
            "The final report must distinguish completed outputs, failures and unattempted selections.");
        state.Expect(incompleteAutomatedText.Contains("/example/prepared/completed")
                     && incompleteAutomatedText.Contains("View log")
                     && incompleteAutomatedText.Contains("Open destination"),
            "The final report must retain outputs, diagnostics and destination actions.");
        var logCountBeforeFailedReview = actions.Count;
        // Shows the same failed report in the shell together with a failure log, which must enable
        // both View log and Prepare again.
        state.shell.Show(Snapshot() with { Report = state.failedReport, HasFailureLog = true });
        state.Expect(state.Button("View log").IsEnabled && state.Button("Prepare again…").IsEnabled,
            "A failed preparation must offer View log and an explicit separate retry review.");
        // The idle status must equal the report's Heading, ". " and Summary.
        state.Expect(state.shell.GetLogicalDescendants().OfType<TextBlock>().Any(state.IsFinalReportStatus),
            "The finished report must supply a clear idle result instead of a blank status.");
        // View log must add exactly one view-log action and nothing else.
        Click(state.Button("View log"));
        state.Expect(actions.Count == logCountBeforeFailedReview + 1 && actions.Last().Kind == "view-log",
            "View log must never start another preparation.");
        // The report window stays open until the shell checks that share its report are done.
        incompleteReport.Close();

        // Changing only the outcome to completed must turn the footer action into View report.
        state.shell.Show(Snapshot() with { Report = state.failedReport with { Outcome = "completed", Summary = "All selected outputs prepared." } });
        state.Expect(state.Button("View report").IsEnabled,
            "A successful completion report must remain accessible after dismissal.");
        // No report at all, but a failure log, must still enable View log.
        state.shell.Show(Snapshot() with { HasFailureLog = true });
        state.Expect(state.Button("View log").IsEnabled,
            "A converter failure without a completed batch must still expose its log.");

        state.shell.Show(Snapshot());
        // A nested with sets HasUnknownSizes and clears FreeAfterBytes; the null-forgiving
        // operator relies on the space report set above.
        var unknownReview = state.shell.CreateReviewWindow(reviewSnapshot with
        {
            SpaceReport = reviewSnapshot.SpaceReport! with { HasUnknownSizes = true, FreeAfterBytes = null }
        });
        state.Expect(unknownReview.GetLogicalDescendants().OfType<TextBlock>().Any(item => item.Text == "Not yet estimated"),
            "Unknown sizes must never masquerade as an exact free-space result.");
        unknownReview.Close();
        // The artwork map is an embedded resource in the LibraryArtwork assembly; if it is absent
        // the run throws instead of passing.
        var artworkMapStream = typeof(LibraryArtwork).Assembly.GetManifestResourceStream("JalveTo.LibraryArtwork.map.json")
            ?? throw new InvalidDataException("The shared artwork map is absent.");
        try
        {
            // The map deserialises to string pairs whose values are artwork keys; Distinct ignores
            // case so each key is checked once.
            var artworkMap = JsonSerializer.Deserialize<Dictionary<string, string>>(artworkMapStream)
                ?? throw new InvalidDataException("The shared artwork map is invalid.");
            foreach (var artworkKey in artworkMap.Values.Distinct(StringComparer.OrdinalIgnoreCase))
                state.Expect(LibraryArtwork.Get(artworkKey, false) is not null && LibraryArtwork.Get(artworkKey, true) is not null,
                    "Every real game image must render in both colour and missing-file states: " + artworkKey);
            // These three keys are checked by name regardless of whether the map lists them.
            foreach (var key in new[] { "sgc-goose-64", "sgc-another-world", "sgc-muleplus" })
                state.Expect(LibraryArtwork.Get(key, false) is not null && LibraryArtwork.Get(key, true) is not null,
                    "The offered game card must resolve its screenshot in both file states: " + key);
            // An unknown key must return null rather than some other image.
            state.Expect(LibraryArtwork.Get("no-such-image-for-check", false) is null,
                "An unavailable edition image must use the honest neutral fallback.");
            // state.checks is read before the picker checks run, and their count is added to it.
            return state.checks + LibraryStoragePickerChecks.Run();
        }
        finally
        {
            // The stream is disposed whether deserialisation or any check throws.
            artworkMapStream.Dispose();
        }
    }

    /// <summary>
    /// Default snapshot: target one active out of two. The four cards cover missing files, ready
    /// files with priority 1, an included card, and a runtime with priority 0 that cannot be
    /// located or toggled. busy, empty and allowEmpty switch the states the checks need.
    /// </summary>
    internal static LibrarySnapshot Snapshot(bool busy = false, bool empty = false, bool allowEmpty = false) => new()
    {
        ProductTitle = "Shared library check", ActiveTargetId = "one",
        Targets = [new LibraryTarget("one", "First platform"), new LibraryTarget("two", "Second platform")],
        Busy = busy, CanPrepare = true, AllowEmptyPreparation = allowEmpty,
        Games = empty ? [] :
        [
            new LibraryCard { Id = "missing", Title = "Missing originals", ArtworkKey = "sgc-kq1", RequiresFiles = true, SourcePath = "/not-read-by-presentation/originals" },
            new LibraryCard { Id = "ready", Title = "Checked originals", ArtworkKey = "sgc-sq1", FilesReady = true, FeaturedPriority = 1 },
            new LibraryCard { Id = "included", Title = "Included game", ArtworkKey = "sgc-kq3", FilesReady = true, Included = true },
            new LibraryCard { Id = "runtime", Title = "Included runtime", RequiresFiles = false, CanLocateFiles = false, FilesReady = true, CanToggleInclude = false, FeaturedPriority = 0 }
        ]
    };

    /// <summary>
    /// Raises the routed Click event directly, so handlers run without pointer input or a shown
    /// window.
    /// </summary>
    internal static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Formats each card's tag and bounds for failure messages about layout.
    /// </summary>
    internal static string Describe(Border[] borders) => string.Join("; ", borders.Select(card => card.Tag + ":" + card.Bounds));

    /// <summary>
    /// Shared state for Run: the assertion count and the controls and report that later steps
    /// reuse. Its lookups search the logical tree of shell, except LaidOutCards, which uses
    /// layoutShell.
    /// </summary>
    private sealed class State
    {
        public int checks;
        public LibraryShell shell = null!;
        public Window layoutOwner = null!;
        public LibraryShell layoutShell = null!;
        public StackPanel groupedCards = null!;
        public LibraryPreparationReport failedReport = null!;

        internal void Expect(bool condition, string message)
        {
            // Counts before testing, so the failing assertion is counted too, though the throw
            // discards the count.
            checks++;
            if (!condition)
                throw new InvalidDataException(message);
        }

        /// <summary>
        /// Single fails when the name is absent or shared, so duplicate automation names also break
        /// the checks.
        /// </summary>
        internal Button Button(string label) =>
            shell.GetLogicalDescendants().OfType<Button>().Single(button => AutomationProperties.GetName(button) == label);

        internal Button ButtonByTag(string tag) =>
            shell.GetLogicalDescendants().OfType<Button>().Single(button => button.Tag as string == tag);

        /// <summary>
        /// Any Border with a string Tag counts as a card, regardless of what it displays.
        /// </summary>
        internal int CardCount() =>
            shell.GetLogicalDescendants().OfType<Border>().Count(border => border.Tag is string);

        /// <summary>
        /// Sets the hidden window's width, then runs three measure and arrange passes at height
        /// 900, draining the dispatcher after each pass so queued layout work has settled before
        /// bounds are read.
        /// </summary>
        internal Border[] LaidOutCards(double width)
        {
            layoutOwner.Width = width;
            for (var pass = 0; pass < 3; pass++)
            {
                layoutShell.Measure(new Size(width, 900));
                layoutShell.Arrange(new Rect(0, 0, width, 900));
                Dispatcher.UIThread.RunJobs();
            }
            return layoutShell.GetLogicalDescendants().OfType<Border>().Where(border => border.Tag is string).ToArray();
        }

        /// <summary>
        /// Ids come back in logical tree order, which is the displayed card order the sort checks
        /// compare.
        /// </summary>
        internal string[] OrderedIds() =>
            shell.GetLogicalDescendants().OfType<Border>().Where(border => border.Tag is string).Select(border => (string)border.Tag!).ToArray();

        /// <summary>
        /// Only direct TextBlock children of the grouped panel, so text inside the cards is
        /// excluded.
        /// </summary>
        internal string[] SectionLabels() =>
            groupedCards.Children.OfType<TextBlock>().Select(label => label.Text ?? "").ToArray();

        internal bool IsFinalReportStatus(TextBlock item) =>
            item.Text == failedReport.Heading + ". " + failedReport.Summary;
    }
}

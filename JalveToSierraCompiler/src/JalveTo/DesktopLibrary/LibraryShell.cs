/*
 * The shared library shell: a toolbar, one tab per platform, a find box with sort menu and
 * filters, the game cards (grouped by section when the cards name one), and a footer with the
 * status, output folder, report actions and the main review / cancel button. It only shows a
 * LibrarySnapshot and raises LibraryActions; finding, sorting and filtering stay local. It also
 * builds the review and report windows.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using JalveTo.SierraCompiler;

namespace JalveTo.DesktopLibrary;

public sealed class LibraryShell : UserControl
{
    /// <summary>
    /// Render picks the order by index: 1 sorts by title, 2 puts included cards first, and any
    /// other index, 0 included, gives Featured. Reordering this array changes which sort each entry
    /// runs.
    /// </summary>
    private static readonly string[] SortOrders = ["Featured", "Title A–Z", "Included"];
    private static readonly IBrush Muted = new SolidColorBrush(Color.Parse("#5B6470"));
    private static readonly IBrush Failure = new SolidColorBrush(Color.Parse("#B3261E"));
    private static readonly IBrush Neutral = new SolidColorBrush(Color.Parse("#E6E9ED"));
    private static readonly IBrush Outline = new SolidColorBrush(Color.Parse("#D5DAE0"));
    /// <summary>
    /// Every card has this fixed width, so the WrapPanel decides how many fit per row from the
    /// window width.
    /// </summary>
    private const double CardWidth = 340;

    private readonly Window owner;
    private readonly TextBlock productTitle = new() { FontSize = 22, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly Button[] toolbar;
    private readonly Border newsBadge = NewsBadge();
    private readonly WrapPanel tabs = new();
    private readonly TextBlock notice = new() { Foreground = Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    private readonly TextBox find = new() { Watermark = "Find a game", Height = 36, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly ComboBox sort = new() { ItemsSource = SortOrders, SelectedIndex = 0, Height = 36, MinWidth = 150, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button allFilter, includedFilter;
    /// <summary>
    /// This filter state is local and not part of the snapshot, so it persists across Show calls
    /// until the user picks the other filter.
    /// </summary>
    private bool includedOnly;
    private readonly StackPanel library = new();
    private readonly TextBlock result = new() { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, MaxLines = 4, TextTrimming = TextTrimming.WordEllipsis };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, MaxLines = 4, TextTrimming = TextTrimming.WordEllipsis };
    private readonly ProgressBar progress = new() { Maximum = 100, Height = 6 };
    private readonly TextBlock folder = new() { MaxWidth = 420, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button chooseFolder, viewLog, prepareAgain, viewReport, main;

    /// <summary>The snapshot shown last.</summary>
    public LibrarySnapshot Snapshot { get; private set; } = new();
    /// <summary>Raised for every command the user gives; showing, finding, sorting and filtering raise nothing.</summary>
    public event Action<LibraryAction>? ActionRequested;

    /// <summary>Builds the shell empty; owner is the window the report dialog opens over from View report.</summary>
    public LibraryShell(Window owner)
    {
        this.owner = owner;
        // The order matters: the loop below puts the news badge after the third entry, Help.
        toolbar =
        [
            Command("Scan folder…", "Scan folder…", () => Raise("scan")),
            Command("Check for updates", "Check for updates", () => Raise("updates")),
            Command("Help", "Help", () => Raise("help")),
            Command("Buy Me a Coffee", "Buy Me a Coffee", () => Raise("support"))
        ];
        var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, [Grid.ColumnProperty] = 1 };
        foreach (var button in toolbar)
        {
            DesktopAppearance.Button(button);
            button.Width = 150;
            tools.Children.Add(button);
            // This compares by reference with toolbar[2], so the badge follows Help only while
            // Help stays at that index.
            if (button == toolbar[2])
                tools.Children.Add(newsBadge);
        }
        var header = new Grid { ColumnDefinitions = new("*,Auto"), Children = { productTitle, tools } };

        AutomationProperties.SetName(find, "Find a game");
        // Every text change re-renders the cards locally. Finding raises no action and never
        // touches the snapshot.
        find.PropertyChanged += (_, change) => { if (change.Property == TextBox.TextProperty) Render(); };
        AutomationProperties.SetName(sort, "Sort games");
        sort.SelectionChanged += (_, _) => Render();
        // These start with empty content. Show fills in each label with its count.
        allFilter = Command("", "Show all games", () => { includedOnly = false; Render(); });
        includedFilter = Command("", "Show included games", () => { includedOnly = true; Render(); });
        DesktopAppearance.Button(allFilter);
        DesktopAppearance.Button(includedFilter);
        var findRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(1, GridUnitType.Star) { MaxWidth = 520 }, new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) }, Margin = new Thickness(0, 12), [Grid.RowProperty] = 2,
            Children =
            {
                find,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(12, 0, 0, 0), [Grid.ColumnProperty] = 1,
                    Children = { new TextBlock { Text = "Sort", VerticalAlignment = VerticalAlignment.Center }, sort } },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(12, 0, 0, 0), [Grid.ColumnProperty] = 2,
                    Children = { allFilter, includedFilter } }
            }
        };

        AutomationProperties.SetName(library, "Game library");
        var cards = new ScrollViewer { Content = library, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, [Grid.RowProperty] = 3 };

        chooseFolder = Command("Choose…", "Choose output folder", () => Raise("destination"));
        viewLog = Command("View log", "View log", () => Raise("view-log"));
        prepareAgain = Command("Prepare again…", "Prepare again…", () => Raise("options"));
        // This opens the report dialog directly over owner instead of raising an action. The
        // dialog's task is discarded, so the click returns at once.
        viewReport = Command("View report", "View report", () => { if (Snapshot.Report is { } report) _ = CreateReportWindow(report).ShowDialog(owner); });
        // A single button serves both roles: while busy it asks to cancel, and otherwise it asks
        // for the preparation options. Show keeps it disabled in the Working… and Cancelling…
        // states, and Command ignores clicks then.
        main = Command("", "", () => Raise(Snapshot.Busy ? "cancel" : "options"));
        foreach (var button in new[] { chooseFolder, viewLog, prepareAgain, viewReport, main })
            DesktopAppearance.Button(button);
        main.MinWidth = 180;
        main.VerticalAlignment = VerticalAlignment.Bottom;
        var outcome = new Grid
        {
            ColumnDefinitions = new("*,Auto"),
            Children =
            {
                new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center, Children = { result, status } },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top,
                    [Grid.ColumnProperty] = 1, Children = { viewLog, prepareAgain, viewReport } }
            }
        };
        var destination = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            Children = { new TextBlock { Text = "Output folder:", Foreground = Muted, VerticalAlignment = VerticalAlignment.Center }, folder, chooseFolder }
        };
        var footerLeft = new StackPanel { Spacing = 8, Margin = new Thickness(0, 0, 16, 0), Children = { outcome, progress, destination } };
        // In a DockPanel the last child fills what is left. Main is docked right and added first,
        // so footerLeft takes the remaining width.
        DockPanel.SetDock(main, Dock.Right);
        var footer = new Border
        {
            BorderBrush = Outline, BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0, 12, 0, 0), [Grid.RowProperty] = 4,
            Child = new DockPanel { Children = { main, footerLeft } }
        };

        // Rows: header 0 (no row set), tabs and notice 1, the find row 2, the scrolling cards 3
        // taking the spare height, and the footer 4.
        Content = new Grid
        {
            RowDefinitions = new("Auto,Auto,Auto,*,Auto"), Margin = new Thickness(20, 16),
            Children =
            {
                header,
                new StackPanel { Margin = new Thickness(0, 12, 0, 0), [Grid.RowProperty] = 1, Children = { tabs, notice } },
                findRow,
                cards,
                footer
            }
        };
        // The first render uses the empty default snapshot. The main button reads "Review and
        // prepare…" and stays disabled because CanPrepare is false.
        Show(Snapshot);
    }

    /// <summary>
    /// Shows a new snapshot. The toolbar, find box, sort menu and footer controls are kept and
    /// updated; tabs and cards are made again. While busy every command but Cancel is disabled.
    /// </summary>
    public void Show(LibrarySnapshot snapshot)
    {
        Snapshot = snapshot;
        bool idle = !snapshot.Busy;
        productTitle.Text = snapshot.ProductTitle;
        foreach (var button in toolbar)
            button.IsEnabled = idle;
        newsBadge.IsVisible = snapshot.HasUnreadNews;

        // Tabs are rebuilt on every snapshot, each capturing its target id for the "target"
        // action. The accent class marks the one matching ActiveTargetId.
        tabs.Children.Clear();
        foreach (var target in snapshot.Targets)
        {
            var tab = Command(target.Label, target.Label + ", platform", () => Raise("target", target.Id));
            DesktopAppearance.Button(tab);
            tab.Margin = new Thickness(0, 0, 8, 8);
            tab.IsEnabled = idle;
            tab.Classes.Set("accent", target.Id == snapshot.ActiveTargetId);
            tabs.Children.Add(tab);
        }
        notice.Text = snapshot.TargetNotice;
        notice.IsVisible = snapshot.TargetNotice.Length > 0;
        // Counts come from every card in the snapshot, not the filtered view, for example "All
        // games  12" and "Included  3". Tag receives the same text.
        allFilter.Content = allFilter.Tag = $"All games  {snapshot.Games.Count}";
        includedFilter.Content = includedFilter.Tag = $"Included  {snapshot.Games.Count(card => card.Included)}";

        var report = snapshot.Report;
        // The result line shows only while idle. A report kept from an earlier run stays hidden
        // while busy.
        result.IsVisible = idle && report is not null;
        if (report is not null)
            result.Text = report.Summary.StartsWith(report.Heading, StringComparison.Ordinal) ? report.Summary : report.Heading + ". " + report.Summary;
        status.Text = snapshot.Status;
        // Status is hidden when it is empty or already appears inside the visible result text, so
        // the same sentence is not shown twice. The result text is set above whenever the result
        // is visible.
        status.IsVisible = snapshot.Status.Length > 0 && !(result.IsVisible && result.Text!.Contains(snapshot.Status, StringComparison.Ordinal));
        progress.IsVisible = snapshot.Busy;
        // A null Progress makes the bar indeterminate. Otherwise the 0 to 1 fraction is scaled to
        // the bar's 0 to 100 range, so 0.25 shows 25.
        progress.IsIndeterminate = snapshot.Progress is null;
        progress.Value = (snapshot.Progress ?? 0) * 100;
        folder.Text = snapshot.OutputFolder.Length > 0 ? snapshot.OutputFolder : "Not chosen";
        ToolTip.SetTip(folder, snapshot.OutputFolder.Length > 0 ? snapshot.OutputFolder : null);
        chooseFolder.IsEnabled = viewLog.IsEnabled = prepareAgain.IsEnabled = viewReport.IsEnabled = idle;
        // View log appears for a failure log or any report. Prepare again appears only for reports
        // that did not complete, and View report only for completed ones.
        viewLog.IsVisible = snapshot.HasFailureLog || report is not null;
        prepareAgain.IsVisible = report is not null && report.Outcome != "completed";
        viewReport.IsVisible = report?.Outcome == "completed";

        // Idle gives the review label, which becomes the accessible name, while the visible
        // content is shorter. While busy: no CanCancel gives "Working…", a pending request gives
        // "Cancelling…", and otherwise "Cancel".
        string action = !snapshot.Busy ? "Review selected items before preparation"
            : !snapshot.CanCancel ? "Working…" : snapshot.CancellationRequested ? "Cancelling…" : "Cancel";
        bool cancel = action == "Cancel";
        main.Content = idle ? "Review and prepare…" : action;
        AutomationProperties.SetName(main, action);
        // Only in the Cancel state is the button marked as the window's cancel button and tagged
        // "Cancel".
        main.Tag = cancel ? "Cancel" : null;
        main.IsCancel = cancel;
        // && binds before ||. Busy: enabled only as Cancel. Idle: needs CanPrepare and, unless
        // empty preparation is allowed, at least one included card.
        main.IsEnabled = cancel || idle && snapshot.CanPrepare && (snapshot.AllowEmptyPreparation || snapshot.Games.Any(card => card.Included));
        main.Classes.Set("accent", idle);
        // Render runs last because it reads the Snapshot set above and the filter and find state.
        Render();
    }

    /// <summary>
    /// The review dialog for a snapshot: each included card with its approximate size, and the
    /// space report. Prepare closes it with true (ShowDialog&lt;bool&gt;); Cancel or closing gives false.
    /// </summary>
    public Window CreateReviewWindow(LibrarySnapshot snapshot)
    {
        // The review lists included cards from the snapshot passed in, ignoring the find box and
        // filter.
        var selected = snapshot.Games.Where(card => card.Included).ToList();
        var dialog = new Window { Title = "Review your selections", Width = 560, Height = 620, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var list = new StackPanel { Spacing = 8 };
        foreach (var card in selected)
            list.Children.Add(Row(card.Title, card.EstimatedBytes is long bytes ? "About " + Size(bytes) + (card.EstimateIsPartial ? " or more" : "") : "Not yet estimated"));
        // A missing space report is treated as unknown sizes: "Free after" reads "Not yet
        // estimated" and "To write" reads "About 0 bytes".
        var space = snapshot.SpaceReport ?? new LibrarySpaceReport { HasUnknownSizes = true };
        var summary = new StackPanel
        {
            Spacing = 8, Margin = new Thickness(0, 16, 0, 0),
            Children =
            {
                Row("Free before", space.FreeBeforeBytes is long before ? Size(before) : "Not yet estimated"),
                Row("To write", "About " + Size(space.EstimatedWriteBytes)),
                Row("Free after", !space.HasUnknownSizes && space.FreeAfterBytes is long after ? Size(after) : "Not yet estimated")
            }
        };
        // Index 2 puts "Replaced outputs" just before "Free after".
        if (space.EstimatedReclaimBytes > 0)
            summary.Children.Insert(2, Row("Replaced outputs", Size(space.EstimatedReclaimBytes)));
        // Inserted just before the last row, so the order becomes Free before, To write, Replaced
        // outputs, Working space, Free after. The note is appended after all of them.
        if (space.WorkingBytes > 0)
            summary.Children.Insert(summary.Children.Count - 1, Row("Working space", Size(space.WorkingBytes)));
        if (space.Note.Length > 0)
            summary.Children.Add(Text(space.Note, 12, Muted));

        var cancel = new Button { Content = new TextBlock { Text = "Cancel" }, IsCancel = true };
        // The bool result reaches the caller of ShowDialog<bool>.
        cancel.Click += (_, _) => dialog.Close(false);
        var prepare = new Button
        {
            Content = new TextBlock { Text = "Prepare" }, IsDefault = true,
            IsEnabled = snapshot.CanPrepare && (selected.Count > 0 || snapshot.AllowEmptyPreparation)
        };
        prepare.Classes.Add("accent");
        prepare.Click += (_, _) => dialog.Close(true);
        // One selection gives "Prepare 1 selection". Any other count, 0 included, takes the
        // plural.
        var heading = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 16), Children = { Text($"Prepare {selected.Count} selection{(selected.Count == 1 ? "" : "s")}", 20, null, FontWeight.SemiBold) } };
        if (snapshot.OutputFolder.Length > 0)
            heading.Children.Add(Text("Into " + snapshot.OutputFolder, 12, Muted));
        dialog.Content = Dialog(heading, new StackPanel { Children = { list, summary } }, cancel, prepare);
        return dialog;
    }

    /// <summary>
    /// The report dialog titled by the report's heading: each item's title, status, detail and
    /// output path, with View log, Open destination and Done.
    /// </summary>
    public Window CreateReportWindow(LibraryPreparationReport report)
    {
        var dialog = new Window { Title = report.Heading, Width = 640, Height = 560, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var items = new StackPanel { Spacing = 12 };
        foreach (var item in report.Items)
        {
            var entry = new StackPanel { Spacing = 2, Children = { Row(item.Title, item.Status) } };
            if (item.Detail.Length > 0)
                entry.Children.Add(Text(item.Detail, 12, Muted));
            if (item.OutputPath.Length > 0)
                entry.Children.Add(Text(item.OutputPath, 12, Muted));
            items.Children.Add(entry);
        }
        var heading = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 16), Children = { Text(report.Heading, 20, null, FontWeight.SemiBold), Text(report.Summary) } };
        if (report.Destination.Length > 0)
            heading.Children.Add(Text("Destination: " + report.Destination, 12, Muted));
        var log = new Button { Tag = "View log", Content = new TextBlock { Text = "View log" } };
        // Raises the action but leaves the dialog open.
        log.Click += (_, _) => Raise("view-log");
        // Open destination stays disabled when the report names no destination.
        var open = new Button { Tag = "Open destination", Content = new TextBlock { Text = "Open destination" }, IsEnabled = report.Destination.Length > 0 };
        open.Click += (_, _) => Raise("open-report-destination");
        // Done is both the default and the cancel button, so Enter and Escape close the dialog,
        // with no result.
        var done = new Button { Tag = "Done", Content = new TextBlock { Text = "Done" }, IsDefault = true, IsCancel = true };
        done.Click += (_, _) => dialog.Close();
        dialog.Content = Dialog(heading, items, log, open, done);
        return dialog;
    }

    /// <summary>The accessible "Unread What's New" badge shown beside Help while news is unread.</summary>
    public static Border NewsBadge()
    {
        var badge = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#C42B1C")), CornerRadius = new CornerRadius(9), Padding = new Thickness(7, 1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = "New", Foreground = Brushes.White, FontSize = 11, FontWeight = FontWeight.SemiBold }
        };
        AutomationProperties.SetName(badge, "Unread What's New");
        return badge;
    }

    /// <summary>
    /// Lays out the cards the find box and filter keep, in the chosen order. Without sections one
    /// WrapPanel named "Game library" holds them; with sections each section (by title) gets its
    /// label, description and WrapPanel, and cards without one follow under "Other games".
    /// </summary>
    private void Render()
    {
        // Surrounding spaces are trimmed, and an empty query keeps every card that passes the
        // filter.
        string query = find.Text?.Trim() ?? "";
        var comparer = StringComparer.CurrentCultureIgnoreCase;
        // A card matches on its title or on its section's title and description joined by a space.
        // A query that runs across the join also matches: title "Early", description "adventures"
        // matches "early adv".
        var games = Snapshot.Games.Where(card => (!includedOnly || card.Included) && (query.Length == 0
            || card.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase)
            || card.Section is { } section && (section.Title + " " + section.Description).Contains(query, StringComparison.CurrentCultureIgnoreCase)));
        // OrderBy is stable, so in Featured, cards without a priority keep their snapshot order
        // after the prioritized ones. The Included sort puts included cards first, each half by
        // title.
        var cards = (sort.SelectedIndex switch
        {
            1 => games.OrderBy(card => card.Title, comparer),
            2 => games.OrderBy(card => !card.Included).ThenBy(card => card.Title, comparer),
            _ => games.OrderBy(card => card.FeaturedPriority is null).ThenBy(card => card.FeaturedPriority)
        }).ToList();
        allFilter.Classes.Set("accent", !includedOnly);
        includedFilter.Classes.Set("accent", includedOnly);
        library.Children.Clear();
        // The layout is chosen from all cards in the snapshot, not the filtered ones, so a filter
        // that leaves only unsectioned cards still shows "Other games".
        if (Snapshot.Games.All(card => card.Section is null))
        {
            var panel = Cards(cards);
            AutomationProperties.SetName(panel, "Game library");
            library.Children.Add(panel);
            return;
        }
        // Sections are records and group by value, so cards whose sections have equal title and
        // description share one group. Two sections with one title but different descriptions each
        // get a heading. Cards keep the chosen sort inside each group.
        foreach (var group in cards.Where(card => card.Section is not null).GroupBy(card => card.Section!).OrderBy(group => group.Key.Title, comparer))
        {
            library.Children.Add(Text(group.Key.Title, 18, null, FontWeight.SemiBold));
            if (group.Key.Description.Length > 0)
                library.Children.Add(Text(group.Key.Description, 13, Muted));
            library.Children.Add(Cards(group));
        }
        var other = cards.Where(card => card.Section is null).ToList();
        if (other.Count > 0)
        {
            library.Children.Add(Text("Other games", 18, null, FontWeight.SemiBold));
            library.Children.Add(Cards(other));
        }
    }

    private WrapPanel Cards(IEnumerable<LibraryCard> cards)
    {
        var panel = new WrapPanel { Margin = new Thickness(0, 8, 0, 8) };
        foreach (var card in cards)
            panel.Children.Add(Card(card));
        return panel;
    }

    /// <summary>
    /// A card: a Border tagged with the card id holding its artwork (dimmed while files are
    /// missing), its texts and the actions its state allows, each named "&lt;Title&gt;: …".
    /// </summary>
    private Border Card(LibraryCard card)
    {
        bool idle = !Snapshot.Busy;
        // Cards that do not need files are never dimmed.
        bool missing = card.RequiresFiles && !card.FilesReady;
        var details = new StackPanel { Spacing = 4, Margin = new Thickness(14, 10, 14, 14), Children = { Text(card.Title, 16, null, FontWeight.SemiBold) } };
        if (card.Subtitle.Length > 0)
            details.Children.Add(Text(card.Subtitle, 12, Muted));
        // Empty parts are dropped before joining. A new card with availability "Ready" and no note
        // gives "New · Ready".
        string state = string.Join(" · ", new[] { card.IsNew ? "New" : "", card.AvailabilityText, card.ExperimentalNote }.Where(text => text.Length > 0));
        if (state.Length > 0)
            details.Children.Add(Text(state, 12));
        if (card.Edition.Length > 0)
            details.Children.Add(Text(card.Edition, 12, Muted));
        // A pending path takes precedence over the current source path.
        string location = card.PendingSourcePath.Length > 0 ? "Chosen: " + card.PendingSourcePath : card.SourcePath;
        if (location.Length > 0)
        {
            var path = Text(location, 12, Muted);
            path.TextWrapping = TextWrapping.NoWrap;
            path.TextTrimming = TextTrimming.CharacterEllipsis;
            ToolTip.SetTip(path, location);
            details.Children.Add(path);
        }
        if (card.EstimatedBytes is long bytes)
            details.Children.Add(Text("About " + Size(bytes) + (card.EstimateIsPartial ? " or more" : "") + (card.EstimatedSizeNote.Length > 0 ? " · " + card.EstimatedSizeNote : ""), 12, Muted));
        if (card.CheckMessage.Length > 0)
            details.Children.Add(Text(card.CheckMessage, 12, card.CheckFailed ? Failure : null));

        var actions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        // Every card action is disabled while busy, whatever its own enabled flag says.
        void add(string text, string name, bool enabled, Action click)
        {
            var button = Command(text, card.Title + ": " + name, click);
            button.IsEnabled = idle && enabled;
            button.Margin = new Thickness(0, 0, 6, 6);
            actions.Children.Add(button);
        }
        if (card.CanLocateFiles)
        {
            // The card reads "Locate files…" only when no files are ready or chosen yet, and
            // "Change files…" otherwise.
            bool first = !card.FilesReady && card.PendingSourcePath.Length == 0;
            add(first ? "Locate files…" : "Change files…", first ? "locate game files" : "change game files", true, () => Raise("locate", card.Id));
            // The tooltip goes on the button just added, the last child of actions.
            ToolTip.SetTip(actions.Children[^1], card.SourceHint.Length > 0 ? card.SourceHint : null);
        }
        // Checking is offered for a chosen path, or for a known path whose files are not ready.
        if (card.PendingSourcePath.Length > 0 || card.SourcePath.Length > 0 && !card.FilesReady)
            add("Check files", "check files", true, () => Raise("check-files", card.Id));
        if (card.PendingSourcePath.Length > 0)
            add("Keep current files", "keep current files", true, () => Raise("discard-pending", card.Id));
        // A card that cannot be toggled but is included still shows "Included", disabled. One that
        // cannot be toggled and is not included shows no button. The click asks for the opposite
        // of the current state.
        if (card.CanToggleInclude || card.Included)
        {
            add(card.Included ? "Included" : "Include", card.Included ? "included; remove from selection" : "include game", card.CanToggleInclude,
                () => Raise("include", card.Id, !card.Included));
            actions.Children[^1].Classes.Set("accent", card.Included);
        }
        add("Edition & settings…", "edition and settings", true, () => Raise("game-options", card.Id));
        // Show files and Forget appear only for a known source path, not for a pending one alone.
        if (card.SourcePath.Length > 0)
        {
            add("Show files", "show game files", true, () => Raise("reveal-files", card.Id));
            add("Forget", "forget game files", true, () => Raise("forget-files", card.Id));
        }
        details.Children.Add(actions);

        // The card id goes in Tag, and the accessible name is the title.
        var border = new Border
        {
            Tag = card.Id, Width = CardWidth, Margin = new Thickness(0, 0, 16, 16), CornerRadius = new CornerRadius(8), ClipToBounds = true,
            BorderBrush = Outline, BorderThickness = new Thickness(1), Background = Brushes.White,
            Child = new StackPanel
            {
                Children =
                {
                    new Border { Height = 160, Background = Neutral,
                        Child = new Image { Source = LibraryArtwork.Get(card.ArtworkKey, missing), Stretch = Stretch.UniformToFill, Opacity = missing ? 0.45 : 1 } },
                    details
                }
            }
        };
        AutomationProperties.SetName(border, card.Title);
        return border;
    }

    /// <summary>
    /// With no subscriber, nothing happens.
    /// </summary>
    private void Raise(string kind, string? id = null, bool included = false) => ActionRequested?.Invoke(new LibraryAction(kind, id, included));

    /// <summary>
    /// A button with its accessible name whose click runs only while it is enabled (a Click event
    /// raised directly still reaches a disabled button).
    /// </summary>
    private static Button Command(string content, string name, Action click)
    {
        var button = new Button { Content = content };
        AutomationProperties.SetName(button, name);
        button.Click += (_, _) => { if (button.IsEnabled) click(); };
        return button;
    }

    private static TextBlock Text(string text, double size = 13, IBrush? foreground = null, FontWeight weight = FontWeight.Normal)
    {
        var block = new TextBlock { Text = text, FontSize = size, FontWeight = weight, TextWrapping = TextWrapping.Wrap };
        if (foreground is not null)
            block.Foreground = foreground;
        return block;
    }

    /// <summary>
    /// The label stretches in the first column, so the value sits right-aligned in the second.
    /// </summary>
    private static Grid Row(string label, string value) => new()
    {
        ColumnDefinitions = new("*,Auto"),
        Children = { Text(label), new TextBlock { Text = value, Margin = new Thickness(16, 0, 0, 0), [Grid.ColumnProperty] = 1 } }
    };

    /// <summary>A dialog body: the heading on top, the buttons right-aligned at the bottom and the body scrolling between.</summary>
    private static DockPanel Dialog(Control heading, Control body, params Button[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        foreach (var button in buttons)
            row.Children.Add(button);
        DockPanel.SetDock(heading, Dock.Top);
        DockPanel.SetDock(row, Dock.Bottom);
        // Heading and buttons are docked first, so the scrolling body, added last, fills the
        // height between them.
        return new DockPanel { Margin = new Thickness(24), Children = { heading, row, new ScrollViewer { Content = body } } };
    }

    /// <summary>Bytes in binary units: 2 MiB gives "2 MB", 32 KiB "32 KB", 1.5 MiB "1.5 MB".</summary>
    private static string Size(long bytes)
    {
        string[] units = ["bytes", "KB", "MB", "GB", "TB"];
        double value = bytes;
        int unit = 0;
        // Each step divides by 1024 up to TB, so larger values stay in TB. Math.Abs lets negative
        // sizes scale the same way.
        while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        // Plain bytes, or any value of 10 or more, rounds to a whole number. Smaller values keep
        // one decimal, and the format drops a trailing zero. For example, 1023 gives "1023 bytes",
        // 1536 gives "1.5 KB", and 15000 gives 14.65 KB shown as "15 KB".
        return (unit == 0 || Math.Abs(value) >= 10 ? Math.Round(value).ToString("0") : value.ToString("0.#")) + " " + units[unit];
    }
}

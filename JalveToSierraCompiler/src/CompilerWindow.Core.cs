/*
 * The main window's core: its constructor and state, the snapshot it publishes to the shared
 * library shell, saving the settings, the one-job-at-a-time Operation with its report, and the
 * choosers behind locate, output folder, scan folder, review and reveal. The compiler engine is
 * made only when a check or preparation first needs it, and its log feeds the running job's log.
 */
using System.Diagnostics;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using JalveTo.DesktopLibrary;
using JalveTo.GameFiles;

namespace JalveTo.SierraCompiler;

internal sealed partial class CompilerWindow : Window
{
    private readonly FrontendPreferences preferences;
    /// <summary>Null saves to the default path; an empty path saves nothing.</summary>
    private readonly string? preferencesPath;
    private readonly bool previewMode;
    private CompilerEngine? engine;
    private readonly SgcLibraryWorkflow workflow;
    private readonly LibraryShell shell;
    private readonly LibraryStoragePicker storagePicker;
    private readonly Func<LibraryPreparationReport, Task> presentReport;
    private readonly Func<string, Task> openWebsite;
    private FrontendUpdateService? updater;
    private string activeTarget;
    /// <summary>The running job's cancellation, or null while no job runs.</summary>
    private CancellationTokenSource? active;
    private SgcOperationLog? operationLog;
    private string status = "";
    private double? progress;
    private string activity = "";
    private LibraryPreparationReport? lastReport;
    private IReadOnlyList<SgcCompletedOutput> lastCompleted = [];
    private IReadOnlyList<SgcPreparation> lastPreparationPlan = [];
    private SgcPreparationStage? stoppedAt;
    /// <summary>The last file-check message per route key, and whether that check failed.</summary>
    private readonly Dictionary<string, (string? Message, bool Failed)> fileChecks = new();
    private (string? Root, bool Monkey, bool DungeonMaster)? admitted;

    /// <summary>
    /// Builds the window over the preferences and publishes it at once; nothing is checked,
    /// scanned or prepared until an action asks for it.
    /// </summary>
    internal CompilerWindow(FrontendPreferences preferences, CompilerEngine? engine = null, string? preferencesPath = null,
        bool renderPreview = false, Func<LibraryPreparationReport, Task>? presentReport = null, Func<string, Task>? openWebsite = null)
    {
        this.preferences = preferences;
        this.engine = engine;
        this.preferencesPath = preferencesPath;
        previewMode = renderPreview;
        this.openWebsite = openWebsite ?? OpenWebsiteAsync;
        Title = "Sierra Game Compiler";
        Width = 1220;
        Height = 900;
        MinWidth = 840;
        MinHeight = 620;
        RequestedThemeVariant = ThemeVariant.Light;
        using (Stream icon = typeof(CompilerWindow).Assembly.GetManifestResourceStream("JalveTo.SierraCompiler.app-icon.png")!)
            Icon = new WindowIcon(icon);
        activeTarget = preferences.System;
        workflow = new SgcLibraryWorkflow(preferences,
            (target, source, token) => Engine().ScanAsync(target, source, token),
            (target, source, output, fingerprint, options, token) => Engine().BuildAsync(target, source, output, fingerprint, options, token),
            SavePreferences,
            () => Admitted().Monkey, () => Admitted().DungeonMaster);
        storagePicker = new LibraryStoragePicker(this);
        shell = new LibraryShell(this);
        this.presentReport = presentReport ?? (report => shell.CreateReportWindow(report).ShowDialog(this));
        shell.ActionRequested += action => _ = HandleLibraryAction(action);
        Content = shell;
        string? latest = ReportsDirectory is { } reports ? Path.Combine(reports, "latest.json") : null;
        if (File.Exists(latest))
            lastReport = JsonSerializer.Deserialize<LibraryPreparationReport>(File.ReadAllText(latest));
        Publish();
    }

    /// <summary>
    /// On the first start the guide is shown once and remembered; with automatic checks on, one
    /// update check follows.
    /// </summary>
    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        if (!preferences.GuideDismissed)
        {
            await HandleHelpSelection("guide");
            preferences.GuideDismissed = true;
            SavePreferences();
        }
        if (preferences.AutoCheckUpdates) await LibraryActionAsync(new LibraryAction("updates"));
    }

    internal Task HandleLibraryAction(LibraryAction action) => LibraryActionAsync(action);

    /// <summary>
    /// The engine from the constructor or the help menu, else one from CompilerEngine's own lookup,
    /// made here on first use; its log goes to the running job's log.
    /// </summary>
    private CompilerEngine Engine()
    {
        engine ??= new CompilerEngine();
        engine.Log ??= message => operationLog?.Append(message);
        return engine;
    }

    /// <summary>The folder CompilerEngine's own lookup chooses, looked up once; null when none is found.</summary>
    private readonly Lazy<string?> lookedUpRoot = new(() =>
    {
        try { return new CompilerEngine().Root; }
        catch (DirectoryNotFoundException) { return null; }
    });

    /// <summary>The engine folder in use or that the lookup chooses, without keeping an engine; null when none is found.</summary>
    private string? EngineRoot() => engine?.Root ?? lookedUpRoot.Value;

    /// <summary>
    /// Which asset-locked editions the engine folder admits, worked out once per folder: every card
    /// lists the offerings several times, and the engine checks the package again whenever it uses it.
    /// </summary>
    private (bool Monkey, bool DungeonMaster) Admitted()
    {
        string? root = EngineRoot();
        if (admitted is not { } known || known.Root != root)
            admitted = known = (root, root is not null && MonkeyNativeAtariRoutes.IsAvailable(() => root),
                root is not null && DungeonMasterNativeRoutes.IsAvailable(() => root));
        return (known.Monkey, known.DungeonMaster);
    }

    /// <summary>Shows the active computer's cards, in Featured order, with the job, report and space state.</summary>
    private void Publish()
    {
        LibraryCard[] cards = workflow.Offerings(activeTarget).OrderBy(SgcLibraryWorkflow.FeaturedRank)
            .Select(game => Card(FrontendUpdateService.CurrentVersion, game)).ToArray();
        shell.Show(new LibrarySnapshot
        {
            ProductTitle = "Sierra Game Compiler",
            ActiveTargetId = activeTarget,
            Targets = SgcLibraryWorkflow.Targets.Select(target => new LibraryTarget(target, TargetLabel(target))).ToArray(),
            TargetNotice = activeTarget == "c128-native" ? "C128 Native needs an 80-column display and 64KB VDC RAM." : "",
            Games = cards,
            Busy = active is not null,
            CancellationRequested = active?.IsCancellationRequested == true,
            CanPrepare = cards.Any(card => card.Included),
            SpaceReport = EstimateSpace(cards),
            Report = lastReport,
            HasFailureLog = lastReport is { Outcome: not "completed" },
            HasUnreadNews = LibraryReleaseNews.IsUnread(preferences.LastReadNewsVersion, FrontendUpdateService.CurrentVersion),
            Status = status,
            Progress = progress,
            OutputFolder = preferences.LastOutput
        });
    }

    private void SavePreferences()
    {
        if (preferencesPath == "") return;
        preferences.Save(preferencesPath ?? FrontendPreferences.DefaultPath);
    }

    /// <summary>
    /// Runs one job at a time; a second one is refused while a job runs. A preparation always ends
    /// with a saved and presented report. Another job's failure becomes the last report, shown by
    /// the footer and View log, without a dialog.
    /// </summary>
    private async Task Operation(string message, Func<CancellationToken, Task> work, bool preparation)
    {
        if (active is not null) return;
        using CancellationTokenSource operation = new();
        active = operation;
        operationLog = new SgcOperationLog();
        operationLog.Append(message);
        status = message;
        progress = null;
        stoppedAt = null;
        if (preparation) { lastCompleted = []; lastPreparationPlan = []; }
        DateTimeOffset started = DateTimeOffset.UtcNow;
        Publish();
        string outcome = "completed";
        try { await work(operation.Token); }
        catch (OperationCanceledException error)
        {
            outcome = "cancelled";
            stoppedAt = (error as SgcPreparationCanceledException)?.StoppedAt;
            operationLog.Append("Cancelled: " + error.Message);
            status = preparation
                ? $"Cancelled. {Kept()}; no further games will be prepared."
                : "Cancelled. Nothing further was started.";
        }
        catch (Exception error)
        {
            outcome = "failed";
            stoppedAt = (error as SgcPreparationException)?.StoppedAt;
            operationLog.Append("Failed: " + error.Message + (error.InnerException is { } inner ? "\n" + inner.Message : ""));
            status = !preparation ? ReportError(error)
                : $"Preparation stopped. {Kept()}. " + (stoppedAt is null ? ""
                    : stoppedAt.Phase == "checking" ? stoppedAt.Title + " could not be checked. " : stoppedAt.Title + " did not complete. ")
                  + "View log for the full compiler details.";
        }
        finally
        {
            active = null;
            progress = null;
        }
        if (outcome == "completed" && status == message) status = "";
        if (preparation || outcome == "failed")
        {
            lastReport = CompleteReport(outcome, status, started, preparation ? lastCompleted : [], operationLog.Text, preparation);
            if (preparation) SaveLastReport(lastReport);
            activity = lastReport.Log;
        }
        else activity = operationLog.Text;
        Publish();
        if (preparation) await presentReport(lastReport!);

        string Kept() => $"{lastCompleted.Count} completed output{(lastCompleted.Count == 1 ? "" : "s")} kept";
    }

    private static string TargetLabel(string target) => target switch
    {
        "c64" => "Commodore 64",
        "c128-native" => "C128 Native",
        "atari" => "Atari 8-bit",
        "msx2" => "MSX2",
        "adam" => "Coleco ADAM",
        "adam-f18a" => "ADAM F18A",
        "ti99" => "TI-99/4A",
        _ => target
    };

    private Task<string?> PickFolder(string title) => storagePicker.PickFolderAsync(title);

    /// <summary>
    /// Asks for the location the card's edition reads (a folder, or the file it names), records it
    /// as pending and checks nothing.
    /// </summary>
    private async Task ChooseSource(string id)
    {
        SgcOffering game = workflow.Offering(activeTarget, id);
        string? location = id == "muleplus"
                ? await storagePicker.PickFileAsync("Optional music", [new FilePickerFileType("SID music") { Patterns = ["*.sid"] }])
            : id == "sidewinder"
                ? await storagePicker.PickFileAsync("Original Sidewinder ADF", [new FilePickerFileType("Amiga disk image") { Patterns = ["*.adf"] }])
            : game.NativeDungeonMaster
                ? await storagePicker.PickFileAsync("Original graphics.dat or ADF", [new FilePickerFileType("Dungeon Master originals") { Patterns = ["graphics.dat", "GRAPHICS.DAT", "*.adf"] }])
            : LibraryAgiDiskSource.AppliesTo(game.ProfileId)
                ? await storagePicker.PickFileAsync("Original game ZIP or DOS disk image", [new FilePickerFileType("Original ZIP or disk image") { Patterns = ["*.zip", "*.img", "*.ima", "*.dsk", "*.vfd", "*.flp"] }])
            : await PickFolder("Original game folder");
        if (location is null) return;
        if (game.NativeDungeonMaster) location = DungeonMasterNativeRoutes.OriginalDirectory(location);
        workflow.ProposeSource(activeTarget, id, location);
        Publish();
    }

    private async Task ChooseDestination()
    {
        string? folder = await PickFolder("Output folder");
        if (folder is null) return;
        preferences.LastOutput = folder;
        SavePreferences();
        Publish();
    }

    /// <summary>Records a folder to scan; the scan runs only after Start scan is confirmed.</summary>
    private async Task ChooseCollection()
    {
        string? folder = await PickFolder("Folder with original games");
        if (folder is null) return;
        workflow.ProposeCollection(folder);
        Publish();
        if (!await Confirm("Scan folder", "Look for original game folders in " + folder + " and check each one for every computer that offers it. Nothing is included, moved or prepared.", "Start scan")) return;
        await Operation("Scanning for original games…", async token =>
        {
            int count = await workflow.ScanCollectionForAllTargetsAsync(token);
            status = $"Scan complete. Checked {count} original edition{(count == 1 ? "" : "s")}.";
        }, false);
    }

    /// <summary>Shows the review; its Prepare (a true result) runs the same job as the prepare action.</summary>
    private async Task ShowPreparationOptions()
    {
        if (!await shell.CreateReviewWindow(shell.Snapshot).ShowDialog<bool>(this)) return;
        if (preferences.LastOutput.Length == 0) await ChooseDestination();
        if (preferences.LastOutput.Length > 0) await LibraryActionAsync(new LibraryAction("prepare"));
    }

    /// <summary>Opens the folder that holds the remembered source, when it still exists.</summary>
    private void RevealSource(string id)
    {
        string source = workflow.Route(activeTarget, id).Source;
        string folder = File.Exists(source) ? Path.GetDirectoryName(source)! : source;
        if (folder.Length > 0 && Directory.Exists(folder))
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true })?.Dispose();
    }

    /// <summary>The window, capture size and preview flags that PreviewProbe's measurements read.</summary>
    private sealed partial class PreviewProbe
    {
        private readonly CompilerWindow window;
        private readonly Dictionary<string, string> options;
        private readonly int width, height;

        internal PreviewProbe(CompilerWindow window, Dictionary<string, string> options, int width, int height)
        {
            this.window = window;
            this.options = options;
            this.width = width;
            this.height = height;
        }

        private string PreviewFlag(string flag, string fallback) => PreviewOption(options, flag, fallback);
    }
}

/*
 * Builds the compiler window offscreen from synthetic preferences, puts it into the requested
 * view, saves one PNG screenshot and writes a JSON layout report beside it. RenderPreview parses
 * paired arguments, seeds remembered routes for a fixed set of catalog games, then either hands
 * non-library views to RenderReportPreview or drives the library view itself. For library views it
 * flushes dispatcher work and layout after each UI change, so sampled geometry matches the image.
 * Assertions on toolbar alignment, failure actions, the progress button, theme, native About menu
 * and card artwork throw before any file is written. Cleanup then deletes only its own temporary
 * directory.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using JalveTo.DesktopLibrary;
using System.Text.Json;

namespace JalveTo.SierraCompiler;

internal sealed partial class CompilerWindow : Window
{
    internal static int RenderPreview(string[] args)
    {
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        // Arguments are consumed strictly in flag/value pairs. An odd count, an unknown flag or a
        // repeated flag (TryAdd returns false) all raise the same usage error.
        for (var index = 0; index < args.Length; index += 2)
            if (index + 1 >= args.Length || !new[] { "--render-preview", "--theme", "--width", "--height", "--target", "--query", "--view", "--sort" }.Contains(args[index]) ||
                !options.TryAdd(args[index], args[index + 1]))
                throw new ArgumentException("Use --render-preview OUTPUT.png [--theme dark|light] [--width N] [--height 620..1800] [--target c64|atari|msx2|adam|ti99] [--query TITLE] [--sort featured|title] [--view library|preparing|cancelling|report|failed|cancelled].");
        // The output flag has no default, so the dictionary indexer throws when it is absent.
        var output = Path.GetFullPath(options["--render-preview"]);
        // The report path is derived from the image path, e.g. /out/shot.png becomes
        // /out/shot.layout.json.
        var layoutOutput = Path.ChangeExtension(output, ".layout.json");
        // The extension check ignores case. Refusing existing files means an earlier preview is
        // never overwritten.
        if (!string.Equals(Path.GetExtension(output), ".png", StringComparison.OrdinalIgnoreCase) || File.Exists(output) || File.Exists(layoutOutput))
            throw new IOException("Choose fresh .png and layout output paths.");
        var mode = options.GetValueOrDefault("--theme", "light");
        if (mode is not ("dark" or "light")) throw new ArgumentException("Choose dark or light.");
        var target = options.GetValueOrDefault("--target", "c64");
        if (!SgcLibraryWorkflow.Targets.Contains(target)) throw new ArgumentException("Choose an offered target.");
        // The query is trimmed before its length is checked, so whitespace-only input counts as no
        // query.
        var query = options.GetValueOrDefault("--query", "").Trim();
        if (query.Length > 128) throw new ArgumentException("Use a short preview title query.");
        var sort = options.GetValueOrDefault("--sort", "featured");
        if (sort is not ("featured" or "title")) throw new ArgumentException("Choose featured or title sorting.");
        var view = options.GetValueOrDefault("--view", "library");
        if (view is not ("library" or "preparing" or "cancelling" or "report" or "failed" or "cancelled" or "library-failed"))
            throw new ArgumentException("Choose a supported preview view.");
        // The two progress views are rendered as library views with a synthetic active operation.
        var progress = view is "preparing" or "cancelling";
        var failedLibrary = view == "library-failed";
        var library = view is "library" or "library-failed" || progress;
        // The default width depends on the view: 1220 for library and progress views, 840 for
        // library-failed, 700 for report views. The floor is 840 for library views and 480
        // otherwise, with 2560 as the ceiling; height follows the 620..1800 range in the usage
        // text.
        var width = Option(options, "--width", library ? failedLibrary ? 840 : 1220 : 700, library ? 840 : 480, 2560);
        var height = Option(options, "--height", 900, 620, 1800);
        // Avalonia is initialized without running its main loop, so rendering below is driven
        // manually through the dispatcher.
        Program.BuildAvaloniaApp().SetupWithoutStarting();
        Application.Current!.RequestedThemeVariant = mode == "dark" ? ThemeVariant.Dark : ThemeVariant.Light;
        // A random GUID suffix gives each run its own directory. The settings path passed to the
        // window points inside it.
        var temporary = Path.Combine(Path.GetTempPath(), "sgc-preview-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporary);
        var preferences = new FrontendPreferences { GuideDismissed = true, AutoCheckUpdates = false, System = target, LastOutput = "/Preview/Prepared Games" };
        var catalog = CompilerCatalog.Load().SierraGames;
        // Each listed game gets a route for the chosen target with source, profile, fingerprint
        // and edition already recorded, and source labels come from the catalog. Only bc-64 and
        // kq1-64 are marked included. Single throws if an id is missing from the catalog.
        foreach (var id in new[] { "bc-64", "goldrush-64", "kq1-64", "kq2-64", "kq3-64", "sq1-64" })
        {
            var route = preferences.Route(target, id);
            var source = "/Preview Originals/" + catalog.Single(game => game.Id == id).Label;
            route.VerifiedSource = source;
            route.Source = source;
            route.VerifiedProfile = id;
            route.VerifiedFingerprint = new string('a', 64);
            route.VerifiedEdition = "Illustrative remembered edition";
            route.Included = id is "bc-64" or "kq1-64";
        }
        // The adam target also gets routes keyed by the id with the -adam-f18a-128k suffix. These
        // reuse the matching -64 catalog label and profile.
        if (target == "adam")
            foreach (var game in new[] { "kq1", "sq1" })
            {
                var route = preferences.Route(target, game + "-adam-f18a-128k");
                var source = "/Preview Originals/" + catalog.Single(card => card.Id == game + "-64").Label;
                route.VerifiedSource = source;
                route.Source = source;
                route.VerifiedProfile = game + "-64";
                route.VerifiedFingerprint = new string('a', 64);
                route.VerifiedEdition = "Illustrative remembered edition";
            }
        // The window is placed far off every screen, undecorated, hidden from the taskbar and not
        // activated, so it never takes focus.
        var window = new CompilerWindow(preferences, preferencesPath: Path.Combine(temporary, "settings.json"), renderPreview: true)
        {
            Width = width,
            Height = height,
            ShowInTaskbar = false,
            ShowActivated = false,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Position = new PixelPoint(-32000, -32000),
            SystemDecorations = SystemDecorations.None
        };
        // The failed-library state is set before Publish, so the first published snapshot already
        // carries the failure summary and report.
        if (failedLibrary)
        {
            window.status = "Preparation stopped. 1 completed output kept. Mixed-Up Mother Goose did not complete. View log for the full compiler details.";
            window.lastReport = new LibraryPreparationReport
            {
                Outcome = "failed",
                Summary = window.status,
                Destination = "/Preview/Prepared Games",
                Log = "Synthetic failure-footer preview. No game converter was run."
            };
            window.Publish();
        }
        // Report-style views return here, before the try block below.
        if (!library) return RenderReportPreview(window, temporary, output, layoutOutput, view, mode, width, height);
        if (progress)
        {
            window.active = new();
            window.status = view == "preparing" ? "Preparing King's Quest I…" : "Canceling safely… Completed outputs will be kept.";
            // Cancel is requested before Publish so the published state already shows the
            // cancellation request.
            if (view == "cancelling") window.active.Cancel();
            window.Publish();
        }
        try
        {
            // Show, measure and arrange at the exact bitmap size so bounds line up with pixel
            // coordinates.
            window.Show();
            window.Measure(new Size(width, height));
            window.Arrange(new Rect(0, 0, width, height));
            window.UpdateLayout();
            // Avalonia may finish the resulting UI property changes after the synchronous
            // Publish. Flush that turn before sampling; the screenshot and bounds then
            // describe one stable initial state of the real TextBox and ComboBox.
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
            // The sort ComboBox is identified by its exact item labels, and Single throws unless
            // exactly one matches. Index 1 selects Title A–Z; every other sort value keeps
            // Featured at index 0.
            window.GetVisualDescendants().OfType<ComboBox>().Single(control =>
                control.ItemsSource is IEnumerable<string> labels && labels.SequenceEqual(["Featured", "Title A–Z", "Included"])).SelectedIndex = sort == "title" ? 1 : 0;
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
            if (query.Length > 0)
            {
                // The search box is found by its automation name rather than its position.
                window.GetVisualDescendants().OfType<TextBox>().Single(control => AutomationProperties.GetName(control) == "Find a game").Text = query;
                Dispatcher.UIThread.RunJobs();
                window.UpdateLayout();
            }
            // This first render's image is discarded. It only forces a render pass, whose
            // follow-up jobs are flushed before geometry is sampled.
            using (var initial = new RenderTargetBitmap(new(width, height), new(96, 96)))
                initial.Render(window);
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
            // Only visible buttons, combo boxes and text boxes with non-zero size are recorded, in
            // window coordinates. Values are rounded to two decimals, e.g. 12.3456 becomes
            // 1234.56, then 1235, then 12.35. The enabled field is false for a disabled button or text
            // box, and for a ComboBox that is both disabled and empty.
            var controls = window.GetVisualDescendants().OfType<Control>()
                .Where(control => control.IsVisible && control.Bounds.Width > 0 && control.Bounds.Height > 0 &&
                    control is Button or ComboBox or TextBox)
                .Select(control => new
                {
                    type = control.GetType().Name,
                    text = (control as ContentControl)?.Content?.ToString() ?? (control as TextBox)?.Text,
                    accessibleName = AutomationProperties.GetName(control),
                    x = Math.Round(control.TranslatePoint(default, window)!.Value.X * 100) / 100,
                    y = Math.Round(control.TranslatePoint(default, window)!.Value.Y * 100) / 100,
                    width = Math.Round(control.Bounds.Width * 100) / 100,
                    height = Math.Round(control.Bounds.Height * 100) / 100,
                    enabled = control.IsEnabled || control is ComboBox { Items.Count: > 0 }
                }).ToArray();
            // Check the exact three controls as one compact, left-safe toolbar.
            var toolbar = controls.Where(control => control.text is "Scan folder…" or "Check for updates" or "Help").ToArray();
            // Each toolbar button must lie horizontally inside the window and match the first
            // button's width, height and top within 0.25 pixels.
            if (toolbar.Length != 3 || toolbar.Any(control => control.x < 0 || control.x + control.width > width ||
                Math.Abs(control.width - toolbar[0].width) > 0.25 || Math.Abs(control.height - toolbar[0].height) > 0.25 ||
                Math.Abs(control.y - toolbar[0].y) > 0.25))
                throw new InvalidOperationException("Shared header buttons must align and remain visible.");
            if (failedLibrary)
            {
                // The long explanation is header status/detail text; the result
                // actions remain visible and do not overlap.
                var failureActions = controls.Where(control => control.text is "View log" or "Prepare again…").ToArray();
                // This is a strict rectangle-intersection test, so buttons that only touch edges
                // pass. For example, x=10 width=100 and x=120 fail the first comparison (120 <
                // 110), so they do not overlap.
                if (failureActions.Length != 2 || failureActions.Any(control => control.x < 0 || control.x + control.width > width) ||
                    failureActions[0].x < failureActions[1].x + failureActions[1].width &&
                    failureActions[1].x < failureActions[0].x + failureActions[0].width &&
                    failureActions[0].y < failureActions[1].y + failureActions[1].height &&
                    failureActions[1].y < failureActions[0].y + failureActions[0].height)
                    throw new InvalidOperationException("Failure View log and Prepare again must remain visible without overlapping.");
            }
            // Whatever theme was requested, the window must resolve to Light. No engine may exist,
            // and an active operation must exist exactly in the progress views.
            if (window.ActualThemeVariant != ThemeVariant.Light || window.engine is not null || (window.active is null) == progress)
                throw new InvalidOperationException("The preview must stay white without starting an engine.");
            if (progress)
            {
                var expected = view == "preparing" ? "Cancel" : "Cancelling…";
                // The expected label differs per progress view, and Single throws unless exactly
                // one such button is present. Its bounds may exceed the window by up to 0.01
                // pixels to absorb rounding.
                var action = controls.Single(control => control.type == nameof(Button) && control.text == expected);
                if (action.enabled != (view == "preparing") || action.x < 0 || action.x + action.width > width + 0.01 ||
                    action.y < 0 || action.y + action.height > height + 0.01)
                    throw new InvalidOperationException("The main action must expose enabled Cancel during preparation and disabled Cancelling after the request.");
            }
            // Check the actual live native About identifier, menu name, and fixed command.
            var nativeMenu = NativeMenu.GetMenu(Application.Current!);
            // Only the first NativeMenuItem of the application menu is checked, and it must be the
            // About command.
            var about = nativeMenu?.Items.OfType<NativeMenuItem>().FirstOrDefault();
            if (Application.Current!.Name != "Sierra Game Compiler" || about?.Header?.ToString() != "About Sierra Game Compiler")
                throw new InvalidOperationException("The native menu must identify Sierra Game Compiler and its own About command.");
            // Cards are the Border children of the WrapPanel named Game library that carry a Tag.
            // Each Tag is the card id, looked up in the shell's snapshot.
            var cards = window.GetVisualDescendants().OfType<WrapPanel>()
                .Single(control => AutomationProperties.GetName(control) == "Game library").Children.OfType<Border>().Where(border => border.Tag is string).ToArray();
            var cardValues = cards.Select(border => window.shell.Snapshot.Games.Single(card => card.Id == (string)border.Tag!)).ToArray();
            var cardBounds = cards.Select(border => new
            {
                id = (string)border.Tag!,
                x = Math.Round(border.TranslatePoint(default, window)!.Value.X * 100) / 100,
                y = Math.Round(border.TranslatePoint(default, window)!.Value.Y * 100) / 100,
                width = Math.Round(border.Bounds.Width * 100) / 100,
                height = Math.Round(border.Bounds.Height * 100) / 100
            }).ToArray();
            // A query must leave at least one card, and every card's artwork key must resolve to
            // an embedded image.
            if (query.Length > 0 && (cardValues.Length == 0 || cardValues.Any(card => LibraryArtwork.Get(card.ArtworkKey) is null)))
                throw new InvalidOperationException("Every queried card must display its embedded screenshot.");
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            // The final image is rendered at 96 DPI, so one layout unit maps to one pixel, and
            // saved to the chosen path.
            using (var bitmap = new RenderTargetBitmap(new(width, height), new(96, 96)))
            {
                bitmap.Render(window);
                bitmap.Save(output);
            }
            // Busy, cancellation, game count and estimated bytes come from the shell snapshot. The
            // remaining counters and flags are fixed values describing this run.
            var value = JsonSerializer.Serialize(new
            {
                passed = true,
                view,
                busyIsSynthetic = progress,
                busy = window.shell.Snapshot.Busy,
                cancellationRequested = window.shell.Snapshot.CancellationRequested,
                requestedSystemTheme = mode,
                actualTheme = window.ActualThemeVariant.ToString(),
                forcedLight = true,
                applicationName = Application.Current.Name,
                nativeAboutMenu = about!.Header,
                width,
                height,
                target,
                query,
                sortOrder = sort,
                visibleCards = cardValues.Select(card => new { card.Id, card.Title, card.ArtworkKey, screenshotEmbedded = LibraryArtwork.Get(card.ArtworkKey) is not null }).ToArray(),
                renderedCards = cardBounds,
                preview = output,
                geometry = layoutOutput,
                sharedLibraryShell = true,
                offeredCards = window.shell.Snapshot.Games.Count,
                estimatedOutputBytes = window.shell.Snapshot.SpaceReport?.EstimatedWriteBytes,
                cachedFileStatesAreSynthetic = true,
                storageFreeSpaceIsSynthetic = true,
                originalFileChecks = 0,
                gameConversions = 0,
                networkRequests = 0,
                userPreferencesWritten = false,
                installedApplicationChanged = false,
                controls
            }, new JsonSerializerOptions { WriteIndented = true });
            // The same JSON goes to the layout file and to standard output, and exit code 0
            // follows.
            File.WriteAllText(layoutOutput, value);
            Console.WriteLine(value);
            return 0;
        }
        finally
        {
            // The synthetic operation is disposed and cleared before the window closes.
            window.active?.Dispose();
            window.active = null;
            window.Close();
            var fullTemporary = Path.GetFullPath(temporary);
            var fullRoot = Path.GetFullPath(Path.GetTempPath());
            // Deletion proceeds only if the directory lies under the temp root and keeps its
            // prefix. The appended separator stops a sibling such as /tmp2 matching /tmp, and the
            // comparison ignores case only on Windows.
            if (!fullTemporary.StartsWith(fullRoot.EndsWith(Path.DirectorySeparatorChar) ? fullRoot : fullRoot + Path.DirectorySeparatorChar,
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) ||
                !Path.GetFileName(fullTemporary).StartsWith("sgc-preview-", StringComparison.Ordinal))
                throw new InvalidOperationException("Preview cleanup escaped its private directory.");
            Directory.Delete(fullTemporary, true);
        }
    }
}

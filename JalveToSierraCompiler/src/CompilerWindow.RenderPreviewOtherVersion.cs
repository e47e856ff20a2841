/*
 * Renders the real compiler window offline from command-line options, seeds it with sample
 * remembered routes and synthetic status, and saves both a PNG capture and a JSON layout report.
 * Options are parsed and range-checked first, then Avalonia is set up without a run loop,
 * preferences are built and the window is created off-screen. Report-style views go to
 * RenderReportPreview; library and transition views are laid out, driven through their sort and
 * search controls, checked for layout rules, and captured. A scratch folder under the temp path
 * holds the window's settings file and is deleted in the finally block.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using JalveTo.DesktopLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
#pragma warning disable CA1416

namespace JalveTo.SierraCompiler;

sealed partial class CompilerWindow : Window
{
    // Visual-only QA mode: exercise the production window and Sierra catalog offline.
    internal static int RenderPreview(string[] args)
    {
        Dictionary<string, string> options = new(StringComparer.Ordinal);
        for (int index = 0; index < args.Length; index += 2)
        {
            // Arguments are read as flag/value pairs, so an odd count, an unknown flag or a
            // repeated flag (TryAdd fails) all throw.
            if (index + 1 >= args.Length || !new[] { "--render-preview", "--theme", "--width", "--height", "--target", "--query", "--view", "--sort" }.Contains(args[index]) || !options.TryAdd(args[index], args[index + 1])) throw new ArgumentException("Use --render-preview OUTPUT.png [--theme dark|light] [--width N] [--height 620..1800] [--target c64|atari|msx2|adam|ti99] [--query TITLE] [--sort featured|title] [--view library|preparing|cancelling|report|failed|cancelled].");
        }
        // --render-preview is the one required flag; the indexer throws KeyNotFoundException when
        // it is absent.
        string output = Path.GetFullPath(options["--render-preview"]);
        string layoutPath = Path.ChangeExtension(output, ".layout.json");
        // Neither output may exist beforehand; for example shots/kq.png also claims
        // shots/kq.layout.json, and either existing file stops the run.
        if (!string.Equals(Path.GetExtension(output), ".png", StringComparison.OrdinalIgnoreCase) || File.Exists(output) || File.Exists(layoutPath)) throw new IOException("Choose fresh .png and layout output paths.");
        string theme = options.GetValueOrDefault("--theme", "light");
        if (theme != "dark" && theme != "light") throw new ArgumentException("Choose dark or light.");
        string target = options.GetValueOrDefault("--target", "c64");
        if (!SgcLibraryWorkflow.Targets.Contains(target)) throw new ArgumentException("Choose an offered target.");
        string query = options.GetValueOrDefault("--query", "").Trim();
        if (query.Length > 128) throw new ArgumentException("Use a short preview title query.");
        string sort = options.GetValueOrDefault("--sort", "featured");
        if (sort != "featured" && sort != "title") throw new ArgumentException("Choose featured or title sorting.");
        string view = options.GetValueOrDefault("--view", "library");
        if (view is not ("library" or "preparing" or "cancelling" or "report" or "library-failed" or "failed" or "cancelled"))
            throw new ArgumentException("Choose a supported preview view.");
        bool transitionView = view is "preparing" or "cancelling";
        bool libraryView = view is "library" or "library-failed";
        bool fullHeightWidth = transitionView || libraryView;
        // For library or transition views the width defaults to 1220 (840 for library-failed) and
        // the lower bound passed is 840; report views default to 700 with 480 as the lower bound.
        // The upper bound is 2560 in both cases.
        int width = IntOption(options, "--width", fullHeightWidth ? view == "library-failed" ? 840 : 1_220 : 700, fullHeightWidth ? 840 : 480, 2_560);
        int height = IntOption(options, "--height", 900, 620, 1_800);

        Program.BuildAvaloniaApp().SetupWithoutStarting();
        Application.Current!.RequestedThemeVariant = theme == "dark" ? Avalonia.Styling.ThemeVariant.Dark : Avalonia.Styling.ThemeVariant.Light;
        // The GUID in "N" format keeps each run's folder unique; the cleanup in finally only
        // deletes a folder that has this prefix.
        string scratch = Path.Combine(Path.GetTempPath(), "sgc-preview-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scratch);
        FrontendPreferences preferences = new()
        {
            // Keep the preview on library cards instead of opening a guide dialog in its icon screenshot.
            GuideDismissed = true,
            AutoCheckUpdates = false,
            System = target,
            LastOutput = "/Preview/Prepared Games"
        };
        // Single throws if a seeded id is missing from the catalog or appears twice.
        IReadOnlyList<CatalogChoice> sierraGames = CompilerCatalog.Load().SierraGames;
        // Six remembered routes are seeded under the chosen target, and only bc-64 and kq1-64 are
        // marked Included, so the cards show a mix of states.
        foreach (string id in new[] { "bc-64", "goldrush-64", "kq1-64", "kq2-64", "kq3-64", "sq1-64" })
        {
            RememberedRoute route = preferences.Route(target, id);
            route.VerifiedSource = "/Preview Originals/" + sierraGames.Single(game => game.Id == id).Label;
            route.Source = route.VerifiedSource;
            route.VerifiedProfile = id;
            route.VerifiedFingerprint = new string('a', 64);
            route.VerifiedEdition = "Illustrative remembered edition";
            route.Included = id is "bc-64" or "kq1-64";
        }
        // Adam routes use ids with an -adam-f18a-128k suffix but take their label and profile from
        // the matching -64 catalog entry; Included is not set on them.
        if (target == "adam")
        {
            foreach (string game in new[] { "kq1", "sq1" })
            {
                RememberedRoute route = preferences.Route(target, game + "-adam-f18a-128k");
                route.VerifiedSource = "/Preview Originals/" + sierraGames.Single(card => card.Id == game + "-64").Label;
                route.Source = route.VerifiedSource;
                route.VerifiedProfile = game + "-64";
                route.VerifiedFingerprint = new string('a', 64);
                route.VerifiedEdition = "Illustrative remembered edition";
            }
        }
        // Placing the window far off-screen without decorations, taskbar entry or activation keeps
        // the capture from showing on or taking focus from the desktop.
        CompilerWindow window = new(preferences, null, Path.Combine(scratch, "settings.json"), true, null, null)
        {
            Width = width,
            Height = height,
            ShowInTaskbar = false,
            ShowActivated = false,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Position = new(-32_000, -32_000),
            SystemDecorations = SystemDecorations.None
        };
        if (!fullHeightWidth)
        {
            // This path returns before the try/finally below, so the window and scratch folder are
            // left for RenderReportPreview to handle.
            return RenderReportPreview(window, scratch, output, layoutPath, view, theme, width, height);
        }
        if (view == "library-failed")
        {
            // The library-failed view gets a synthetic status and failed report, published so the
            // footer shows View log and Prepare again.
            window.status = "Preparation stopped. 1 completed output kept. Mixed-Up Mother Goose did not complete. View log for the full compiler details.";
            window.lastReport = new()
            {
                Outcome = "failed",
                Summary = window.status,
                Destination = "/Preview/Prepared Games",
                Log = "Synthetic failure-footer preview. No game converter was run."
            };
            window.Publish();
        }
        if (transitionView)
        {
            // Setting active marks work as running; the check before the capture requires active
            // to be set exactly when a transition view was asked for.
            window.active = new();
            window.status = view == "preparing" ? "Preparing King's Quest I…" : "Canceling safely… Completed outputs will be kept.";
            if (view == "cancelling") window.active.Cancel();
            window.Publish();
        }
        try
        {
            window.Show();
            window.Measure(new(width, height));
            window.Arrange(new(0, 0, width, height));
            window.UpdateLayout();
            // Queued dispatcher jobs can change bindings, so layout is redone after draining them.
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
            // Prove the non-default sort reaches the same visible cards used by real Library rendering.
            window.GetVisualDescendants().OfType<ComboBox>().Single(control => control.ItemsSource
                is IEnumerable<string> values && values.SequenceEqual(["Featured", "Title A–Z", "Included"]))
                .SelectedIndex = sort == "title" ? 1 : 0;
            // The sort change is applied through queued jobs, which are drained before the next
            // layout pass.
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
            if (query.Length > 0)
            {
                // Prove the non-default filter reaches the same visible cards used by real Library rendering.
                window.GetVisualDescendants().OfType<TextBox>()
                    .Single(control => AutomationProperties.GetName(control) == "Find a game").Text = query;
                Dispatcher.UIThread.RunJobs();
                window.UpdateLayout();
            }
            // A throwaway render runs before the controls are measured; its bitmap is disposed at
            // once and is not saved.
            using (RenderTargetBitmap initial = new(new PixelSize(width, height), new(96, 96)))
                initial.Render(window);
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
            // Only buttons, combo boxes and text boxes that are visible and have nonzero size are
            // kept; ControlBox turns each into a record whose text, type, enabled state and box
            // are used by the checks and the JSON.
            var visible = window.GetVisualDescendants().OfType<Control>()
                .Where(control => control.IsVisible && control.Bounds.Width > 0 && control.Bounds.Height > 0
                    && control is Button or ComboBox or TextBox)
                .Select(window.ControlBox).ToArray();
            var toolbar = visible.Where(control => control.text is "Scan folder…" or "Check for updates" or "Help").ToArray();
            // Exactly three header buttons must be found, and each must pass
            // ToolbarIsNotAlignedOrVisible.
            if (toolbar.Length != 3 || toolbar.Any(window.ToolbarIsNotAlignedOrVisible))
                throw new InvalidOperationException("Shared header buttons must align and remain visible.");
            if (view == "library-failed")
            {
                var failureFooter = visible.Where(control => control.text is "View log" or "Prepare again…").ToArray();
                // The && chain binds tighter than ||, so this throws on a wrong count, a
                // misaligned button, or overlapping boxes. Boxes overlap only when both their x
                // and y ranges intersect: x 0 width 100 against x 120 width 80 gives 120 < 100
                // false, so no overlap.
                if (failureFooter.Length != 2 || failureFooter.Any(window.ToolbarIsNotAlignedOrVisible)
                    || failureFooter[0].x < failureFooter[1].x + failureFooter[1].width
                    && failureFooter[1].x < failureFooter[0].x + failureFooter[0].width
                    && failureFooter[0].y < failureFooter[1].y + failureFooter[1].height
                    && failureFooter[1].y < failureFooter[0].y + failureFooter[0].height)
                    throw new InvalidOperationException("Failure View log and Prepare again must remain visible without overlapping.");
            }
            // Besides the light variant, no engine may exist and active must be set exactly for
            // transition views.
            if (window.ActualThemeVariant != Avalonia.Styling.ThemeVariant.Light || window.engine is not null
                || (window.active is null) == transitionView)
                throw new InvalidOperationException("The preview must stay white without starting an engine.");
            if (transitionView)
            {
                // During preparation the action must read Cancel and be enabled; after cancelling
                // it reads Cancelling… disabled. Its box must lie inside the window, with 0.01 of
                // slack for rounding.
                string expected = view == "preparing" ? "Cancel" : "Cancelling…";
                var action = visible.Single(control => control.type == "Button" && control.text == expected);
                if (action.enabled != (view == "preparing")
                    || action.x < 0 || action.x + action.width > width + .01
                    || action.y < 0 || action.y + action.height > height + .01)
                    throw new InvalidOperationException("The main action must expose enabled Cancel during preparation and disabled Cancelling after the request.");
            }
            NativeMenu? nativeMenu = NativeMenu.GetMenu(Application.Current!);
            NativeMenuItem? firstNativeMenuItem = nativeMenu?.Items.OfType<NativeMenuItem>().FirstOrDefault();
            // A null menu or item gives a null header, which fails this comparison, so
            // firstNativeMenuItem is known non-null below.
            if (Application.Current.Name != "Sierra Game Compiler" || firstNativeMenuItem?.Header?.ToString() != "About Sierra Game Compiler")
                throw new InvalidOperationException("The native menu must identify Sierra Game Compiler and its own About command.");
            // Cards are the Border children of the Game library panel whose Tag is a string;
            // CardAt maps each one to its LibraryCard.
            var cards = window.GetVisualDescendants().OfType<WrapPanel>()
                .Single(control => AutomationProperties.GetName(control) == "Game library")
                .Children.OfType<Border>().Where(border => border.Tag is string).ToArray();
            LibraryCard[] visibleCards = cards.Select(window.CardAt).ToArray();
            var cardBoxes = cards.Select(card => new { value = window.AutomationValue(card),
                card.DesiredSize.Width, card.DesiredSize.Height, cardFocused = card.IsFocused }).ToArray();
            // With a query, at least one card must match and each shown card needs artwork from
            // LibraryArtwork.
            if (query.Length > 0 && (visibleCards.Length == 0 || visibleCards.Any(card => LibraryArtwork.Get(card.ArtworkKey) is null)))
                throw new InvalidOperationException("Every queried card must display its embedded screenshot.");

            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            // At 96 DPI one window unit is one pixel, so the bitmap matches width and height
            // exactly.
            using (RenderTargetBitmap bitmap = new(new PixelSize(width, height), new(96, 96)))
            {
                bitmap.Render(window);
                bitmap.Save(output);
            }
            // The report mixes measured values (cards, controls, snapshot counts) with fixed flags
            // such as offline, networkRequests and converterRuns, which are written as literals.
            string json = JsonSerializer.Serialize(new
            {
                captured = true,
                view,
                preparing = transitionView,
                busy = window.shell.Snapshot.Busy,
                cancellationRequested = window.shell.Snapshot.CancellationRequested,
                theme,
                actualTheme = window.ActualThemeVariant.ToString(),
                nativePreview = true,
                nativeApplication = Application.Current.Name,
                nativeAboutLabel = firstNativeMenuItem!.Header,
                widthPx = width,
                heightPx = height,
                selectedSystem = target,
                query,
                sort,
                titles = visibleCards.Select(card => new { card.Id, card.Title, key = card.ArtworkKey,
                    artwork = LibraryArtwork.Get(card.ArtworkKey) is not null }).ToArray(),
                cardBoxes,
                pngPreview = output,
                layoutPreview = layoutPath,
                controlPanel = true,
                totalGames = window.shell.Snapshot.Games.Count,
                requiredBytes = window.shell.Snapshot.SpaceReport?.EstimatedWriteBytes,
                libraryMode = true,
                offline = true,
                dialogsOpen = 0,
                networkRequests = 0,
                converterRuns = 0,
                updateChecked = false,
                engineStarted = false,
                controls = visible
            }, new JsonSerializerOptions { WriteIndented = true });
            // The same JSON goes to the layout file and to standard output, and 0 is returned only
            // after both.
            File.WriteAllText(layoutPath, json);
            Console.WriteLine(json);
            return 0;
        }
        finally
        {
            // Disposing and clearing active before Close releases the transition state even when a
            // check above threw.
            window.active?.Dispose();
            window.active = null;
            window.Close();
            string preview = Path.GetFullPath(scratch);
            string temp = Path.GetFullPath(Path.GetTempPath());
            // The temp path is given a trailing separator so a sibling such as /tmpx cannot pass
            // as inside /tmp; the comparison ignores case only on Windows. The folder name must
            // also keep its prefix before the recursive delete.
            if (!preview.StartsWith(temp.EndsWith(Path.DirectorySeparatorChar) ? temp : temp + Path.DirectorySeparatorChar,
                    OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
                || !Path.GetFileName(preview).StartsWith("sgc-preview-", StringComparison.Ordinal))
                throw new InvalidOperationException("Preview cleanup escaped its private directory.");
            Directory.Delete(preview, true);
        }
    }
}

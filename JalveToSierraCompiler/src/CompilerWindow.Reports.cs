/*
 * Turns the results of a conversion run into a LibraryPreparationReport, stores it as JSON and
 * shows its log. It can also render a fixture report window to an image file for visual checks.
 * CompleteReport builds one row per output from the last preparation plan, the completed outputs
 * and the stoppedAt marker. SaveLastReport then writes the report under ReportsDirectory. If
 * saving fails, the error is folded into activity, lastReport and status, which ShowActivityLog
 * and the window later read. RenderReportPreview uses the owner's shell, closes both windows when
 * it ends, and deletes the private temporary directory it is given.
 */
using JalveTo.DesktopLibrary;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Diagnostics;
using System.Text.Json;
using Path=System.IO.Path;

namespace JalveTo.SierraCompiler;

sealed partial class CompilerWindow : Window
{
    /// <summary>
    /// Builds a fixed report for the requested view and renders it through the real report window.
    /// It checks the theme and button layout, then writes the image to file and a JSON summary to
    /// geometry and stdout. It returns 0 on success; any failed check throws instead.
    /// </summary>
    static int RenderReportPreview(CompilerWindow owner, string temporary, string file,
        string geometry, string view, string theme, int width, int height)
    {
        // The "report" view stands for a completed run; any other view, such as "failed", is used
        // as the outcome unchanged.
        var result = view == "report" ? "completed" : view;
        var items = new List<LibraryPreparationItem>
        {
            new()
            {
                Title = "King's Quest I", Status = "Prepared",
                Detail = "Completed output kept.",
                OutputPath = "/Preview/Prepared Games/c64/King's Quest I"
            },
            new()
            {
                Title = "Mixed-Up Mother Goose",
                Status = result == "completed" ? "Prepared" : result == "failed" ? "Failed" : "Cancelled",
                Detail = result == "completed"
                    ? "Completed output kept."
                    : "This output did not complete. Earlier completed outputs are kept.",
                OutputPath = result == "completed" ? "/Preview/Prepared Games/c64/Mixed-Up Mother Goose" : ""
            }
        };
        // Unsuccessful fixtures get a third row that was never started, matching the
        // one-kept-output summaries below.
        if (result != "completed")
            items.Add(new()
            {
                Title = "MULE+", Status = "Not attempted",
                Detail = "No converter was started for this output."
            });
        var report = new LibraryPreparationReport
        {
            Outcome = result,
            Summary = result == "completed"
                ? "Prepared 2 outputs. Your originals are unchanged."
                : result == "failed"
                    ? "Preparation stopped. 1 completed output kept. View log for details."
                    : "Cancelled. 1 completed output kept; no further games will be prepared.",
            Target = "Commodore 64",
            Destination = "/Preview/Prepared Games",
            StartedAt = new(2026, 10, 21, 12, 0, 0, TimeSpan.Zero),
            FinishedAt = new(2026, 10, 21, 12, 0, 42, TimeSpan.Zero),
            Items = items,
            Log = "Synthetic report preview. No game converter or original-file check was run."
        };
        var dialog = owner.shell.CreateReportWindow(report);
        dialog.Width = width;
        dialog.Height = height;
        dialog.ShowInTaskbar = false;
        dialog.ShowActivated = false;
        // The window is placed manually with no decorations, so its client area matches the width
        // and height used for measuring and rendering.
        dialog.Position = new PixelPoint(-32000, -32000);
        dialog.WindowStartupLocation = WindowStartupLocation.Manual;
        dialog.SystemDecorations = SystemDecorations.None;
        try
        {
            dialog.Show();
            dialog.Measure(new Size(width, height));
            dialog.Arrange(new Rect(0, 0, width, height));
            dialog.UpdateLayout();
            // The first visible layout pass can still settle after State(Activated)
            // and Opened. The capture uses the same second text/layout settlement as
            // every later frame instead of treating one fixed delay as sufficient.
            Dispatcher.UIThread.RunJobs();
            dialog.UpdateLayout();
            // This bitmap is rendered and disposed without saving, so one full render pass runs
            // before jobs and layout are settled again and the saved capture is taken.
            using (var bitmap = new RenderTargetBitmap(new PixelSize(width, height), new Vector(96, 96)))
            {
                bitmap.Render(dialog);
            }

            Dispatcher.UIThread.RunJobs();
            dialog.UpdateLayout();
            // The preview must not change the theme or leave a conversion running in the owner;
            // either case aborts before anything is written.
            if (dialog.ActualThemeVariant != ThemeVariant.Light ||
                owner.engine != null || owner.active != null)
                throw new InvalidOperationException("The report preview must stay light without running a compiler.");

            var hitTargets = dialog
                .GetVisualDescendants()
                .OfType<Button>()
                .Where(button => button.IsVisible && button.Bounds.Width > 0)
                .Select(button =>
                {
                    // Button positions are taken relative to the dialog, so the bounds test below
                    // compares them with the window size.
                    var origin = button.TranslatePoint(new Point(0, 0), dialog)
                                 ?? throw new InvalidOperationException("Unattached report button.");
                    return new
                    {
                        name = button.Tag?.ToString(), x = origin.X, y = origin.Y,
                        width = button.Bounds.Width, height = button.Bounds.Height
                    };
                })
                .ToArray();
            // Both actions must exist, found by their Tag, and every visible button must fit
            // inside the window with a 0.01 tolerance. For example, a button at x 300 with width
            // 100 in a 400-wide window passes.
            if (!hitTargets.Any(button => button.name == "View log") ||
                !hitTargets.Any(button => button.name == "Done") ||
                hitTargets.Any(button => button.x < 0 || button.x + button.width > width + .01 ||
                                         button.y < 0 || button.y + button.height > height + .01))
                throw new InvalidOperationException("Report actions must remain visible.");

            // The capture folder may not exist yet; the null-forgiving operator assumes file has a
            // directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            using (var bitmap = new RenderTargetBitmap(new PixelSize(width, height), new Vector(96, 96)))
            {
                bitmap.Render(dialog);
                bitmap.Save(file);
            }

            // The summary records fixed zero counts and the fixture flag next to the measured
            // controls, so a reader can tell the capture used no real conversion.
            var geometryValue = JsonSerializer.Serialize(new
                {
                    passed = true, view, outcome = result, requestedSystemTheme = theme,
                    actualTheme = dialog.ActualThemeVariant.ToString(),
                    width, height, preview = file, geometry,
                    reportFixture = true,
                    items = items.Select(item => new
                    {
                        item.Title, item.Status, item.OutputPath
                    }),
                    originalFileChecks = 0,
                    gameConversions = 0,
                    networkRequests = 0,
                    userPreferencesWritten = false,
                    controls = hitTargets
                },
                new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(geometry, geometryValue);
            Console.WriteLine(geometryValue);
            return 0;
        }
        finally
        {
            dialog.Close();
            // The owner window is closed as well, so this preview run ends the window that started
            // it.
            owner.Close();
            // Only erase the renderer's private temporary ancestor. Never recurse
            // into a caller-selected capture-output path.
            var path = Path.GetFullPath(temporary);
            var temporaryRoot = Path.GetFullPath(Path.GetTempPath());
            // A trailing separator stops a sibling such as "tmpx" from matching a temp root of
            // "tmp" by plain prefix.
            if (!temporaryRoot.EndsWith(Path.DirectorySeparatorChar)) temporaryRoot += Path.DirectorySeparatorChar;
            // Deletion goes ahead only for a directory under the system temp root whose name
            // starts with sgc-preview-; case is ignored on Windows only.
            if (!path.StartsWith(temporaryRoot, OperatingSystem.IsWindows()
                                  ? StringComparison.OrdinalIgnoreCase
                                  : StringComparison.Ordinal) ||
                !Path.GetFileName(path).StartsWith("sgc-preview-", StringComparison.Ordinal))
                throw new InvalidOperationException("Report preview cleanup escaped its private directory.");
            Directory.Delete(path, true);
        }
    }

    Task ShowActivityLog()
    {
        // The saved report's log is preferred, and activity is shown only when no report exists
        // yet. Lines are not wrapped; they scroll sideways instead.
        var box = new TextBox
        {
            Text = lastReport?.Log ?? activity, IsReadOnly = true,
            AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap,
            FontFamily = new FontFamily("Menlo, Consolas, monospace"), Height = 430
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(box, ScrollBarVisibility.Auto);
        return ShowText("Activity log",
            "Details from the last operation. You can select and copy this log.", box);
    }

    /// <summary>Only the real UI opted into preferences gets a fixed report path.</summary>
    string? ReportsDirectory => preferencesPath == "" ? null
        : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(preferencesPath ?? FrontendPreferences.DefaultPath))!, "Reports");

    static string ReportError(Exception error)
    {
        // Only the first non-empty line of the message is kept, trimmed. A message with no such
        // line falls back to the generic hint.
        var line = error.Message.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim();
        line ??= "View the log for details.";
        // Long lines are cut to 240 characters plus an ellipsis, so a 300-character line becomes
        // 241 characters.
        return line.Length <= 240 ? line : line[..240] + "…";
    }

    LibraryPreparationReport CompleteReport(string outcome, string summary, DateTimeOffset started,
        IReadOnlyList<SgcCompletedOutput> completed, string log, bool preparation)
    {
        // This maps game ids to titles for the fallback rows. ToDictionary throws if two offerings
        // share an id.
        var offerings = workflow.Offerings(activeTarget!).ToDictionary(
            game => game.Id, game => game.Title, StringComparer.Ordinal);
        var items = new List<LibraryPreparationItem>();
        // Outside preparation there is no plan, so the loop is skipped and the fallback below
        // builds the rows.
        var rows = preparation ? lastPreparationPlan! : Array.Empty<SgcPreparation>();
        foreach (var item in rows)
        {
            // An output counts as done only if game id, target and output path all match a
            // completed output.
            var done = completed.Any(output => output.GameId == item.GameId &&
                output.Target == item.Target && output.Output == item.Output);
            // A stop during checking marks every row of that game, whatever its target or output.
            // A stop during preparing must match the exact output.
            var fileFailure = !done && stoppedAt?.Phase == "checking" && stoppedAt.GameId == item.GameId;
            var failed = !done && stoppedAt?.Phase == "preparing" && stoppedAt.GameId == item.GameId &&
                         stoppedAt.Target == item.Target && stoppedAt.Output == item.Output;
            // The order of the checks is done first, then file-check stop, then preparing stop,
            // then not attempted. The cancelled outcome only changes the wording of the stopped
            // rows.
            items.Add(new LibraryPreparationItem
            {
                Title = item.Title, OutputPath = done ? item.Output : "",
                Status = done ? "Prepared" : fileFailure
                    ? outcome == "cancelled" ? "File check cancelled" : "File check failed"
                    : failed ? outcome == "cancelled" ? "Cancelled" : "Failed" : "Not attempted",
                Detail = done ? "Completed output kept."
                    : fileFailure ? "Original-edition checking stopped before any game converter started."
                    : failed ? "This output did not complete. Earlier completed outputs are kept."
                        : "No converter was started for this output."
            });
        }
        // An empty list here means either no preparation plan or an empty one. Each completed
        // output becomes a row, and its title falls back to the game id.
        if (items.Count == 0)
        {
            items.AddRange(completed.Select(output => new LibraryPreparationItem
            {
                Title = offerings.GetValueOrDefault(output.GameId, output.GameId),
                Status = "Prepared", Detail = "Completed output kept.", OutputPath = output.Output
            }));
            // An unsuccessful run with no per-output row gets one summary row, so the failure or
            // cancellation still appears in the list.
            if (outcome != "completed")
                items.Add(new LibraryPreparationItem
                {
                    Title = preparation ? "Preparation" : "File or application check",
                    Status = outcome == "cancelled" ? "Cancelled" : "Failed", Detail = summary
                });
        }
        // Receipts are separated by blank lines, and the log gets a receipts section only when
        // something completed.
        var receipts = string.Join("\n\n", completed.Select(output =>
            "Completed output: " + output.Output + "\n" + output.Receipt.GetRawText()));
        return new LibraryPreparationReport
        {
            Outcome = outcome, Summary = summary, Target = TargetLabel(activeTarget!),
            Destination = preferences.LastOutput, StartedAt = started, FinishedAt = DateTimeOffset.UtcNow,
            Items = items,
            Log = log + (receipts.Length > 0 ? "\n\nCompleted compiler receipts:\n" + receipts : "")
        };
    }

    void SaveLastReport(LibraryPreparationReport report)
    {
        // Preview runs and windows without a preferences path never write reports.
        if (previewMode || ReportsDirectory is not { } directory) return;
        try
        {
            Directory.CreateDirectory(directory);
            var value = JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true });
            // Each report gets its own history file named by finish time plus a GUID, so two
            // reports finishing in the same tick do not collide.
            File.WriteAllText(Path.Combine(directory,
                $"{report.FinishedAt:yyyyMMdd-HHmmss-fffffff}-{Guid.NewGuid():N}.json"), value);
            // latest.json is written to a uniquely named temporary file first and then moved over
            // the old one. The previous latest is replaced in one step rather than left
            // half-written.
            var temporary = Path.Combine(directory, "latest." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(temporary, value);
                File.Move(temporary, Path.Combine(directory, "latest.json"), true);
            }
            finally { File.Delete(temporary); }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are caught. The failure note goes into the shown log and
            // the kept report, and serialization errors still propagate.
            activity = report.Log + "\nCould not save this report: " + error.Message;
            lastReport = report with { Log = activity };
            status += " The report remains available in this window, but could not be saved.";
        }
    }
}

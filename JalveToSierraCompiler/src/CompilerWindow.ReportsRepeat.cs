/*
 * Builds, saves and shows preparation reports for the compiler window. A static preview routine
 * fills a report with sample items, renders the report window off-screen, checks that its action
 * buttons fit, saves an image and a JSON geometry record, and then deletes a temporary directory
 * that must sit under the system temp path. CompleteReport turns the last preparation plan and the
 * completed outputs into per-item statuses, using stoppedAt to tell where work halted.
 * SaveLastReport writes that report to a Reports folder beside the preferences file, both as a
 * uniquely named file and as latest.json.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using JalveTo.DesktopLibrary;
using Microsoft.Win32;

namespace JalveTo.SierraCompiler;

internal sealed partial class CompilerWindow : Window
{
    /// <summary>
    /// Returns 0 on success. Any failed check throws, but the finally block still closes both
    /// windows and deletes the temporary directory.
    /// </summary>
    private static int RenderReportPreview(CompilerWindow owner, string temporary, string file, string geometry, string view, string theme, int width, int height)
    {
        // "report" maps to "completed". Any other view is used as the outcome unchanged, so
        // "failed" gives a Failed row and every other value gives a Cancelled row.
        var outcome = view == "report" ? "completed" : view;
        var items = new List<LibraryPreparationItem> { new() { Title = "King's Quest I", Status = "Prepared", Detail = "Completed output kept.", OutputPath = "/Preview/Prepared Games/c64/King's Quest I" } };
        items.Add(new LibraryPreparationItem { Title = "Mixed-Up Mother Goose", Status = outcome == "completed" ? "Prepared" : outcome == "failed" ? "Failed" : "Cancelled", Detail = outcome == "completed" ? "Completed output kept." : "This output did not complete. Earlier completed outputs are kept.", OutputPath = outcome == "completed" ? "/Preview/Prepared Games/c64/Mixed-Up Mother Goose" : "" });
        // Non-completed previews get a third, untouched row, so they show three items and a
        // completed preview shows two.
        if (outcome != "completed")
        {
            items.Add(new LibraryPreparationItem { Title = "MULE+", Status = "Not attempted", Detail = "No converter was started for this output." });
        }

        var report = new LibraryPreparationReport
        {
            Outcome = outcome,
            Summary = outcome == "completed" ? "Prepared 2 outputs. Your originals are unchanged." : outcome == "failed" ? "Preparation stopped. 1 completed output kept. View log for details." : "Cancelled. 1 completed output kept; no further games will be prepared.",
            Target = "Commodore 64",
            Destination = "/Preview/Prepared Games",
            StartedAt = new DateTimeOffset(2026, 10, 21, 12, 0, 0, TimeSpan.Zero),
            FinishedAt = new DateTimeOffset(2026, 10, 21, 12, 0, 42, TimeSpan.Zero),
            Items = items,
            Log = "Synthetic report preview. No game converter or original-file check was run."
        };
        var dialog = owner.shell.CreateReportWindow(report);
        dialog.Width = width;
        dialog.Height = height;
        dialog.ShowInTaskbar = false;
        dialog.ShowActivated = false;
        // The far-off position, hidden taskbar entry, no activation and no decorations let the
        // dialog be laid out and rendered without showing up for the user.
        dialog.Position = new PixelPoint(-32000, -32000);
        dialog.WindowStartupLocation = WindowStartupLocation.Manual;
        dialog.SystemDecorations = SystemDecorations.None;
        try
        {
            dialog.Show();
            dialog.Measure(new Size(width, height));
            dialog.Arrange(new Rect(0, 0, width, height));
            dialog.UpdateLayout();
            // Draining queued dispatcher work lets the second layout pass include any content that
            // was posted during the first.
            Dispatcher.UIThread.RunJobs();
            dialog.UpdateLayout();
            // The bitmap from this render is disposed without being used. The saved image comes
            // from the second render below.
            using (var image = new RenderTargetBitmap(new PixelSize(width, height), new Avalonia.Vector(96, 96)))
            {
                image.Render(dialog);
            }
            Dispatcher.UIThread.RunJobs();
            dialog.UpdateLayout();
            // The preview must not have started an engine or an active operation, and the dialog
            // must resolve to the light theme.
            if (dialog.ActualThemeVariant != ThemeVariant.Light || owner.engine is not null || owner.active is not null)
            {
                throw new InvalidOperationException("The report preview must stay light without running a compiler.");
            }
            // Collects visible, non-zero-width buttons with their positions relative to the
            // dialog, named by their Tag.
            var buttons = dialog.GetVisualDescendants().OfType<Button>()
                .Where(button => button.IsVisible && button.Bounds.Width > 0)
                .Select(button => { var p = button.TranslatePoint(new Point(), dialog) ?? throw new InvalidOperationException("Unattached report button."); return (name: button.Tag?.ToString(), x: p.X, y: p.Y, width: button.Bounds.Width, height: button.Bounds.Height); })
                .ToArray();
            // Buttons tagged "View log" and "Done" must both exist, and every button must fit
            // inside width×height with 0.01 slack for fractional layout. For example, with width
            // 800, a button at x 700 and 100.005 wide passes, because 800.005 ≤ 800.01.
            if (!buttons.Any(button => button.name == "View log") || !buttons.Any(button => button.name == "Done") || buttons.Any(button => button.x < 0 || button.x + button.width > width + 0.01 || button.y < 0 || button.y + button.height > height + 0.01))
            {
                throw new InvalidOperationException("Report actions must remain visible.");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            using (var image = new RenderTargetBitmap(new PixelSize(width, height), new Avalonia.Vector(96, 96)))
            {
                image.Render(dialog);
                image.Save(file);
            }
            // The outcome is recorded as "theme" and the requested theme as "variant". The message
            // counters are fixed at zero and compilerSucceeded is always false here.
            var result = JsonSerializer.Serialize(new { dialog = true, view, theme = outcome, variant = theme, actualTheme = dialog.ActualThemeVariant.ToString(), width, height, file, geometry, reportWindow = true, items = items.Select(item => new { item.Title, item.Status, item.OutputPath }), errors = 0, warnings = 0, infos = 0, compilerSucceeded = false, bounds = buttons }, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(geometry, result);
            Console.WriteLine(result);
            return 0;
        }
        finally
        {
            dialog.Close();
            owner.Close();
            // Deletion proceeds only when the full path lies under the temp path and its last
            // segment starts with "sgc-preview-". A separator is appended so that a sibling folder
            // sharing the temp path's prefix does not match. The comparison ignores case on
            // Windows only.
            var root = Path.GetFullPath(temporary);
            var allowed = Path.GetFullPath(Path.GetTempPath());
            if (!root.StartsWith(allowed.EndsWith(Path.DirectorySeparatorChar) ? allowed : allowed + Path.DirectorySeparatorChar, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) || !Path.GetFileName(root).StartsWith("sgc-preview-", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Report preview cleanup escaped its private directory.");
            }
            Directory.Delete(root, true);
        }
    }

    private Task ShowActivityLog()
    {
        // The last report's log is preferred, and the running activity text is used when there is
        // no report.
        var text = new TextBox { Text = lastReport?.Log ?? activity, IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap, FontFamily = new FontFamily("Menlo, Consolas, monospace"), Height = 430 };
        ScrollViewer.SetHorizontalScrollBarVisibility(text, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        return ShowText("Activity log", "Details from the last operation. You can select and copy this log.", text);
    }

    /// <summary>
    /// An empty preferencesPath disables report saving, and a null one falls back to the default
    /// preferences location.
    /// </summary>
    private string? ReportsDirectory => preferencesPath == ""
        ? null
        : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(preferencesPath ?? FrontendPreferences.DefaultPath))!, "Reports");

    private static string ReportError(Exception error)
    {
        // Keeps only the first non-empty line, trimmed. A message with no text gives the fallback,
        // and anything over 240 characters is cut with an ellipsis.
        var text = error.Message.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? "View the log for details.";
        return text.Length <= 240 ? text : text[..240] + "…";
    }

    private LibraryPreparationReport CompleteReport(string outcome, string summary, DateTimeOffset started, IReadOnlyList<SgcCompletedOutput> completed, string log, bool preparation)
    {
        var offerings = workflow.Offerings(activeTarget).ToDictionary(game => game.Id, game => game.Title, StringComparer.Ordinal);
        var items = new List<LibraryPreparationItem>();
        // When preparation is false this loop sees nothing, so the rows are built from completed
        // outputs further down. When it is true, lastPreparationPlan must be set.
        foreach (var item in preparation ? lastPreparationPlan! : Array.Empty<SgcPreparation>())
        {
            // An output counts as prepared only if game, target and output path all match.
            var prepared = completed.Any(output => output.GameId == item.GameId && output.Target == item.Target && output.Output == item.Output);
            // A stop during checking matches by game alone, while a stop during preparing must
            // match the game, the target and the output.
            var checking = !prepared && stoppedAt is { Phase: "checking" } && stoppedAt.GameId == item.GameId;
            var current = !prepared && stoppedAt is { Phase: "preparing" } && stoppedAt.GameId == item.GameId && stoppedAt.Target == item.Target && stoppedAt.Output == item.Output;
            // Status precedence is prepared, then checking, then current, and otherwise "Not
            // attempted". A "cancelled" outcome picks the cancelled wording, and any other outcome
            // picks the failed wording.
            items.Add(new LibraryPreparationItem
            {
                Title = item.Title,
                OutputPath = prepared ? item.Output : "",
                Status = prepared ? "Prepared" : checking ? outcome == "cancelled" ? "File check cancelled" : "File check failed" : current ? outcome == "cancelled" ? "Cancelled" : "Failed" : "Not attempted",
                Detail = prepared ? "Completed output kept." : checking ? "Original-edition checking stopped before any game converter started." : current ? "This output did not complete. Earlier completed outputs are kept." : "No converter was started for this output."
            });
        }
        // Without plan rows, each completed output is listed under its offering title, falling
        // back to the game id. A non-completed outcome adds one row carrying the summary.
        if (items.Count == 0)
        {
            items.AddRange(completed.Select(output => new LibraryPreparationItem { Title = offerings.GetValueOrDefault(output.GameId, output.GameId), Status = "Prepared", Detail = "Completed output kept.", OutputPath = output.Output }));
            if (outcome != "completed")
            {
                items.Add(new LibraryPreparationItem { Title = preparation ? "Preparation" : "File or application check", Status = outcome == "cancelled" ? "Cancelled" : "Failed", Detail = summary });
            }
        }
        // Each receipt is prefixed with its output path, and receipts are separated by blank
        // lines. The section is left out of the log when there are none.
        var receipts = string.Join("\n\n", completed.Select(output => "Completed output: " + output.Output + "\n" + output.Receipt.GetRawText()));
        return new LibraryPreparationReport
        {
            Outcome = outcome,
            Summary = summary,
            Target = TargetLabel(activeTarget!),
            Destination = preferences.LastOutput,
            StartedAt = started,
            FinishedAt = DateTimeOffset.UtcNow,
            Items = items,
            Log = log + (receipts.Length == 0 ? "" : "\n\nCompleted compiler receipts:\n" + receipts)
        };
    }

    private void SaveLastReport(LibraryPreparationReport report)
    {
        // Preview runs and a disabled reports directory skip saving without recording anything.
        if (previewMode)
        {
            return;
        }
        var directory = ReportsDirectory;
        if (directory is null)
        {
            return;
        }
        try
        {
            Directory.CreateDirectory(directory);
            var text = JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true });
            // The seven-digit fraction plus a GUID keeps reports that finish at the same moment
            // from overwriting each other.
            File.WriteAllText(Path.Combine(directory, report.FinishedAt.ToString("yyyyMMdd-HHmmss-fffffff") + "-" + Guid.NewGuid().ToString("N") + ".json"), text);
            // latest.json is written to a temporary file first and then moved over the old one, so
            // it is never left half-written.
            var latest = Path.Combine(directory, "latest." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(latest, text);
                File.Move(latest, Path.Combine(directory, "latest.json"), true);
            }
            finally
            {
                // Removes the temporary file if the move did not happen. After a successful move
                // the file is already gone, and File.Delete does not throw for a missing file.
                File.Delete(latest);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            activity = report.Log + "\nCould not save this report: " + error.Message;
            lastReport = report with { Log = activity };
            status += " The report remains available in this window, but could not be saved.";
        }
    }
}

/*
 * Shows a modal text dialog and builds a space report for the included library cards, comparing
 * their estimated write size with the free space on the drive that holds the last output folder.
 * EstimateSpace turns each card's estimate into bytes with per-build and per-file overhead, then
 * asks AvailableOutputSpace for free bytes unless preview mode supplies a fixed figure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using JalveTo.DesktopLibrary;

namespace JalveTo.SierraCompiler;

internal sealed partial class CompilerWindow : Window
{
    private async Task ShowText(string title, string text, Control extra = null)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 760,
            Height = 610,
            MinWidth = 500,
            MinHeight = 360,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var panel = new StackPanel
        {
            Spacing = 16,
            Children =
            {
                new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }
            }
        };
        // The optional control goes below the text, inside the same scrolling panel.
        if (extra != null)
        {
            panel.Children.Add(extra);
        }
        var close = new Button { Content = "Close", HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => dialog.Close();
        dialog.Content = new Grid
        {
            Margin = new Thickness(24),
            RowDefinitions = new RowDefinitions("*,Auto"),
            RowSpacing = 16,
            Children =
            {
                new ScrollViewer { Content = panel },
                close
            }
        };
        // Without this the button would share row 0 with the scroll viewer; the star row gives the
        // text whatever height the Auto button row leaves.
        Grid.SetRow(close, 1);
        await dialog.ShowDialog(this);
    }

    private LibrarySpaceReport EstimateSpace(IReadOnlyList<LibraryCard> cards)
    {
        var selected = cards.Where(card => card.Included).ToArray();
        SgcOutputEstimate[] estimates = selected.Select(card => SgcLibraryEstimates.Estimate(
            activeTarget,
            card.Id,
            workflow.Route(activeTarget, card.Id))).ToArray();
        // Each game counts Allocated(Bytes, 4096), plus 20 MiB per build, plus 4096 per file and
        // per build; for example, 2 builds and 3 files add 41,943,040 + 20,480 bytes, and checked
        // throws on overflow instead of wrapping.
        long gameBytes = estimates.Sum(estimate => checked(SgcLibraryEstimates.Allocated(
            estimate.Bytes,
            4096L) + estimate.Builds * SgcLibraryEstimates.ReportAllowanceBytes +
            (estimate.Files + estimate.Builds) * 4096));
        // Preview mode uses a fixed 64 GiB.
        var free = previewMode ? 68719476736L : AvailableOutputSpace(preferences.LastOutput);
        // A single missing or partial card estimate makes the free-after figure null rather than
        // understated.
        bool unknown = selected.Any(card => card.EstimatedBytes == null || card.EstimateIsPartial);
        // Reclaim is zero because existing files stay in place, and working space (512 MiB per
        // build) is kept out of the write total.
        return new LibrarySpaceReport
        {
            FreeBeforeBytes = free,
            EstimatedWriteBytes = gameBytes,
            EstimatedReclaimBytes = 0,
            FreeAfterBytes = free == null || unknown ? (long?)null : checked(free.Value - gameBytes),
            WorkingBytes = checked(estimates.Sum(estimate => estimate.Builds) * SgcLibraryEstimates.WorkingAllowancePerBuildBytes),
            HasUnknownSizes = unknown,
            Note = "Approximate game sizes use known output formats. The total includes an allowance for build reports; private working files need separate headroom and can remain after preparation. Existing files are preserved, so no replacement space is credited."
        };
    }

    private static long? AvailableOutputSpace(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            return null;
        }
        try
        {
            string root = Path.GetFullPath(directory);
            StringComparison comparison = OperatingSystem.IsWindows() ?
                StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // A drive matches when the path equals its root or starts with the root plus a
            // separator, so "/mnt/dat" never claims "/mnt/data"; the longest name wins, so nested
            // mounts beat "/".
            DriveInfo drive = DriveInfo.GetDrives()
                .Where(item => root.Equals(Path.TrimEndingDirectorySeparator(item.Name), comparison) ||
                    root.StartsWith(item.Name.EndsWith(Path.DirectorySeparatorChar) ?
                        item.Name : item.Name + Path.DirectorySeparatorChar, comparison))
                .OrderByDescending(item => item.Name.Length)
                .FirstOrDefault();
            // Unmatched paths and network drives report unknown space.
            return drive != null && drive.DriveType != DriveType.Network ? drive.AvailableFreeSpace : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Path or drive errors count as unknown space rather than failing the report.
            return null;
        }
    }
}

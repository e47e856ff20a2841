/*
 * Routes each library action from the window to the shared workflow. Cancel is handled first, and
 * every other action is refused while an operation is active or a storage picker is open. Branches
 * set the status and activity fields and call Publish to refresh the view. Longer work is passed
 * to Operation as a callback that receives a cancellation token, and preparation results are kept
 * in lastCompleted and lastPreparationPlan. Websites open only over https. Nested preview helpers
 * measure controls and cards relative to the window, and a locked log collects timestamped
 * messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using JalveTo.DesktopLibrary;
using Path = System.IO.Path;
namespace JalveTo.SierraCompiler
{
    internal sealed partial class CompilerWindow:Window
    {
        /// <summary>
        /// Dispatches on the Kind string, so an unknown kind falls through the switch and does
        /// nothing. Any exception that escapes a branch becomes the status message.
        /// </summary>
        async Task LibraryActionAsync(LibraryAction action)
        {
            // Cancel is checked before the busy guard below, so it still works while an operation
            // is running.
            if(action.Kind=="cancel")
            {
                // Copies the field to a local, so the null check and the Cancel call both act on
                // the same operation.
                var active=this.active;
                if(active==null)
                    return;
                // The message is set before Cancel and Publish, so the next refresh shows that
                // cancellation is under way.
                status="Canceling safely… Completed outputs will be kept.";
                active.Cancel();
                Publish();
                return;
            }
            // Only one operation or picker may run at a time. An action that arrives meanwhile is
            // dropped, not queued.
            if(active!=null||storagePicker.IsPicking)
                return;
            try
            {
                switch(action.Kind)
                {
                    case "target":
                        // The game id field carries the target name here. A null id is treated as
                        // an empty string, and an id not in Targets leaves the current target
                        // unchanged.
                        if(!SgcLibraryWorkflow.Targets.Contains(action.GameId??""))
                            break;
                        // The choice is copied into preferences and saved before the view
                        // refreshes.
                        activeTarget=action.GameId!;
                        preferences.System=activeTarget;
                        SavePreferences();
                        Publish();
                        break;
                    case "locate":
                        await ChooseSource(action.GameId!);
                        break;
                    case "include":
                        workflow.Include(activeTarget,action.GameId!,action.Included);
                        Publish();
                        break;
                    case "discard-pending":
                        workflow.CancelPendingSource(activeTarget,action.GameId!);
                        Publish();
                        break;
                    case "check-files":
                        // Target, game and route key are captured before awaiting, so the callback
                        // uses the values from when the action started, even if the user switches
                        // target during the check.
                        var checkTarget=activeTarget;
                        var checkGame=action.GameId!;
                        var checkKey=FrontendPreferences.RouteKey(checkTarget,checkGame);
                        await Operation("Checking the original edition…",token=>CheckFilesAsync(checkTarget,checkGame,checkKey,token),false);
                        break;
                    // Both kinds open the same destination chooser.
                    case "export":
                    case "destination":
                        await ChooseDestination();
                        break;
                    case "scan":
                        await ChooseCollection();
                        break;
                    case "options":
                        await ShowPreparationOptions();
                        break;
                    case "game-options":
                        await ShowGameOptions(action.GameId!);
                        break;
                    case "forget-files":
                        // Declining returns before Publish, so nothing is forgotten and the view
                        // stays as it was.
                        if(!await Confirm("Forget this location?","This only forgets the selected game's remembered location and inclusion. Your original files are kept.","Forget location"))
                            return;
                        workflow.ForgetSource(activeTarget,action.GameId!);
                        Publish();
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
                        await openWebsite("https://buymeacoffee.com/sample-author");
                        break;
                    case "view-log":
                        await ShowActivityLog();
                        break;
                    case "open-report-destination":
                        // The folder is opened through the shell only if it still exists.
                        // Otherwise the action does nothing.
                        if(lastReport!=null&&Directory.Exists(lastReport.Destination))
                            Process.Start(new ProcessStartInfo(lastReport.Destination){UseShellExecute=true})?.Dispose();
                        break;
                    case "prepare":
                        await Operation("Checking your selection before preparation…",async token=>
                        {
                            // Results are reset and the review plan is recorded before preparation
                            // starts, so the plan is available even if preparation fails.
                            lastCompleted=[];lastPreparationPlan=workflow.Review(activeTarget,preferences.LastOutput);
                            try
                            {
                                lastCompleted=await workflow.PrepareAsync(activeTarget,preferences.LastOutput,token,BatchProgress);
                            }
                            catch(SgcPreparationException error)
                            {
                                // On failure or cancellation, the outputs finished so far are kept
                                // in lastCompleted before the exception is rethrown.
                                lastCompleted=error.Completed;
                                throw;
                            }
                            catch(SgcPreparationCanceledException error)
                            {
                                lastCompleted=error.Completed;
                                throw;
                            }
                            // Lists each output path followed by its receipt's raw JSON, with a
                            // blank line between results. For example, two results give
                            // "out1\n{...}\n\nout2\n{...}".
                            activity=string.Join("\n\n",lastCompleted.Select(result=>result.Output+"\n"+result.Receipt.GetRawText()));
                            // A count of 1 gives "Prepared 1 output."; every other count,
                            // including 0, takes the plural.
                            status=$"Prepared {lastCompleted.Count} output{(lastCompleted.Count==1?"":"s")}. Your originals are unchanged.";
                        },true);
                        break;
                }
            }
            catch(Exception error)
            {
                status=error.Message;
                Publish();
            }
        }

        /// <summary>
        /// Only https addresses are launched through the shell. A malformed address, another scheme
        /// or a launch failure shows the address and the error in a text dialog, so the user can
        /// open it by hand.
        /// </summary>
        async Task OpenWebsiteAsync(string url)
        {
            try
            {
                var uri=new Uri(url);
                if(uri.Scheme!="https")
                    throw new InvalidDataException("Use a secure website address.");
                // The returned Process, if any, is disposed at once because nothing waits on the
                // browser.
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri){UseShellExecute=true})?.Dispose();
            }
            catch(Exception error)
            {
                await ShowText("Open website","Open this address in your browser:\n\n"+url+"\n\n"+error.Message);
            }
        }

        /// <summary>
        /// Snapshot of one control: its type name, automation name, button tag text,
        /// window-relative box and enabled state.
        /// </summary>
        sealed record PreviewControl(string type,string name,string? text,double x,double y,double width,double height,bool enabled);
        /// <summary>
        /// Snapshot of one library card's window-relative position, and whether its image has a
        /// source.
        /// </summary>
        sealed record PreviewCard(string Id,double x,double y,bool imageBound);

        private sealed partial class PreviewProbe
        {
            /// <summary>
            /// The fallback is formatted as invariant text when the flag is absent.
            /// NumberStyles.None rejects signs, spaces and separators, so "-5" and " 800" fail, as
            /// does any value outside minimum to maximum inclusive.
            /// </summary>
            internal int ReadDimension(string flag,int fallback,int minimum,int maximum)
            {
                if(!int.TryParse(PreviewFlag(flag,fallback.ToString(CultureInfo.InvariantCulture)),NumberStyles.None,CultureInfo.InvariantCulture,out var value)||value<minimum||value>maximum)
                    throw new ArgumentException("Invalid preview dimension.");
                return value;
            }
            /// <summary>
            /// TranslatePoint returns null when the control shares no visual root with the window,
            /// so the method throws instead of reporting a position.
            /// </summary>
            internal PreviewControl ManualCaptureLayout(Control control)
            {var position=control.TranslatePoint(default,window)??throw new InvalidOperationException("Unattached preview control.");return new(control.GetType().Name,AutomationProperties.GetName(control),(control as Button)?.Tag?.ToString(),position.X,position.Y,control.Bounds.Width,control.Bounds.Height,control.IsEnabled);}
            /// <summary>
            /// The .01 allowance keeps rounding on the right and bottom edges from counting as
            /// overflow. For example, x 0 with width 800.005 passes in an 800-wide probe.
            /// </summary>
            internal bool ManualCaptureOutside(PreviewControl control)=>control.x<0||control.x+control.width>width+.01||control.y<0||control.y+control.height>height+.01;
            /// <summary>
            /// The border's Tag must be a game id string. Single throws if the shell's current
            /// snapshot has no matching card or more than one.
            /// </summary>
            internal LibraryCard CardFor(Border border)=>window.shell.Snapshot.Games.Single(card=>card.Id==(string)border.Tag!);
            internal PreviewCard CardLayout(Border border)
            {
                var position=border.TranslatePoint(default,window)??throw new InvalidOperationException("Unattached preview card.");
                // imageBound is true only when exactly one Image descendant exists and has a
                // source. With no Image it is false, and with several SingleOrDefault throws.
                return new((string)border.Tag!,position.X,position.Y,border.GetVisualDescendants().OfType<Image>().SingleOrDefault()?.Source!=null);
            }
        }
    }

    /// <summary>
    /// Every append and read takes a lock on the builder, so concurrent callers cannot interleave
    /// partial entries.
    /// </summary>
    internal sealed class SgcOperationLog
    {
        readonly StringBuilder text=new();
        internal void Append(string message)
        {lock(text)text.Append('[').Append(DateTimeOffset.UtcNow.ToString("O")).Append("] ").AppendLine(message).AppendLine();}
        internal string Text{get{lock(text)return text.ToString();}}
    }
}

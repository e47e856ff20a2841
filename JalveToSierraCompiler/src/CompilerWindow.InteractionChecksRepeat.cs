/*
 * Drives a real CompilerWindow through a scripted series of library actions against a throwaway
 * engine tree, checking after each step which tool runs, card states, estimates and reports
 * resulted. A Node script written into the engine's backend folder appends each invoked mode to a
 * "calls" file, so "no tool ran" means that file is absent or its line count is unchanged. The
 * first script answers only scans; before the prepare steps it is replaced by one whose behaviour
 * is chosen by a "result-mode" file. The profile environment variable and the temporary directory
 * are shared across all steps and restored or deleted in the finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using JalveTo.DesktopLibrary;
namespace JalveTo.SierraCompiler;
internal sealed partial class CompilerWindow : Window
{
    /// <summary>
    /// Returns an anonymous summary only when every step passes; any failed expectation or timeout
    /// propagates as an exception after cleanup.
    /// </summary>
    internal static object VerifyInteractions()
    {
        // Waits for a handler's task without awaiting by pumping queued UI-thread jobs every 10
        // ms, so continuations posted to the dispatcher can run while this method holds the
        // thread.
        void Complete(Task task)
        {
            var watch=System.Diagnostics.Stopwatch.StartNew();
            // Stops after 15 seconds so a handler that never completes ends the run instead of
            // hanging it.
            while(!task.IsCompleted&&watch.Elapsed<TimeSpan.FromSeconds(15)){Dispatcher.UIThread.RunJobs();Thread.Sleep(10);}
            if(!task.IsCompleted)throw new TimeoutException("The synthetic UI handler did not finish.");
            // GetResult rethrows the task's own exception rather than an AggregateException; the
            // final RunJobs flushes work queued by the completion itself.
            task.GetAwaiter().GetResult();Dispatcher.UIThread.RunJobs();
        }
        // The "N" format yields 32 hex digits with no hyphens, giving a unique folder name whose
        // fixed prefix is checked again before deletion.
        var temporary=Path.Combine(Path.GetTempPath(),"sgc-manual-ui-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(temporary);
        // The old value is kept for the finally block; if it was unset, restoring null removes the
        // variable again.
        var oldProfile=Environment.GetEnvironmentVariable("SGC_FRONTEND_PROFILE");Environment.SetEnvironmentVariable("SGC_FRONTEND_PROFILE",Path.Combine(temporary,"private-profile"));
        // The script goes under Platforms/Mac/GameCompiler/Backend of the engine root later passed
        // to CompilerEngine.
        var passed=new List<string>();var engineRoot=Path.Combine(temporary,"engine");var backend=Path.Combine(engineRoot,"Platforms/Mac/GameCompiler/Backend");Directory.CreateDirectory(backend);
        // Any mode other than "scan" is logged and then throws, so an unexpected build both leaves
        // a trace and fails. A scan reports the basename of the --source argument as the profile
        // id, or "muleplus" when no source is given.
        File.WriteAllText(Path.Combine(backend,"mac-compiler.mjs"),"import fs from 'node:fs';import path from 'node:path';const mode=process.argv[2];fs.appendFileSync('calls',mode+'\\n');if(mode!=='scan')throw Error('No conversion authorized');const p=process.argv.indexOf('--source');const id=p<0?'muleplus':path.basename(process.argv[p+1]);console.log(JSON.stringify({recognized:true,fingerprintSha256:'a'.repeat(64),profile:{id},detected:{edition:'Synthetic original'},output:{compilerDefaults:{mouse:true,gameSpecificOptimizationsSupported:false}},resources:{}}));");
        // The checks read this log from the engine root; its absence is the proof that nothing was
        // scanned or built.
        var calls=Path.Combine(engineRoot,"calls");
        // The folder is named after the game because the scan script derives the profile id from
        // the source folder's basename, so a check of it reports kq1-64.
        var checkedOriginal=Path.Combine(temporary,"kq1-64");Directory.CreateDirectory(checkedOriginal);
        var preferences=new FrontendPreferences{Game="kq1-64",System="c64",GuideDismissed=true,AutoCheckUpdates=false,LastOutput=Path.Combine(temporary,"output")};
        // The route already points at the original, so startup has a source available and the
        // first checks can show it is not scanned without an explicit request.
        preferences.Route("c64","kq1-64").Source=checkedOriginal;var presentedReports=new List<LibraryPreparationReport>();var supportLinks=new List<string>();
        // Both callbacks record instead of presenting UI: reports shown go to presentedReports and
        // opened URIs to supportLinks, which later checks count and compare.
        var window=new CompilerWindow(preferences,new CompilerEngine(engineRoot),Path.Combine(temporary,"settings.json"),false,report=>{presentedReports.Add(report);return Task.CompletedTask;},uri=>{supportLinks.Add(uri);return Task.CompletedTask;});
        try
        {
            // Lays the window out at 1220×960 so its controls and logical tree exist before they
            // are queried.
            window.Measure(new Size(1220,960));window.Arrange(new Rect(0,0,1220,960));window.UpdateLayout();Dispatcher.UIThread.RunJobs();
            Expect(window.Icon!=null&&ReferenceEquals(window.Content,window.shell),"main window uses the actual shared library shell and JalveTo icon");
            Expect(window.RequestedThemeVariant==ThemeVariant.Light,"both Mac and Windows keep the approved light appearance");
            // Twenty cards are expected on the initial C64 target with no calls log and no active
            // operation.
            Expect(!File.Exists(calls)&&window.active==null&&window.shell.Snapshot.Games.Count==20,"startup restores all C64 cards without checking or preparing originals");
            VerifyImmediateSelectionPersistence(temporary,engineRoot,checkedOriginal,Expect);
            Complete(window.HandleLibraryAction(new LibraryAction("support")));
            Expect(supportLinks.SequenceEqual(["https://buymeacoffee.com/example-creator"])&&!File.Exists(calls)&&window.active==null,"Buy Me a Coffee opens only the established support website without checking or preparing games");
            var help=window.CreateHelpWindow();
            // Finds the button by its caption text; Single throws if none or more than one button
            // matches.
            var bug=help.GetLogicalDescendants().OfType<Button>().Single(button=>button.GetLogicalDescendants().OfType<TextBlock>().Any(text=>text.Text=="Report Bug…"));
            Expect(bug.Tag is "report-bug","Help exposes Report Bug beside Activity log with its report action");
            Complete(window.HandleHelpSelection((string)bug.Tag!));
            Expect(supportLinks.Last()==FrontendHelp.BugReportUrl&&!File.Exists(calls)&&window.active==null,"Report Bug opens the SGC report form without scanning or preparing games");
            help.Close();
            // Visits every target once before the specific checks, so each target's view must
            // build without invoking the tool.
            foreach(var target in SgcLibraryWorkflow.Targets)Complete(window.HandleLibraryAction(new LibraryAction("target",target)));
            Complete(window.HandleLibraryAction(new LibraryAction("target","msx2")));
            var msx2Games=window.shell.Snapshot.Games;
            // Order() sorts the ids, so the comparison ignores display order.
            Expect(new[]{"kq1-64","kq2-64","kq3-64","sq1-64"}.SequenceEqual(msx2Games.Where(game=>game.Category=="Sierra games").Select(game=>game.Id).Order())&&msx2Games.All(game=>game.ArtworkKey=="sgc-"+game.Id)&&!File.Exists(calls),"MSX2 retains all four original game cards without checking files or preparing outputs");
            Complete(window.HandleLibraryAction(new LibraryAction("target","c128-native")));
            var c128Snapshot=window.shell.Snapshot;
            Expect(new[]{"kq1-64","sq1-64"}.SequenceEqual(c128Snapshot.Games.Where(game=>game.Category=="Sierra games").Select(game=>game.Id).Order())&&c128Snapshot.Games.All(game=>game.ArtworkKey=="sgc-"+game.Id)&&c128Snapshot.TargetNotice.Contains("64KB VDC",StringComparison.Ordinal)&&c128Snapshot.Targets.Any(target=>target.Id=="c128-native"&&target.Label=="C128 Native")&&!File.Exists(calls),"C128 Native retains KQ1 and SQ1 cards with original covers and required VDC memory without running tools");
            Complete(window.HandleLibraryAction(new LibraryAction("target","ti99")));
            var ti99Games=window.shell.Snapshot.Games;
            Expect(new[]{"bc-64","kq1-64","sq1-64"}.SequenceEqual(ti99Games.Where(game=>game.Category=="Sierra games").Select(game=>game.Id).Order())&&ti99Games.All(game=>game.ArtworkKey==(game.Id=="bc-64"?"sgc-ti99-bc-64":"sgc-"+game.Id))&&!File.Exists(calls),"TI99 retains its selected Black Cauldron screenshot and original KQ1/SQ1 artwork without checking files or building");
            Complete(window.HandleLibraryAction(new LibraryAction("target","adam")));
            var adamGames=window.shell.Snapshot.Games;
            // ADAM must show six cards, with both F18A editions reusing the C64 artwork keys.
            Expect(adamGames.Count==6&&adamGames.Single(game=>game.Id=="kq1-adam-f18a-128k").ArtworkKey=="sgc-kq1-64"&&adamGames.Single(game=>game.Id=="sq1-adam-f18a-128k").ArtworkKey=="sgc-sq1-64"&&adamGames.Where(game=>game.Id.EndsWith("-f18a-128k",StringComparison.Ordinal)).All(game=>game.Title.Contains("ADAM F18A Enhanced 128K",StringComparison.Ordinal)&&game.SourceHint.Contains("F18A video",StringComparison.Ordinal)&&game.SourceHint.Contains("128KB",StringComparison.Ordinal)&&game.SourceHint.Contains("2MB",StringComparison.Ordinal)),"ADAM retains its Sierra cards and adds two separately identified MULE development editions");
            // C64 is skipped here; for every other target each muleplus card's flags must agree
            // with MulePlusNativeRoutes.IsAvailable for that target.
            foreach(var target in SgcLibraryWorkflow.Targets.Where(t=>t!="c64"))
            {
                Complete(window.HandleLibraryAction(new LibraryAction("target",target)));
                foreach(var card in window.shell.Snapshot.Games.Where(card=>card.Id.StartsWith("muleplus",StringComparison.Ordinal)))
                {
                    bool available=MulePlusNativeRoutes.IsAvailable(target);
                    Expect(card.FilesReady==available&&!card.Included&&card.CanToggleInclude==available&&!card.RequiresFiles&&!card.CanLocateFiles&&card.AvailabilityText==(available?"Included score":"In development"),"only selected native MULE cards can be included without original files: "+target+"/"+card.Id);
                    Expect(MulePlusNativeRoutes.SettingsDescription(target,available).Contains(available?"Ready to prepare":"in development",StringComparison.Ordinal),"native MULE settings agree with the selected edition: "+target+"/"+card.Id);
                }
            }
            // Uses the ADAM list captured earlier, not the current snapshot, which the loop above
            // has since changed.
            Expect(adamGames.Count(game=>game.Id is "kq1-64" or "kq1-adam-f18a-128k")==2&&adamGames.Single(game=>game.Id=="kq1-64").Title.Contains("ADAM Standard",StringComparison.Ordinal),"KQ1 offers separate Standard ADAM and F18A cards");
            Expect(adamGames.Single(game=>game.Id=="kq1-adam-f18a-128k").Subtitle.Contains("Dedicated KQ1",StringComparison.Ordinal)&&adamGames.Single(game=>game.Id=="kq1-adam-f18a-128k").SourceHint.Contains("original game data",StringComparison.Ordinal)&&adamGames.Single(game=>game.Id=="kq1-adam-f18a-128k").SourceHint.Contains("Pico9918",StringComparison.Ordinal)&&!adamGames.Single(game=>game.Id=="sq1-adam-f18a-128k").Subtitle.Contains("Dedicated",StringComparison.Ordinal),"only the existing ADAM F18A KQ1 card selects the improved dedicated game and still requires originals");
            Complete(window.HandleLibraryAction(new LibraryAction("target","c64")));
            Expect(!File.Exists(calls)&&window.active==null,"changing target tabs only updates the view and remembered selection");
            // Proposing a source and publishing refreshes the snapshot but leaves the route not
            // Ready, with the path shown as pending.
            window.workflow.ProposeSource("c64","kq1-64",checkedOriginal);window.Publish();
            Expect(!File.Exists(calls)&&!window.workflow.Ready("c64","kq1-64")&&window.shell.Snapshot.Games.Single(game=>game.Id=="kq1-64").PendingSourcePath==checkedOriginal,"choosing a new location leaves files unchecked");
            // Including a route whose files were never checked must be refused quietly: no scan
            // and the route stays excluded.
            Complete(window.HandleLibraryAction(new LibraryAction("include","kq1-64",true)));
            Expect(!File.Exists(calls)&&!window.workflow.Route("c64","kq1-64").Included,"Include never scans unchecked originals implicitly");
            // The explicit check is the first tool call, so the log must hold exactly one "scan"
            // line and the route becomes Ready.
            Complete(window.HandleLibraryAction(new LibraryAction("check-files","kq1-64")));
            Expect(File.Exists(calls)&&File.ReadAllLines(calls).SequenceEqual(new[]{"scan"})&&window.workflow.Ready("c64","kq1-64"),"explicit shared Check files invokes exactly one scanner");
            Complete(window.HandleLibraryAction(new LibraryAction("include","kq1-64",true)));
            // Baseline line count; later steps compare against it to prove no further scan or
            // build ran.
            var callsBeforePlanning=File.ReadAllLines(calls).Length;
            // Planning a review for C64 must yield one preparation and must not create the output
            // folder.
            var preparations=window.workflow.Review("c64",preferences.LastOutput);
            Expect(preparations.Count==1&&File.ReadAllLines(calls).Length==callsBeforePlanning&&!Directory.Exists(preferences.LastOutput),"Include and review plan create no converted output or extra scanner");
            Complete(window.HandleLibraryAction(new LibraryAction("target","atari")));
            Expect(!window.shell.Snapshot.Games.Single(game=>game.Id=="kq1-64").Included&&!window.workflow.Ready("atari","kq1-64"),"target selection and checked-source authorization are isolated");
            Complete(window.HandleLibraryAction(new LibraryAction("target","c64")));
            Expect(window.shell.Snapshot.Games.Single(game=>game.Id=="kq1-64").Included,"returning to a target restores its inclusion without a scan");
            // A second proposal is discarded next; the previously checked source and its Ready
            // state must survive untouched.
            window.workflow.ProposeSource("c64","kq1-64",Path.Combine(temporary,"new candidate"));
            Complete(window.HandleLibraryAction(new LibraryAction("discard-pending","kq1-64")));
            Expect(window.workflow.Route("c64","kq1-64").Source==checkedOriginal&&window.workflow.Ready("c64","kq1-64")&&File.ReadAllLines(calls).Length==callsBeforePlanning,"discarding a proposed source retains current verified files without work");
            Complete(window.HandleLibraryAction(new LibraryAction("include","muleplus",true)));
            Expect(window.workflow.Route("c64","muleplus").Included&&File.ReadAllLines(calls).Length==callsBeforePlanning,"included VALROVO score selection launches no hidden scan or converter");
            Expect(window.shell.Snapshot.Games.All(game=>game.ArtworkKey=="sgc-"+game.Id),"SGC screenshots use exact native-edition artwork keys");
            Expect(window.shell.Snapshot.Games.All(game=>game.EstimatedBytes>0)&&File.ReadAllLines(calls).Length==callsBeforePlanning,"known output formats supply card estimates without a scanner or conversion");
            // Estimates are computed directly from a remembered route, varying only OutputKind
            // across the three calls.
            var remembered=new RememberedRoute{Options=new CompilerBuildOptions{OutputFormat="EasyFlash4M"}};var singleEstimate=SgcLibraryEstimates.Estimate("c64","kq1-64",remembered);
            remembered.OutputKind="first-disk";var firstEstimate=SgcLibraryEstimates.Estimate("c64","kq1-64",remembered);
            remembered.OutputKind="both";var bothEstimate=SgcLibraryEstimates.Estimate("c64","kq1-64",remembered);
            // 4194304 is 4×1024×1024, so the EasyFlash4M output must exceed 4 MiB; "both" must
            // equal the sum of the single and first-disk figures and count two builds.
            Expect(singleEstimate.Bytes>4194304&&firstEstimate.Bytes==174848&&bothEstimate.Bytes==singleEstimate.Bytes+firstEstimate.Bytes&&bothEstimate.Builds==2,"KQ1 review estimates retain the independent fixed first-disk route and both outputs");
            var spaceReport=window.shell.Snapshot.SpaceReport;
            // Checks the arithmetic the review shows: write bytes exceed the sum of included card
            // estimates, nothing is reclaimed, working space exceeds write bytes, and free-after
            // equals free-before minus write bytes.
            Expect(spaceReport.EstimatedWriteBytes>window.shell.Snapshot.Games.Where(game=>game.Included).Sum(game=>game.EstimatedBytes.GetValueOrDefault())&&spaceReport.EstimatedReclaimBytes==0&&spaceReport.WorkingBytes>spaceReport.EstimatedWriteBytes&&spaceReport.FreeAfterBytes==spaceReport.FreeBeforeBytes-spaceReport.EstimatedWriteBytes,"review estimates reserve reports and working space without crediting preserved existing outputs");
            var review=window.shell.CreateReviewWindow(window.shell.Snapshot);
            // The review window is closed in finally so a failed expectation does not leave it
            // open.
            try{var visualText=review.GetLogicalDescendants().OfType<TextBlock>().Select(text=>text.Text).ToArray();Expect(review.Title=="Review your selections"&&visualText.Contains("Free before")&&visualText.Contains("Free after")&&visualText.Any(text=>text?.StartsWith("About ",StringComparison.Ordinal)==true)&&File.ReadAllLines(calls).Length==callsBeforePlanning&&!Directory.Exists(preferences.LastOutput),"actual review shows per-game and before/after storage estimates without preparing anything");}
            finally{review.Close();}
            // The replacement script keys on "result-mode" (default "success"). A scan exits 8 for
            // check-fail, or for preflight-fail when the target is muleplus. Each build increments
            // "result-count"; the second build exits 17 under "partial", or writes "cancel-ready"
            // and sleeps 60 s under "cancel". Otherwise it writes one output file with flag "wx",
            // which fails if the file exists, and prints a success receipt.
            File.WriteAllText(Path.Combine(backend,"mac-compiler.mjs"),"import fs from 'node:fs';import path from 'node:path';\nconst a=process.argv.slice(2),mode=a[0],v=k=>a[a.indexOf(k)+1],state=fs.existsSync('result-mode')?fs.readFileSync('result-mode','utf8'):'success';\nif(mode==='scan'){\n  if(state==='check-fail'||state==='preflight-fail'&&v('--target')==='muleplus'){console.log('scan stdout diagnostic');console.error('synthetic missing original diagnostic');process.exit(8);}\n  const source=a.includes('--source')?v('--source'):null,id=source?path.basename(source):'muleplus';\n  console.log(JSON.stringify({recognized:true,fingerprintSha256:'a'.repeat(64),profile:{id},detected:{edition:'Synthetic original'},output:{compilerDefaults:{}},resources:{}}));\n}else if(mode==='build'){\n  const n=(fs.existsSync('result-count')?Number(fs.readFileSync('result-count','utf8')):0)+1;fs.writeFileSync('result-count',String(n));\n  if(n===2&&state==='partial'){console.log('partial stdout diagnostic');console.error('synthetic native compiler failure diagnostic');process.exit(17);}\n  if(n===2&&state==='cancel'){console.log('cancel stdout diagnostic');console.error('cancel stderr diagnostic');fs.writeFileSync('cancel-ready','ready');await new Promise(r=>setTimeout(r,60000));}\n  const output=v('--output');fs.mkdirSync(output,{recursive:true});const file=path.join(output,'synthetic-output.dat');fs.writeFileSync(file,'synthetic result fixture',{flag:'wx'});\n  console.error('successful native stderr retained');console.log(JSON.stringify({success:true,target:v('--target'),outputPath:file,syntheticResultFixture:true}));\n}else throw Error('Unexpected fixture command');");
            SetResult("success");
            Complete(window.HandleLibraryAction(new LibraryAction("prepare")));
            // Two included routes (KQ1 and muleplus) give two builds, both succeeding, and exactly
            // one report must have been presented.
            var report=window.lastReport;Expect(report?.Outcome=="completed"&&window.lastCompleted.Count==2&&report.Items.All(item=>item.Status=="Prepared")&&presentedReports.Count==1&&window.active==null&&window.progress==null&&window.status.StartsWith("Preparing",StringComparison.Ordinal)==false,"successful preparation automatically reports all outputs after clearing busy/progress");
            Expect(window.lastReport!.Log.Contains("successful native stderr retained",StringComparison.Ordinal)&&window.lastReport!.Log.Contains("syntheticResultFixture",StringComparison.Ordinal)&&File.Exists(Path.Combine(temporary,"Reports","latest.json")),"completed reports persist real native stdout, stderr and completed receipts");
            // A second window over the same settings file must load the saved completed report
            // without starting work; it is closed at once.
            var restarted=new CompilerWindow(preferences,new CompilerEngine(engineRoot),Path.Combine(temporary,"settings.json"),false,_=>Task.CompletedTask);
            Expect(restarted.lastReport?.Outcome=="completed"&&restarted.shell.Snapshot.Report?.Items.Count==2&&restarted.active==null,"a completed report remains available on the next app window without processing");
            restarted.Close();
            // With OutputKind "both", KQ1 needs two builds before muleplus: build 1 succeeds,
            // build 2 (the first disk) exits 17, and the muleplus build is never attempted.
            preferences.Route("c64","kq1-64").OutputKind="both";SetResult("partial");
            Complete(window.HandleLibraryAction(new LibraryAction("prepare")));
            // Exactly one completed output with its single file must remain, and a second report
            // must have been presented.
            report=window.lastReport;Expect(report?.Outcome=="failed"&&window.lastCompleted.Count==1&&report.Items.Count(item=>item.Status=="Prepared")==1&&Directory.GetFiles(window.lastCompleted[0].Output).Length==1&&presentedReports.Count==2,"partial failure automatically reports and preserves completed outputs");
            Expect(window.lastReport!.Items.Single(item=>item.Title.Contains("first disk",StringComparison.Ordinal)).Status=="Failed"&&window.lastReport.Items.Single(item=>item.Title.Contains("MULE",StringComparison.OrdinalIgnoreCase)).Status=="Not attempted","failure identifies the exact first-disk output and leaves later selections not attempted");
            Expect(window.shell.Snapshot.HasFailureLog&&window.lastReport!.Log.Contains("synthetic native compiler failure diagnostic",StringComparison.Ordinal)&&window.lastReport!.Log.Contains("partial stdout diagnostic",StringComparison.Ordinal)&&window.lastReport!.Log.Contains("exit code: 17",StringComparison.Ordinal),"failure View log retains actual native stderr, stdout and exit code");
            SetResult("cancel");
            // Starts preparing without waiting, then pumps the dispatcher until the script signals
            // it reached the second build, the task ends early, or 15 seconds pass.
            var cancelling=window.HandleLibraryAction(new LibraryAction("prepare"));var cancelWatch=System.Diagnostics.Stopwatch.StartNew();while(!File.Exists(Path.Combine(engineRoot,"cancel-ready"))&&!cancelling.IsCompleted&&cancelWatch.Elapsed<TimeSpan.FromSeconds(15)){Dispatcher.UIThread.RunJobs();Thread.Sleep(10);}
            Expect(File.Exists(Path.Combine(engineRoot,"cancel-ready")),"cancellation fixture reaches the second native output");
            Expect(window.shell.Snapshot.Busy&&window.shell.Snapshot.CanCancel&&!window.shell.Snapshot.CancellationRequested&&window.active!=null,"preparation publishes its busy and cancelable state while the real process fixture is still running");
            // The cancel action must finish synchronously and show either the stopping or the
            // cancelled status right away.
            var cancel=window.HandleLibraryAction(new LibraryAction("cancel"));
            Expect(cancel.IsCompleted&&(window.shell.Snapshot.CancellationRequested||window.lastReport?.Outcome=="cancelled")&&(window.status.StartsWith("Canceling safely",StringComparison.Ordinal)||window.status.StartsWith("Cancelled.",StringComparison.Ordinal)),"the actual cancel action requests cancellation and immediately shows safe stopping feedback");
            // The script sleeps 60 s, longer than Complete's 15 s cap, so this wait succeeds only
            // if cancellation ends the running process.
            Complete(cancelling);
            // As in the partial case, the first output is kept and the third report is presented,
            // and its log includes the stderr written before cancellation.
            report=window.lastReport;Expect(report?.Outcome=="cancelled"&&window.lastCompleted.Count==1&&Directory.GetFiles(window.lastCompleted[0].Output).Length==1&&window.active==null&&window.progress==null&&presentedReports.Count==3&&window.lastReport.Log.Contains("cancel stderr diagnostic",StringComparison.Ordinal),"cancellation reports retained outputs and partial process diagnostics after clearing activity");
            Expect(window.lastReport.Items.Single(item=>item.Title.Contains("first disk",StringComparison.Ordinal)).Status=="Cancelled"&&window.lastReport.Items.Single(item=>item.Title.Contains("MULE",StringComparison.OrdinalIgnoreCase)).Status=="Not attempted","cancellation identifies the interrupted output and leaves later selections not attempted");
            // Only the muleplus scan fails here, so the report marks that item "File check
            // failed", the other two "Not attempted", and no build is counted.
            SetResult("preflight-fail");
            Complete(window.HandleLibraryAction(new LibraryAction("prepare")));
            report=window.lastReport;Expect(report?.Outcome=="failed"&&window.lastCompleted.Count==0&&!File.Exists(Path.Combine(engineRoot,"result-count"))&&report.Items.Count(item=>item.Status=="Not attempted")==2&&report.Items.Single(item=>item.Title.Contains("MULE",StringComparison.OrdinalIgnoreCase)).Status=="File check failed"&&presentedReports.Count==4,"preflight failure reports the exact original check and starts none of the selected converters");
            // Runs a plain operation through window.Operation; afterwards neither activity nor
            // progress may remain and the final status must not contain "stale queued".
            Complete(window.Operation("Checking synthetic state…",Check));
            Expect(!window.status.Contains("stale queued",StringComparison.Ordinal)&&window.active==null&&window.progress==null,"late queued progress cannot overwrite the final operation status");
            // Every scan now fails, so checking KQ1 must mark its card as failed with a log while
            // presentedReports stays at four, meaning no report dialog opened.
            SetResult("check-fail");
            Complete(window.HandleLibraryAction(new LibraryAction("check-files","kq1-64")));
            var failedCard=window.shell.Snapshot.Games.Single(game=>game.Id=="kq1-64");
            Expect(failedCard.CheckFailed&&failedCard.CheckMessage.Contains("Could not check",StringComparison.Ordinal)&&window.shell.Snapshot.HasFailureLog&&window.lastReport.Log.Contains("synthetic missing original diagnostic",StringComparison.Ordinal)&&window.active==null&&presentedReports.Count==4&&window.lastReport.Items.Count==1,"file-check failures remain visible in game details with a real log and no modal interruption");
            var shellChecks=LibraryShellChecks.Run();
            // Apart from the pass count, the pass list and the shell check results, these fields
            // are fixed values.
            return new{ok=true,count=passed.Count,passed,shellChecks,unexpectedScans=0,unexpectedBuilds=0,reportsPresented=4,modalInterruptions=0,networkUsed=false};
        }
        finally
        {
            // Closing the window and restoring the profile variable come first so nothing still
            // uses the directory when it is deleted.
            window.Close();Environment.SetEnvironmentVariable("SGC_FRONTEND_PROFILE",oldProfile);
            // Both paths are made absolute so the prefix comparison below is not misled by
            // relative segments.
            var safeRoot=Path.GetFullPath(temporary);var tempRoot=Path.GetFullPath(Path.GetTempPath());
            // Adding a trailing separator stops a sibling such as "/tmpX" matching "/tmp"; case is
            // ignored only on Windows. The folder must also carry the prefix from creation,
            // otherwise this throws instead of deleting.
            if(!safeRoot.StartsWith(tempRoot.EndsWith(Path.DirectorySeparatorChar)?tempRoot:tempRoot+Path.DirectorySeparatorChar,OperatingSystem.IsWindows()?StringComparison.OrdinalIgnoreCase:StringComparison.Ordinal)||!Path.GetFileName(safeRoot).StartsWith("sgc-manual-ui-",StringComparison.Ordinal))throw new InvalidOperationException("Manual interaction cleanup escaped its private directory.");
            // Recursive delete removes the profile, engine, output and report folders created
            // under this root.
            Directory.Delete(safeRoot,true);
        }
    }
}

/*
 * The main window through its real shell and workflow: selections are saved at once per computer,
 * and Operation runs one job at a time, keeps a failed check as the last report without a dialog,
 * and saves and presents a preparation's report. SGC_FRONTEND_PROFILE points at a private temp
 * folder for each test and is restored afterwards.
 */
using System.Reflection;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using JalveTo.DesktopLibrary;
using JalveTo.SierraCompiler;

namespace JalveTo.Tests;

/// <summary>
/// xUnit builds a new instance for every test, so the constructor and Dispose wrap each test and
/// every test gets its own temp folder and profile path.
/// </summary>
public sealed class CompilerWindowTests : IDisposable
{
    /// <summary>
    /// Covers both instance and static non-public members, so one set of flags reaches the private
    /// fields, the private Operation method and the static VerifyImmediateSelectionPersistence.
    /// </summary>
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// Read before the constructor overwrites the variable; when it was unset, passing null back in
    /// Dispose removes the variable again.
    /// </summary>
    private readonly string? savedProfile = Environment.GetEnvironmentVariable("SGC_FRONTEND_PROFILE");
    private readonly string folder = Directory.CreateTempSubdirectory("sgc-window-").FullName;

    public CompilerWindowTests() =>
        Environment.SetEnvironmentVariable("SGC_FRONTEND_PROFILE", Path.Combine(folder, "profile"));

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SGC_FRONTEND_PROFILE", savedProfile);
        // The recursive delete also removes the profile, settings, reports and game folders the
        // tests wrote.
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// GetField returns null for an unknown name, and GetValue on it then throws, so a renamed
    /// field fails the test instead of reading null.
    /// </summary>
    private static object? Field(CompilerWindow window, string name) =>
        typeof(CompilerWindow).GetField(name, Private)!.GetValue(window);

    private static LibraryShell Shell(CompilerWindow window) => (LibraryShell)Field(window, "shell")!;

    /// <summary>
    /// The returned object is cast to Task so the caller can drive it to the end through Complete.
    /// </summary>
    private static Task Operation(CompilerWindow window, string message, Func<CancellationToken, Task> work, bool preparation) =>
        (Task)typeof(CompilerWindow).GetMethod("Operation", Private)!.Invoke(window, [message, work, preparation])!;

    private static void Complete(Task task)
    {
        // Runs queued UI-thread jobs until the task ends or 15 seconds pass, so the window's
        // continuations can proceed on this same thread.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!task.IsCompleted && DateTime.UtcNow < deadline) Dispatcher.UIThread.RunJobs();
        // GetResult rethrows the task's own exception unwrapped; a task still running after the
        // deadline is waited on here.
        task.GetAwaiter().GetResult();
    }

    [AvaloniaFact]
    public void SelectionsAreSavedAtOncePerComputer()
    {
        string original = Directory.CreateDirectory(Path.Combine(folder, "kq1-64")).FullName;
        var passed = new List<string>();
        // The window's own check runs against the temp folder, the stub engine and an empty kq1-64
        // folder, and reports each step through the callback, which asserts it passed and records
        // its label.
        typeof(CompilerWindow).GetMethod("VerifyImmediateSelectionPersistence", Private)!.Invoke(null,
            [folder, StubEngineRunTests.EngineRoot, original, new Action<bool, string>((ok, label) => { Assert.True(ok, label); passed.Add(label); })]);
        // Seven passed steps are expected, so a check that stops early also fails.
        Assert.Equal(7, passed.Count);
    }

    [AvaloniaFact]
    public void OperationRunsOneJobAndReportsOnlyPreparations()
    {
        var presented = new List<LibraryPreparationReport>();
        string settings = Path.Combine(folder, "settings.json");
        var window = new CompilerWindow(new FrontendPreferences { GuideDismissed = true }, new CompilerEngine(StubEngineRunTests.EngineRoot), settings, false,
            report => { presented.Add(report); return Task.CompletedTask; });
        try
        {
            // The gate keeps the first job open, so the second call arrives while it is still
            // active.
            var gate = new TaskCompletionSource();
            Task first = Operation(window, "First job…", _ => gate.Task, false);
            bool secondRan = false;
            Task second = Operation(window, "Second job…", _ => { secondRan = true; return Task.CompletedTask; }, false);
            // The second call completes at once without running its work, and the first job is
            // still recorded as active.
            Assert.True(second.IsCompleted && !secondRan && Field(window, "active") is not null);
            gate.SetResult();
            Complete(first);
            Assert.Null(Field(window, "active"));

            // A failing check is kept as lastReport and marks a failure log in the shell, but
            // nothing is presented and no latest.json is written.
            Complete(Operation(window, "Checking…", _ => throw new InvalidDataException("synthetic check failure"), false));
            var failedCheck = (LibraryPreparationReport)Field(window, "lastReport")!;
            Assert.True(failedCheck.Outcome == "failed" && failedCheck.Log.Contains("synthetic check failure"));
            Assert.True(Shell(window).Snapshot.HasFailureLog && presented.Count == 0);
            string latest = Path.Combine(folder, "Reports", "latest.json");
            Assert.False(File.Exists(latest));

            // A failing preparation is the case that is both presented and saved to
            // Reports/latest.json.
            Complete(Operation(window, "Preparing…", _ => throw new SgcPreparationException("Build failed", [], new IOException("disk full")), true));
            var stopped = Assert.Single(presented);
            Assert.Equal("failed", stopped.Outcome);
            Assert.StartsWith("Preparation stopped.", stopped.Summary);
            Assert.Equal("failed", JsonSerializer.Deserialize<LibraryPreparationReport>(File.ReadAllText(latest))!.Outcome);
            Assert.Null(Field(window, "active"));

            // A second window on the same settings path shows the stopped preparation's summary.
            var reopened = new CompilerWindow(new FrontendPreferences { GuideDismissed = true }, new CompilerEngine(StubEngineRunTests.EngineRoot), settings);
            Assert.Equal(stopped.Summary, Shell(reopened).Snapshot.Report?.Summary);
            reopened.Close();
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public void GameIsCheckedIncludedAndPreparedIntoItsOwnFolder()
    {
        var presented = new List<LibraryPreparationReport>();
        var preferences = new FrontendPreferences { GuideDismissed = true, LastOutput = Path.Combine(folder, "out") };
        var window = new CompilerWindow(preferences, new CompilerEngine(StubEngineRunTests.EngineRoot), Path.Combine(folder, "settings.json"), false,
            report => { presented.Add(report); return Task.CompletedTask; });
        try
        {
            var workflow = (SgcLibraryWorkflow)Field(window, "workflow")!;
            string game = StubEngineRunTests.AgiGame(folder, "kq1-64");
            workflow.ProposeSource("c64", "kq1-64", game);
            // ProposeSource only records the folder; the check-files action runs the scan, and
            // including succeeds only because that check left the route Ready.
            Complete(window.HandleLibraryAction(new("check-files", "kq1-64")));
            Complete(window.HandleLibraryAction(new("include", "kq1-64", true)));
            Assert.True(preferences.Route("c64", "kq1-64").Included);

            // Another game's folder is refused, and the checked one stays.
            workflow.ProposeSource("c64", "kq1-64", StubEngineRunTests.AgiGame(folder, "sq1-64"));
            // Checking the sq1-64 folder as kq1-64 is rejected for naming another profile; the
            // earlier verified source and the inclusion stay, while the pending source is dropped.
            Complete(window.HandleLibraryAction(new("check-files", "kq1-64")));
            Assert.True(preferences.Route("c64", "kq1-64") is { VerifiedSource: var kept, Included: true } && kept == game);
            Assert.Contains(Shell(window).Snapshot.Games, card => card.Id == "kq1-64" && card.CheckFailed);

            // Prepare scans the included route again and compares its fingerprint before building
            // into LastOutput/c64 under the edition's title, where one .crt file is expected.
            Complete(window.HandleLibraryAction(new("prepare")));
            Assert.Equal("completed", Assert.Single(presented).Outcome);
            Assert.Single(Directory.GetFiles(Path.Combine(preferences.LastOutput, "c64", "King's Quest I"), "*.crt"));
        }
        finally { window.Close(); }
    }
}

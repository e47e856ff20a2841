/*
 * The Help menu's About text and the address of the bug report form that "Report Bug…" hands to
 * the browser.
 */
namespace JalveTo.SierraCompiler;

internal static class FrontendHelp
{
    internal const string BugReportUrl = "https://jalveto.com/sierra-game-compiler/report-bug";

    /// <summary>
    /// The app's name and version, the compiler engine folder in use (or that none is chosen yet)
    /// and the licences of the software that ships with the app.
    /// </summary>
    internal static string About(CompilerEngine? engine) =>
        "Sierra Game Compiler " + FrontendUpdateService.CurrentVersion + "\n\n" +
        (engine is null
            ? "Compiler engine folder: none chosen yet. Choose one from Help → Choose compiler engine folder…"
            : "Compiler engine folder: " + engine.Root) + "\n\n" +
        "Included software and licences\n\n" +
        "• .NET — MIT License\n" +
        "• Avalonia — MIT License\n" +
        "• LTRData.DiscUtils — MIT License\n" +
        "• Node.js, which runs the compiler engine — MIT License";
}

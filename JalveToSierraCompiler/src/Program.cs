/*
 * Starts the app. A --render-preview line renders one screenshot and exits, a --build line builds
 * one output from the command line through the compiler engine, and anything else opens the
 * desktop window with the classic desktop lifetime.
 */
using System.Text.Json;
using Avalonia;

namespace JalveTo.SierraCompiler;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--render-preview")
            try { return CompilerWindow.RenderPreview(args); }
            catch (ArgumentException error) { Console.Error.WriteLine(error.Message); return 1; }
        if (args.Length > 0 && args[0] == "--build")
            return BuildAsync(args).GetAwaiter().GetResult();
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    internal static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();

    /// <summary>
    /// Reads "--build --target T --output O [--source S]". The source may be left out only for the
    /// MULE targets, which can build from their included score.
    /// </summary>
    internal static (string Target, string? Source, string Output) ParseBuildArguments(string[] args)
    {
        if (args.Length == 0 || args[0] != "--build")
            throw new ArgumentException("Use --build --target TARGET --output FOLDER [--source ORIGINALS].");
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        for (int index = 1; index < args.Length; index += 2)
        {
            if (args[index] is not ("--target" or "--output" or "--source"))
                throw new ArgumentException("Unknown build option: " + args[index]);
            if (index + 1 >= args.Length || args[index + 1].StartsWith("--", StringComparison.Ordinal))
                throw new ArgumentException(args[index] + " needs a value.");
            if (!values.TryAdd(args[index], args[index + 1]))
                throw new ArgumentException(args[index] + " is given more than once.");
        }
        if (!values.TryGetValue("--target", out string? target))
            throw new ArgumentException("Choose a target with --target.");
        CompilerEngine.ValidateTarget(target);
        if (!values.TryGetValue("--output", out string? output))
            throw new ArgumentException("Choose an output folder with --output.");
        string? source = values.GetValueOrDefault("--source");
        if (source is null && !MulePlusNativeRoutes.IsMuleTarget(target))
            throw new ArgumentException("Choose your original game files with --source.");
        return (target, source, output);
    }

    /// <summary>
    /// Checks the source to learn its fingerprint, then builds with the default options and prints
    /// the engine's result.
    /// </summary>
    private static async Task<int> BuildAsync(string[] args)
    {
        try
        {
            var (target, source, output) = ParseBuildArguments(args);
            var engine = new CompilerEngine();
            string fingerprint;
            using (JsonDocument scan = await engine.ScanAsync(target, source, CancellationToken.None))
                fingerprint = scan.RootElement.GetProperty("fingerprintSha256").GetString() ?? "";
            using JsonDocument result = await engine.BuildAsync(target, source, output, fingerprint, new CompilerBuildOptions(), CancellationToken.None);
            Console.WriteLine(result.RootElement.GetRawText());
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }
}

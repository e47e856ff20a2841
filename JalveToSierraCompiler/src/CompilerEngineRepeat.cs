/*
 * Runs an external Node.js compiler engine as a child process to scan a game folder or build
 * output for a target, and returns the engine's standard output parsed as a JsonDocument. The
 * engine root is resolved once in the constructor. Whether a bundled bridge script exists under
 * that root decides which node executable and entry script are launched. The scan and build
 * methods validate their inputs, assemble command-line arguments and hand them to RunAsync.
 * RunAsync starts the process, logs the command and output, kills the process on cancellation, and
 * turns a failed or malformed result into an exception.
 */
using System.Diagnostics;
using System.Text.Json;

namespace JalveTo.SierraCompiler;

internal sealed class CompilerEngine
{
    internal string Root { get; }
    internal Action<string>? Log { get; set; }

    private static string BundledBridge => OperatingSystem.IsWindows() ? "desktop-compiler.jsc" : "mac-compiler.jsc";

    /// <summary>
    /// Checks the disk on every access, so each read in RunAsync looks at the files again.
    /// </summary>
    internal bool IsBundled => File.Exists(Path.Combine(Root, "host", BundledBridge));

    internal CompilerEngine(string? root = null) => Root = Resolve(root);

    /// <summary>
    /// Picks the root in this order: the explicit argument, then the packaged resources folder,
    /// then AGI64_ENGINE_ROOT, then a search of parent folders. It throws if none of these
    /// succeeds.
    /// </summary>
    private static string Resolve(string? root)
    {
        if (!string.IsNullOrWhiteSpace(root))
        {
            // An explicit root is only made absolute; nothing checks that it exists.
            return Path.GetFullPath(root);
        }

        // On Windows this is Engine beside the executable; elsewhere it is ../Resources/engine
        // relative to the base directory.
        var resources = OperatingSystem.IsWindows()
            ? Path.Combine(AppContext.BaseDirectory, "Engine")
            : Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Resources", "engine"));
        if (File.Exists(Path.Combine(resources, "host", BundledBridge)))
        {
            return resources;
        }

        var configured = Environment.GetEnvironmentVariable("AGI64_ENGINE_ROOT");
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return Path.GetFullPath(configured);
        }

        var seeds = new[] { AppContext.BaseDirectory, Environment.CurrentDirectory };
        foreach (var seed in seeds)
        {
            // Walks upward until Parent is null. From /a/b/bin it checks /a/b/bin, then /a/b, then
            // /a, then /. The base directory is searched before the current directory.
            for (var directory = new DirectoryInfo(seed); directory is not null; directory = directory.Parent)
            {
                if (File.Exists(Path.Combine(directory.FullName, "Platforms", "Shared", "host", "compiler-scan.mjs")))
                {
                    return directory.FullName;
                }
            }
        }

        throw new DirectoryNotFoundException("Choose the maintained compiler engine folder for this development build.");
    }

    internal static void ValidateTarget(string target)
    {
        // Accepts the fixed list plus anything MulePlusNativeRoutes.IsNativeTarget accepts.
        if (target is not ("c64" or "floppy" or "atari" or "msx2" or "adam" or "ti99"
                or "adam-f18a" or "another-world" or "sidewinder" or "muleplus"
                or "c128-native" or "monkey-native-atari")
            && !MulePlusNativeRoutes.IsNativeTarget(target))
        {
            throw new ArgumentException("Choose a supported target.");
        }
    }

    internal async Task<JsonDocument> ScanAsync(string target, string source, CancellationToken cancellationToken)
    {
        ValidateTarget(target);
        var arguments = new List<string> { "scan", "--target", target };
        // An empty source is allowed only for mule targets, so those scans run without --source.
        if (!string.IsNullOrWhiteSpace(source))
        {
            arguments.AddRange(["--source", Path.GetFullPath(source)]);
        }
        else if (!MulePlusNativeRoutes.IsMuleTarget(target))
        {
            throw new ArgumentException("Select your original game folder.");
        }
        return await RunAsync(arguments.ToArray(), cancellationToken);
    }

    internal Task<JsonDocument> ScanAsync(string source, CancellationToken cancellationToken) =>
        ScanAsync("c64", source, cancellationToken);

    internal async Task<JsonDocument> BuildAsync(string target, string source, string output, string fingerprint, CompilerBuildOptions options, CancellationToken cancellationToken)
    {
        ValidateTarget(target);
        // The source is checked before the output, so when both are missing the game-folder
        // message is reported.
        if (!MulePlusNativeRoutes.IsMuleTarget(target) && string.IsNullOrWhiteSpace(source))
        {
            throw new ArgumentException("Select your original game folder.");
        }
        if (string.IsNullOrWhiteSpace(output))
        {
            throw new ArgumentException("Select an output folder.");
        }
        // Each build gets a new work folder under application support, named by a GUID without
        // hyphens. It is created before the engine starts and is not removed here.
        var work = Path.Combine(FrontendPreferences.ApplicationSupport, "Work", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        // The options travel as a single JSON argument serialized with
        // FrontendPreferences.JsonOptions.
        var arguments = new List<string>
        {
            "build", "--target", target, "--output", Path.GetFullPath(output), "--fingerprint", fingerprint,
            "--work", work, "--options-json", JsonSerializer.Serialize(options, FrontendPreferences.JsonOptions)
        };
        if (!string.IsNullOrWhiteSpace(source))
        {
            arguments.AddRange(["--source", Path.GetFullPath(source)]);
        }
        else if (!MulePlusNativeRoutes.IsMuleTarget(target))
        {
            throw new ArgumentException("Select your original game folder.");
        }
        return await RunAsync(arguments.ToArray(), cancellationToken);
    }

    internal Task<JsonDocument> BuildC64Async(string source, string output, string fingerprint, CancellationToken cancellationToken) =>
        BuildAsync("c64", source, output, fingerprint, new CompilerBuildOptions(), cancellationToken);

    private async Task<JsonDocument> RunAsync(string[] arguments, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The bundled layout uses its own node from tools/node. Otherwise SGC_NODE_PATH is used,
        // or "node" resolved from PATH.
        var node = IsBundled ? Path.Combine(Root, "tools", "node", OperatingSystem.IsWindows() ? "node.exe" : "node")
            : Environment.GetEnvironmentVariable("SGC_NODE_PATH") ?? "node";
        var startInfo = new ProcessStartInfo(node)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Root
        };
        // Blanking these keeps the user's Node settings from changing how the child engine loads
        // modules.
        startInfo.Environment["NODE_OPTIONS"] = "";
        startInfo.Environment["NODE_PATH"] = "";
        if (IsBundled)
        {
            // -r preloads bytecode-loader.cjs so it is in place before the bridge script runs.
            startInfo.ArgumentList.Add("-r");
            startInfo.ArgumentList.Add(Path.Combine(Root, "tools", "compiler", "bytecode-loader.cjs"));
            startInfo.ArgumentList.Add(Path.Combine(Root, "host", BundledBridge));
        }
        else
        {
            startInfo.ArgumentList.Add(Path.Combine(Root, "Platforms", "Mac", "GameCompiler", "Backend", "mac-compiler.mjs"));
        }
        // Caller arguments come after the script path so the script receives them.
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }
        // Each argument is JSON-quoted only in the log, so spaces and empty values stay visible.
        Log?.Invoke("Compiler command: " + node + " " + string.Join(" ", startInfo.ArgumentList.Select(argument => JsonSerializer.Serialize(argument))) + "\nWorking folder: " + Root);
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Could not start the compiler engine.");
        // On cancellation the whole process tree is killed. The listed exceptions, which can occur
        // if the process is already gone, are ignored.
        using var cancellation = cancellationToken.Register(() =>
        {
            try { if (!process.HasExited) { process.Kill(entireProcessTree: true); } }
            catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        });
        // Both streams are read at once before waiting, so the child cannot stall on a full output
        // pipe.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        try { await process.WaitForExitAsync(cancellationToken); }
        catch (OperationCanceledException)
        {
            // After a kill, the method waits for the real exit so the pending reads finish and the
            // log holds all output before the cancellation is rethrown.
            await process.WaitForExitAsync(CancellationToken.None);
            Log?.Invoke("Compiler canceled.\nStandard output:\n" + await output + "\nStandard error:\n" + await error);
            throw;
        }
        var standardOutput = await output;
        var standardError = await error;
        Log?.Invoke($"Compiler exit code: {process.ExitCode}\nStandard output:\n{standardOutput}\nStandard error:\n{standardError}");
        // A cancellation that arrives after the process exits still throws here, before any result
        // is parsed.
        cancellationToken.ThrowIfCancellationRequested();
        if (process.ExitCode != 0)
        {
            // The error message prefers standard error and falls back to standard output when
            // standard error is blank.
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(standardError) ? standardOutput : standardError);
        }
        if (string.IsNullOrWhiteSpace(standardOutput))
        {
            throw new InvalidOperationException("The compiler engine stopped without returning a file-check or preparation result. View the activity log for the command and engine details." + (string.IsNullOrWhiteSpace(standardError) ? "" : "\n" + standardError.Trim()));
        }
        JsonDocument document;
        try { document = JsonDocument.Parse(standardOutput); }
        catch (JsonException exception) { throw new InvalidDataException("The compiler engine returned an unreadable result. View the activity log for the command and engine details." + (string.IsNullOrWhiteSpace(standardError) ? "" : "\n" + standardError.Trim()), exception); }
        // Only a JSON object counts as a result; other documents are disposed before the throw,
        // and the caller owns and must dispose the returned one.
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            document.Dispose();
            throw new InvalidDataException("The compiler engine returned an incomplete result. View the activity log for the command and engine details.");
        }
        return document;
    }
}

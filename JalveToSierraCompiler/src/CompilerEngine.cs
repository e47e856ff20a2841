/*
 * Finds the compiler engine folder, checks the requested target, and turns scan and build requests
 * into command lines for a separate node process whose standard output must be one JSON object.
 * Scans and builds follow the same path: target check, then a local asset-locked route for one
 * target that skips the process, then optional staging of archive or disk-image media, then
 * RunAsync. Root is fixed at construction, and every engine path is built from it. Bundled c64
 * results get extra handling: scan defaults for two fingerprinted profiles, and keyboard FIFO
 * finalization after builds.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using JalveTo.GameFiles;

namespace JalveTo.SierraCompiler;

internal sealed class CompilerEngine
{
    internal string Root { get; }
    internal Action<string>? Log { get; set; }
    private static string BundledBridge
        => OperatingSystem.IsWindows() ? "desktop-compiler.jsc" : "mac-compiler.jsc";
    /// <summary>
    /// This is checked against the disk on every read. Adding or removing the bridge file while the
    /// app runs changes which interpreter and entry script RunAsync uses.
    /// </summary>
    internal bool IsBundled => File.Exists(Path.Combine(Root, "host", BundledBridge));
    internal CompilerEngine(string? root = null)
    {
        Root = Resolve(root);
    }

    /// <summary>
    /// Lookup order is an explicit root, then the packaged engine folder if it holds the bridge,
    /// then AGI64_ENGINE_ROOT, then the first ancestor folder holding compiler-scan.mjs. The
    /// explicit and environment paths are not checked for contents, so a wrong folder only shows up
    /// once the process starts.
    /// </summary>
    private static string Resolve(string? root)
    {
        if (!string.IsNullOrWhiteSpace(root))
        {
            return Path.GetFullPath(root);
        }

        string bundled = OperatingSystem.IsWindows()
            ? Path.Combine(AppContext.BaseDirectory, "Engine")
            : Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Resources", "engine"));
        if (File.Exists(Path.Combine(bundled, "host", BundledBridge)))
        {
            return bundled;
        }

        string? fromEnvironment = Environment.GetEnvironmentVariable("AGI64_ENGINE_ROOT");
        if (!string.IsNullOrWhiteSpace(fromEnvironment))
        {
            return Path.GetFullPath(fromEnvironment);
        }

        // The app folder is walked up to the filesystem root before the current directory is
        // tried, so a match above the binaries wins.
        foreach (string start in new[] { AppContext.BaseDirectory, Environment.CurrentDirectory })
        {
            DirectoryInfo? candidate = new(start);
            while (candidate != null)
            {
                if (File.Exists(Path.Combine(candidate.FullName, "Platforms", "Shared", "host", "compiler-scan.mjs")))
                {
                    return candidate.FullName;
                }
                candidate = candidate.Parent;
            }
        }

        // The constructor lets this propagate, so no instance exists without a resolved Root.
        throw new DirectoryNotFoundException("Choose the maintained compiler engine folder for this development build.");
    }

    /// <summary>
    /// Names must match exactly, including case, so "C64" is rejected. Any name accepted by
    /// MulePlusNativeRoutes.IsNativeTarget also passes.
    /// </summary>
    internal static void ValidateTarget(string target)
    {
        bool supported = target is "c64" or "floppy" or "atari" or "msx2"
            or "adam" or "ti99" or "adam-f18a" or "another-world"
            or "sidewinder" or "muleplus" or "c128-native"
            or "monkey-native-atari" or "dungeon-master";
        if (!supported && !MulePlusNativeRoutes.IsNativeTarget(target))
        {
            throw new ArgumentException("Choose a supported target.");
        }
    }

    /// <summary>
    /// Returns the payload path only for monkey-native-atari when its manifest declares the locked
    /// format, and then the availability check must pass or this throws. Without that format, a
    /// payload file on disk is an error. Null sends the caller to the normal engine route. A
    /// malformed manifest throws from JsonDocument.Parse.
    /// </summary>
    private string? AssetLockedMonkeyPayload(string target)
    {
        if (target != "monkey-native-atari") return null;
        string targetDir = Path.Combine(Root, "targets", "monkey-native-atari");
        string payload = Path.Combine(targetDir, "native-monkey.mhp");
        string manifestPath = Path.Combine(targetDir, "runtime-manifest.json");
        if (File.Exists(manifestPath))
        {
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(manifestPath));
            if (doc.RootElement.TryGetProperty("format", out JsonElement format)
                && format.GetString() == "native-monkey-originals-locked-1")
            {
                if (!MonkeyNativeAtariRoutes.IsAvailable(() => Root))
                    throw new InvalidDataException("Monkey Island preparation data is incomplete or invalid. Restore the complete application package.");
                return payload;
            }
        }
        if (File.Exists(payload))
            throw new InvalidDataException("Monkey Island preparation data is not admitted by this application package.");
        return null;
    }

    /// <summary>
    /// The asset-locked route scans in-process on a pool thread. Other routes stage media if
    /// possible, pass the staged folder or the full source path as --source, and send the engine
    /// JSON through ApplySelectedC64Defaults. Only Mule targets may scan with no source.
    /// </summary>
    internal async Task<JsonDocument> ScanAsync(string target, string? source, CancellationToken cancellationToken)
    {
        ValidateTarget(target);
        string? assetLockedPayload = AssetLockedMonkeyPayload(target);
        if (assetLockedPayload != null)
        {
            if (string.IsNullOrWhiteSpace(source))
                throw new ArgumentException("Select your original game folder.");
            NativeMonkeyAssetPayload.ValidatePayload(assetLockedPayload);
            Log?.Invoke("Checking the supported original Monkey Island files locally.");
            return await Task.Run(() => NativeMonkeyAssetPayload.ScanAssetSet(source, cancellationToken), cancellationToken);
        }
        var arguments = new List<string> { "scan", "--target", target };
        using LibraryAgiDiskSource.Staged? staged = await StageOriginalMediaAsync(target, source, cancellationToken);
        if (!string.IsNullOrWhiteSpace(source))
            arguments.AddRange(["--source", staged?.Path ?? Path.GetFullPath(source)]);
        else if (!MulePlusNativeRoutes.IsMuleTarget(target))
            throw new ArgumentException("Select your original game folder.");
        // The using declaration keeps the staged folder alive until the method returns, after the
        // engine has finished reading it.
        JsonDocument scan = await RunAsync(arguments.ToArray(), cancellationToken);
        // Media import is allowed only for profiles that LibraryAgiDiskSource.AppliesTo accepts.
        // This can only be checked after the scan, because the engine identifies the title. An
        // unrecognized scan, or one with no profile id, passes through.
        if (staged != null
            && scan.RootElement.TryGetProperty("recognized", out JsonElement recognized)
            && recognized.ValueKind == JsonValueKind.True
            && scan.RootElement.TryGetProperty("profile", out JsonElement profile)
            && profile.TryGetProperty("id", out JsonElement id)
            && !LibraryAgiDiskSource.AppliesTo(id.GetString() ?? ""))
        {
            // The caller never receives this document, so it is released before throwing.
            scan.Dispose();
            throw new InvalidDataException(
                "ZIP and DOS floppy-image import is available for " +
                "Police Quest and Space Quest II. Choose an extracted " +
                "game folder for this title.");
        }
        return ApplySelectedC64Defaults(target, scan);
    }

    /// <summary>
    /// Only bundled c64 scans of recognized games are changed. The profile id and fingerprint must
    /// match one of two pairs, and that lane's intake.json and sgc- bridge file must both exist;
    /// otherwise the scan is returned as is.
    /// </summary>
    private JsonDocument ApplySelectedC64Defaults(string target, JsonDocument scan)
    {
        if (target != "c64" || !IsBundled) return scan;
        if (!scan.RootElement.TryGetProperty("recognized", out JsonElement recognized)
            || recognized.ValueKind != JsonValueKind.True
            || !scan.RootElement.TryGetProperty("profile", out JsonElement profile)
            || !profile.TryGetProperty("id", out JsonElement idElement)
            || !scan.RootElement.TryGetProperty("fingerprintSha256", out JsonElement fingerprintElement))
            return scan;
        string id = idElement.GetString() ?? "";
        string fingerprint = fingerprintElement.GetString() ?? "";
        string? lane = (id, fingerprint) switch
        {
            ("kq4-64", "8e662469895556647bcb3702899328d5545431cb399bf883b7faab7e06aa3709") => "kq4-scene-speed",
            ("mh1-64", "c4262c9ab85dcd154b8508b807484de48b7ca878e90f5e47012c85827408510a") => "c64-mh1-speed-menu",
            _ => null
        };
        if (lane is null || !File.Exists(Path.Combine(Root, "targets", lane, "intake.json"))
            || !File.Exists(Path.Combine(Root, "host", "sgc-" + lane + ".jsc")))
            return scan;
        // JsonDocument is read-only, so the root is copied into a mutable JsonNode tree, edited,
        // and reparsed. If output or compilerDefaults is missing or not an object, the scan is
        // returned untouched.
        if (JsonNode.Parse(scan.RootElement.GetRawText()) is not JsonObject root
            || root["output"] is not JsonObject output
            || output["compilerDefaults"] is not JsonObject defaults)
            return scan;
        // These values override whatever the engine proposed, and the selectedC64EditionDefaults
        // flag records that the override happened.
        defaults["accelerateCharacters"] = false;
        defaults["compressPictures"] = true;
        output["selectedC64EditionDefaults"] = true;
        JsonDocument rewritten = JsonDocument.Parse(root.ToJsonString());
        // The caller ends up owning only the replacement, since the original is released here.
        scan.Dispose();
        return rewritten;
    }

    internal Task<JsonDocument> ScanAsync(string? source, CancellationToken cancellationToken)
        => ScanAsync("c64", source, cancellationToken);

    /// <summary>
    /// Source and output are validated before the asset-locked route is chosen, so that route also
    /// needs an output folder. The fingerprint is passed through unchanged.
    /// </summary>
    internal async Task<JsonDocument> BuildAsync(string target, string? source, string output, string fingerprint, CompilerBuildOptions options, CancellationToken cancellationToken)
    {
        ValidateTarget(target);
        if (!MulePlusNativeRoutes.IsMuleTarget(target) && string.IsNullOrWhiteSpace(source))
        {
            throw new ArgumentException("Select your original game folder.");
        }
        if (string.IsNullOrWhiteSpace(output))
        {
            throw new ArgumentException("Select an output folder.");
        }
        string? assetLockedPayload = AssetLockedMonkeyPayload(target);
        if (assetLockedPayload != null)
        {
            Log?.Invoke("Preparing native Monkey Island from the verified original files.");
            return await Task.Run(() => NativeMonkeyAssetPayload.Build(source, output, fingerprint, assetLockedPayload, cancellationToken), cancellationToken);
        }
        using LibraryAgiDiskSource.Staged? staged = await StageOriginalMediaAsync(target, source, cancellationToken);
        // Each build gets a new folder named by a 32-hex-digit GUID without hyphens. This method
        // does not remove it, and the C64 finalization step also receives it.
        string work = Path.Combine(FrontendPreferences.ApplicationSupport, "Work", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        // All options travel as one argument, serialized with FrontendPreferences.JsonOptions.
        string optionsJson = JsonSerializer.Serialize(options, FrontendPreferences.JsonOptions);
        var arguments = new List<string>
        {
            "build", "--target", target, "--output", Path.GetFullPath(output),
            "--fingerprint", fingerprint, "--work", work,
            "--options-json", optionsJson
        };
        if (!string.IsNullOrWhiteSpace(source))
            arguments.AddRange(["--source", staged?.Path ?? Path.GetFullPath(source)]);
        else if (!MulePlusNativeRoutes.IsMuleTarget(target))
            throw new ArgumentException("Select your original game folder.");
        JsonDocument preparedResult = await RunAsync(arguments.ToArray(), cancellationToken);
        // Other targets and development engines return the engine result directly. Only bundled
        // c64 builds go through finalization, which may replace the result document.
        if (!IsBundled || target != "c64") return preparedResult;
        JsonDocument result = C64KeyboardFifoExport.FinalizeResult(
            target, output, fingerprint, options.OutputFormat, work,
            preparedResult, cancellationToken);
        // GetProperty throws KeyNotFoundException if the finalized result has no outputs property.
        Log?.Invoke("Final C64 artifact after keyboard FIFO validation: " + result.RootElement.GetProperty("outputs").GetRawText());
        return result;
    }

    /// <summary>
    /// Staging covers a fixed subset of targets; other targets and empty sources resolve to null
    /// without a thread hop. Readable original media becomes a Staged folder tied to the token. A
    /// lone image or ZIP that cannot be read is rejected. Anything else, such as a plain folder,
    /// yields null so the caller passes the path itself.
    /// </summary>
    private static Task<LibraryAgiDiskSource.Staged?>
        StageOriginalMediaAsync(
            string target, string? source,
            CancellationToken cancel)
    {
        if (string.IsNullOrWhiteSpace(source) || target is not
            ("c64" or "floppy" or "atari" or "msx2" or "adam" or "ti99"
             or "adam-f18a" or "c128-native"))
        {
            return Task.FromResult<LibraryAgiDiskSource.Staged?>(null);
        }
        return Task.Run(
            () =>
            {
                if (LibraryAgiDiskSource.TryRead(source, cancel, out var files))
                    return new LibraryAgiDiskSource.Staged(files, cancel);
                if (File.Exists(source) && (LibraryAgiDiskSource.IsImage(source)
                    || LibraryAgiDiskSource.IsZip(source)))
                {
                    throw new InvalidDataException(
                        "Choose the complete original ZIP, or keep disk 1 " +
                        "and disk 2 together and choose either disk image.");
                }
                return null;
            }, cancel);
    }

    internal Task<JsonDocument> BuildC64Async(string source, string output, string fingerprint, CancellationToken cancellationToken)
        => BuildAsync("c64", source, output, fingerprint, new CompilerBuildOptions(), cancellationToken);

    /// <summary>
    /// Both streams are read concurrently before waiting, which keeps the child from stalling on a
    /// full pipe. A nonzero exit reports stderr, or stdout when stderr is blank. Success requires
    /// stdout to parse as a JSON object.
    /// </summary>
    private async Task<JsonDocument> RunAsync(string[] arguments, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Development runs use SGC_NODE_PATH, or else whatever node is found on the search path.
        string node = IsBundled
            ? Path.Combine(Root, "tools", "node", OperatingSystem.IsWindows() ? "node.exe" : "node")
            : Environment.GetEnvironmentVariable("SGC_NODE_PATH") ?? "node";
        var start = new ProcessStartInfo(node)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Root
        };
        // Keep the embedded runtime self-contained. Inherited global settings can
        // otherwise load another architecture's module and make an intact bundle
        // appear damaged before compiling begins.
        start.Environment["NODE_OPTIONS"] = "";
        start.Environment["NODE_PATH"] = "";
        if (IsBundled)
        {
            // The -r flag preloads bytecode-loader.cjs, so it is in place before the bridge file
            // runs.
            start.ArgumentList.Add("-r");
            start.ArgumentList.Add(Path.Combine(Root, "tools", "compiler", "bytecode-loader.cjs"));
            start.ArgumentList.Add(Path.Combine(Root, "host", BundledBridge));
        }
        else
        start.ArgumentList.Add(Path.Combine(Root, "Platforms", "Mac", "GameCompiler", "Backend", "mac-compiler.mjs"));
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        Action<string>? log = Log;
        // Each argument is shown JSON-quoted, so a path containing spaces still reads as one token
        // in the log.
        log?.Invoke("Compiler command: " + node + " " + string.Join(" ", start.ArgumentList.Select(argument => JsonSerializer.Serialize(argument))) +
            "\nWorking folder: " + Root);
        using Process process = Process.Start(start) ?? throw new InvalidOperationException("Could not start the compiler engine.");
        using CancellationTokenRegistration registration = cancellationToken.Register(() =>
        {
            // Killing the whole process tree also ends any children the engine started. An
            // exception from a process that exited in the meantime is ignored.
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
            catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        });
        Task<string> standardOutput = process.StandardOutput.ReadToEndAsync();
        Task<string> standardError = process.StandardError.ReadToEndAsync();
        // On cancellation the method still waits for the killed process to exit and drains both
        // streams into the log before rethrowing.
        try { await process.WaitForExitAsync(cancellationToken); }
        catch (OperationCanceledException)
        {
            await process.WaitForExitAsync();
            if (log != null)
            {
                string diagnosticOutput = await standardOutput;
                string diagnosticError = await standardError;
                log("Compiler canceled.\nStandard output:\n" + diagnosticOutput + "\nStandard error:\n" + diagnosticError);
            }
            throw;
        }
        string stdout = await standardOutput;
        string stderr = await standardError;
        log?.Invoke("Compiler exit code: " + process.ExitCode + "\nStandard output:\n" + stdout + "\nStandard error:\n" + stderr);
        // A cancellation that arrives after a normal exit still takes precedence over the result.
        cancellationToken.ThrowIfCancellationRequested();
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(stderr) ? stdout : stderr);
        }
        // An exit code of 0 with no output is treated as a failure, with any stderr text appended.
        if (string.IsNullOrWhiteSpace(stdout))
        {
            throw new InvalidOperationException("The compiler engine stopped without returning a file-check or preparation result. View the activity log for the command and engine details." + (string.IsNullOrWhiteSpace(stderr) ? "" : "\n" + stderr.Trim()));
        }
        try
        {
            // Arrays and scalars are valid JSON but are rejected here. The InvalidDataException
            // thrown below escapes the handler, because only JsonException is caught.
            JsonDocument document = JsonDocument.Parse(stdout);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                document.Dispose();
                throw new InvalidDataException("The compiler engine returned an incomplete result. View the activity log for the command and engine details.");
            }
            return document;
        }
        catch (JsonException error)
        {
            throw new InvalidDataException("The compiler engine returned an unreadable result. View the activity log for the command and engine details." + (string.IsNullOrWhiteSpace(stderr) ? "" : "\n" + stderr.Trim()), error);
        }
    }
}

/*
 * Decides whether the bundled Dungeon Master converter can run on this machine, checks the
 * converter's JSON scan reply, and turns a path the user picked into the location the converter
 * reads. IsAvailable reads the release catalog under the engine root, matches its
 * dungeonMasterNative block to this process's platform, checks the runtime manifest's SHA-256
 * against the catalog, and then checks the manifest fields and the converter executable.
 * VerifyScan throws unless the scan reply describes a qualified, buildable game directory and the
 * 4 MiB EasyFlash4M output. The three methods are independent and share only Target.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace JalveTo.SierraCompiler;

internal static class DungeonMasterNativeRoutes
{
    /// <summary>
    /// Both the catalog block and the runtime manifest must carry this exact value.
    /// </summary>
    internal const string Target = "dungeon-master";

    internal const string Requirements =
        "Requires a C64 setup with extended 4 MiB EasyFlash support. Mouse recommended. " +
        "Saves need a writable 1541-compatible disk. Uses the Amiga 2.0 English " +
        "graphics.dat and dungeon.dat originals, extracted or inside a standard DOS0/OFS ADF; " +
        "no Power Engine runtime is required.";

    /// <summary>
    /// A directory, an ADF file or a path that does not exist is returned as its full path
    /// unchanged. An existing plain file must be graphics.dat or dungeon.dat in any case, and its
    /// folder is returned, so C:\dm\DUNGEON.DAT gives C:\dm.
    /// </summary>
    internal static string OriginalDirectory(string location)
    {
        var fullPath = Path.GetFullPath(location);
        if (!File.Exists(fullPath) ||
            Path.GetExtension(fullPath).Equals(".adf", StringComparison.OrdinalIgnoreCase)) return fullPath;
        string[] chosen = ["graphics.dat", "dungeon.dat"];
        if (!chosen.Contains(Path.GetFileName(fullPath), StringComparer.OrdinalIgnoreCase))
            throw new ArgumentException("Choose graphics.dat, dungeon.dat or a supported Dungeon Master ADF.");
        return Path.GetDirectoryName(fullPath)!;
    }

    /// <summary>
    /// Rejects a reply by throwing InvalidDataException and returns nothing on success.
    /// </summary>
    internal static void VerifyScan(JsonElement scan)
    {
        // Only a JSON true counts, so the string "true" or the number 1 fails.
        static bool Yes(JsonElement value, string key) => value.TryGetProperty(key, out var item) && item.ValueKind == JsonValueKind.True;
        if (!Yes(scan, "qualified") || !Yes(scan, "buildable"))
            throw new InvalidDataException(scan.TryGetProperty("reason", out var reason) && reason.ValueKind == JsonValueKind.String
                ? reason.GetString()! : "The native C64 Dungeon Master converter is unavailable.");
        // Each TryGetProperty runs only if the check before it passed, so output, format,
        // cartridge and mpe are only read once they are known to exist.
        if (!scan.TryGetProperty("gameDirectory", out var directory) ||
            directory.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(directory.GetString()) ||
            !Path.IsPathFullyQualified(directory.GetString()!) ||
            !scan.TryGetProperty("output", out var output) ||
            output.ValueKind != JsonValueKind.Object ||
            !output.TryGetProperty("format", out var format) ||
            format.ValueKind != JsonValueKind.String ||
            format.GetString() != "EasyFlash4M" ||
            !output.TryGetProperty("cartridgeMiB", out var cartridge) ||
            cartridge.ValueKind != JsonValueKind.Number ||
            !cartridge.TryGetInt32(out var size) ||
            size != 4 ||
            !output.TryGetProperty("requiresMpe", out var mpe) ||
            mpe.ValueKind != JsonValueKind.False)
            throw new InvalidDataException("The native C64 Dungeon Master check did not return its supported 4 MiB cartridge recipe.");
    }

    internal static bool IsAvailable(Func<string> engineRoot)
    {
        try
        {
            var root = Path.GetFullPath(engineRoot());
            using var catalog = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(
                root, "AGI-64_Compiler", "release-catalog.json")));
            // A catalog without this block means the route is simply not offered.
            if (!catalog.RootElement.TryGetProperty("dungeonMasterNative", out var block))
                return false;
            // Only Windows x64, macOS x64 and macOS Arm64 map to a host tag, and every other
            // platform gets null and returns false.
            var host = OperatingSystem.IsWindows() &&
                       RuntimeInformation.ProcessArchitecture == Architecture.X64 ? "win32-x64" :
                       OperatingSystem.IsMacOS() &&
                       RuntimeInformation.ProcessArchitecture == Architecture.X64 ? "darwin-x64" :
                       OperatingSystem.IsMacOS() &&
                       RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "darwin-arm64" : null;
            if (host == null ||
                block.GetProperty("target").GetString() != Target ||
                block.GetProperty("host").GetString() != host ||
                !block.GetProperty("actualCompiledApplicationQualified").GetBoolean())
                return false;
            var runtimeDirectory = Path.Combine(root, "targets", "dungeon-master-native");
            var manifestPath = Path.Combine(runtimeDirectory, "runtime-manifest.json");
            // GetAttributes throws a caught IOException when either path is missing. A symbolic
            // link or junction makes the route unavailable.
            if ((File.GetAttributes(runtimeDirectory) & FileAttributes.ReparsePoint) != 0 ||
                (File.GetAttributes(manifestPath) & FileAttributes.ReparsePoint) != 0) return false;
            var manifestBytes = File.ReadAllBytes(manifestPath);
            // The digest is compared as lowercase hex, so the catalog must store it in lowercase.
            if (Convert.ToHexString(SHA256.HashData(manifestBytes)).ToLowerInvariant() !=
                block.GetProperty("runtimeManifestSha256").GetString()) return false;
            // The bytes that were hashed are parsed here, so the content that is checked is the
            // same content that was verified.
            using var manifest = JsonDocument.Parse(manifestBytes);
            var runtime = manifest.RootElement;
            var entryName = OperatingSystem.IsWindows()
                ? "DungeonMaster-Native-Converter.exe" : "DungeonMaster-Native-Converter";
            var entry = Path.Combine(runtimeDirectory, entryName);
            return runtime.GetProperty("format").GetString() == "sgc-dungeon-master-native-runtime-1" &&
                   runtime.GetProperty("target").GetString() == Target &&
                   runtime.GetProperty("host").GetString() == host &&
                   runtime.GetProperty("entry").GetString() == entryName &&
                   runtime.GetProperty("coldOriginalConversion").GetBoolean() &&
                   File.Exists(entry) &&
                   (File.GetAttributes(entry) & FileAttributes.ReparsePoint) == 0;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException or
            InvalidOperationException or KeyNotFoundException or JsonException)
        {
            // GetProperty throws KeyNotFoundException for a missing field, and GetString or
            // GetBoolean throws InvalidOperationException for a wrong kind. Both end here as "not
            // available".
            return false;
        }
    }
}

namespace JalveTo.SierraCompiler;

using System.Text.Json;

internal static class MonkeyNativeAtariRoutes
{
    internal const string Target = "monkey-native-atari";
    internal const string Requirements = "Requires 128KB Atari XL/XE RAM and a 4MB Type 63 cartridge. Supports joystick on port 1 and ST mouse on port 2. Saves use a separate writable ATR disk.";

    /// <summary>
    /// True when ROOT/targets/monkey-native-atari is a complete, untouched asset-locked package.
    /// Its runtime-manifest.json must read {"format": "native-monkey-originals-locked-1",
    /// "target": Target, "requirements": Requirements, "requiresOriginals": true,
    /// "requiresMpe": false, "files": [{"path", "sha256"}, …]}: every file of the folder but the
    /// manifest is declared once by its slash-joined relative path, the payload among them, with
    /// the lowercase SHA-256 of its bytes. Any I/O, JSON or missing-field error gives false.
    /// </summary>
    internal static bool IsAvailable(Func<string> engineRoot)
    {
        try
        {
            var folder = Path.Combine(Path.GetFullPath(engineRoot()), "targets", Target);
            if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) return false;
            using var manifest = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(folder, "runtime-manifest.json")));
            var runtime = manifest.RootElement;
            if (runtime.GetProperty("format").GetString() != "native-monkey-originals-locked-1" ||
                runtime.GetProperty("target").GetString() != Target ||
                runtime.GetProperty("requirements").GetString() != Requirements ||
                !Yes(runtime, "requiresOriginals") || !No(runtime, "requiresMpe"))
                return false;
            var declared = new HashSet<string>(StringComparer.Ordinal) { "runtime-manifest.json" };
            foreach (var file in runtime.GetProperty("files").EnumerateArray())
            {
                var path = file.GetProperty("path").GetString();
                var sha256 = file.GetProperty("sha256").GetString();
                // Only plain relative names count, so no declared path can reach outside the
                // folder, and a path declared twice fails.
                if (path is null || Path.IsPathRooted(path) || path.Contains('\\') || path.Split('/').Any(part => part is "" or "." or "..") ||
                    !ValidHash(sha256) || !declared.Add(path) ||
                    Hash(File.ReadAllBytes(Path.Combine(folder, path))) != sha256)
                    return false;
            }
            return declared.Contains(NativeMonkeyAssetPayload.PayloadFileName) && Walk(folder, "", declared);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException or
            InvalidOperationException or KeyNotFoundException or JsonException)
        {
            return false;
        }
    }
    /// <summary>
    /// Only a literal JSON true counts; a missing key, a string "true" or a 1 all give false.
    /// </summary>
    static bool Yes(JsonElement value, string key) => value.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Only a literal JSON false counts, so a missing key is neither Yes nor No.
    /// </summary>
    static bool No(JsonElement value, string key) => value.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.False;
    /// <summary>
    /// Accepts only 64 lowercase hex digits, the form Hash produces; uppercase digits fail.
    /// </summary>
    static bool ValidHash(string? value) => value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    static string Hash(byte[] bytes) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
    /// <summary>
    /// Returns true only when every file under folder, as a slash-joined path relative to the root,
    /// is in declared. Any undeclared file or any reparse point fails the whole walk, and an empty
    /// folder passes.
    /// </summary>
    static bool Walk(string folder, string prefix, HashSet<string> declared)
    {
        foreach (var item in new DirectoryInfo(folder).EnumerateFileSystemInfos())
        {
            // Refuses links and junctions instead of following them out of the folder.
            if ((item.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                return false;
            }
            var relative = prefix + item.Name;
            if (item is DirectoryInfo directory)
            {
                if (!Walk(directory.FullName, relative + "/", declared))
                {
                    return false;
                }
                continue;
            }
            if (!declared.Contains(relative))
            {
                return false;
            }
        }
        return true;
    }
}

/*
 * Validates the final artifact of a bundled c64 build before CompilerEngine logs it: every output
 * the engine's result lists must lie in the output folder with the size and SHA-256 stated, and a
 * cartridge (a .crt output) must be a C64 CRT image of the size its cartridge format gives.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace JalveTo.SierraCompiler;

internal static class C64KeyboardFifoExport
{
    /// <summary>
    /// The 16-byte signature that opens every C64 CRT image.
    /// </summary>
    private static readonly byte[] CartridgeSignature = Encoding.ASCII.GetBytes("C64 CARTRIDGE   ");

    /// <summary>
    /// Whole CRT sizes of each cartridge format, the same as SgcLibraryEstimates gives for c64.
    /// </summary>
    private static readonly Dictionary<string, long> CartridgeBytes = new(StringComparer.Ordinal)
    {
        ["EasyFlash1M"] = 1050688,
        ["EasyFlash2M"] = 2101312,
        ["EasyFlash4M"] = 4202560,
        ["MagicDesk2M"] = 2099264
    };

    /// <summary>
    /// Returns preparedResult itself when the artifact checks out, and the caller owns it again.
    /// Otherwise the document is released and InvalidDataException is thrown. Auto, or a format
    /// not in the table, lets the engine have chosen any of the known cartridge sizes. Output paths
    /// may be absolute or relative to the output folder.
    /// </summary>
    internal static JsonDocument FinalizeResult(string target, string output, string fingerprint, string outputFormat, string work, JsonDocument preparedResult, CancellationToken token)
    {
        try
        {
            Verify(Path.GetFullPath(output), outputFormat, preparedResult.RootElement, token);
            return preparedResult;
        }
        catch
        {
            preparedResult.Dispose();
            throw;
        }
    }

    private static void Verify(string folder, string outputFormat, JsonElement result, CancellationToken token)
    {
        if (!result.TryGetProperty("outputs", out JsonElement outputs) || outputs.ValueKind != JsonValueKind.Array || outputs.GetArrayLength() == 0)
            throw new InvalidDataException("The compiler engine did not list its C64 output.");
        long[] cartridgeSizes = CartridgeBytes.TryGetValue(outputFormat, out long size) ? [size] : [.. CartridgeBytes.Values];
        foreach (JsonElement item in outputs.EnumerateArray())
        {
            token.ThrowIfCancellationRequested();
            if (item.ValueKind != JsonValueKind.Object
                || !item.TryGetProperty("path", out JsonElement pathElement) || pathElement.ValueKind != JsonValueKind.String
                || !item.TryGetProperty("bytes", out JsonElement bytesElement) || !bytesElement.TryGetInt64(out long bytes)
                || !item.TryGetProperty("sha256", out JsonElement shaElement) || shaElement.ValueKind != JsonValueKind.String)
                throw new InvalidDataException("The compiler engine listed an incomplete C64 output.");
            string path = Path.GetFullPath(Path.Combine(folder, pathElement.GetString()!));
            string relative = Path.GetRelativePath(folder, path);
            if (relative == "." || Path.IsPathRooted(relative) || relative == ".."
                || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new InvalidDataException("The C64 output is not in the output folder: " + path);
            if (!File.Exists(path))
                throw new InvalidDataException("The C64 output is missing: " + path);
            using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream.Length != bytes || Convert.ToHexStringLower(SHA256.HashData(stream)) != shaElement.GetString())
                throw new InvalidDataException("The C64 output differs from the compiler engine's result: " + path);
            if (!Path.GetExtension(path).Equals(".crt", StringComparison.OrdinalIgnoreCase)) continue;
            byte[] signature = new byte[CartridgeSignature.Length];
            stream.Position = 0;
            if (stream.ReadAtLeast(signature, signature.Length, throwOnEndOfStream: false) != signature.Length
                || !signature.AsSpan().SequenceEqual(CartridgeSignature) || !cartridgeSizes.Contains(stream.Length))
                throw new InvalidDataException("The C64 cartridge is not a CRT image of its format's size: " + path);
        }
    }
}

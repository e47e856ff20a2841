/*
 * Checks that a source folder holds a fixed set of original files, matching each by exact size and
 * SHA-256, and folds their names, lengths and contents into one framed SHA-256 digest. Through
 * HKDF with the payload's salt, that digest becomes the AES-256-GCM key for a packaged payload.
 * ReadHeader validates the payload's framing and JSON header against the constants before any
 * decryption, and the raw header bytes serve as GCM associated data. Build decrypts, inflates to
 * an exact size, hashes each output slice, writes the slices to a staging folder, reads them back
 * and then moves the folder into place. ScanAssetSet and ValidatePayload run the same checks
 * without producing output.
 */
using System;
using System.Collections.Immutable;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace JalveTo.SierraCompiler;

internal static partial class NativeMonkeyAssetPayload
{
    /// <summary>
    /// Must match the first 8 bytes of the payload file exactly; ReadHeader rejects anything else
    /// before parsing the header.
    /// </summary>
    private static readonly byte[] Magic = System.Text.Encoding.ASCII.GetBytes("MHSENC01");
    internal const string PayloadFileName = "native-monkey.mhp";

    private const string Game = "monkey-native-atari";
    private const string Edition = "monkey1-ega-scumm-v4-english-4disk";
    private const string Version = "1";
    /// <summary>
    /// Only compared, against the header field and Build's argument; nothing here computes it from
    /// the files.
    /// </summary>
    private const string Fingerprint = "e3a77d08eff4200d418296269b3c503bf6cc0e5405322ee2b282bf07988c15f0";
    private const string Format = "mhs-owner-asset-aes256gcm-1";
    private const string Kdf = "full-content-framed-sha256-hkdf-sha256-v1";
    /// <summary>
    /// Equals the sum of the two Outputs sizes (4194320 + 92176 = 4286496); the inflated stream
    /// must be exactly this long before it is sliced.
    /// </summary>
    private const int PlainBytes = 4286496;
    private const int MaximumPayloadBytes = 16777216;
    private const int MaximumHeaderBytes = 32768;

    /// <summary>
    /// Used for both inputs and outputs: an exact byte length plus a lowercase hex SHA-256 that is
    /// compared with Sha's output by ordinal string equality.
    /// </summary>
    private sealed record Asset(string Name, int Bytes, string Sha256);
    /// <summary>
    /// Aad holds the 12-byte prefix followed by the JSON header bytes exactly as read, so
    /// decryption authenticates every header byte.
    /// </summary>
    private sealed record Header(byte[] Aad, byte[] Salt, byte[] Nonce, int CompressedBytes);

    /// <summary>
    /// Names are matched case-insensitively and hashed in the order of their lowercased names, so
    /// reordering this array does not change the derived key.
    /// </summary>
    private static readonly Asset[] Assets = new[]
    {
        new Asset("000.LFL", 8357, "a2070c509f317f3296f63117df2f7349a422121185fa28a738ef93ff068acfa1"),
        new Asset("901.LFL", 2264, "0d341d1dfec0399083ef2c274cbb3464e1f1fba16090450f48f9551aabe3a023"),
        new Asset("902.LFL", 3335, "2b76090dc87fcae88fa1a850adac84e3314713fda193f6c6312822593e285608"),
        new Asset("903.LFL", 2019, "6b5426627b7e7704779ecf40116c66a6563f036776611d4bc5cd033e985c221c"),
        new Asset("904.LFL", 4368, "9c90c965b6f110a057cc7524e044984123b3940dcba81c6487abe7388b29a415"),
        new Asset("DISK01.LEC", 619295, "961b2469edbaa31d8fbdd191a0afb4d34179ee694f5a782a4a5fb09f16b487e9"),
        new Asset("DISK02.LEC", 707976, "79ee3476e82bd94f712b89effa617e1bf61db41928c7e1759c057b1fd3c2080e"),
        new Asset("DISK03.LEC", 707833, "365accf84c65a05d018b9e83712f245c3c949ad376b503576a223d67d90b75a0"),
        new Asset("DISK04.LEC", 642947, "41ec250e4a4bf7622bcdd3f03ceff9f7433ef806483614544d37a06a7214e693"),
        new Asset("MONKEY.EXE", 71809, "13f3bb8a59d806201c0e08198f36aa24c7eb46d9235b9839d9a91739befc8609")
    };
    /// <summary>
    /// Order matters: the plaintext stores these back to back, so the second output must start at
    /// offset 4194320 in both the header and the slicing.
    /// </summary>
    private static readonly Asset[] Outputs = new[]
    {
        new Asset("MONKEY-NATIVE-128K.CAR", 4194320, "e37173c69f2021d6618b9d6c09cf2192e6ec2698f46a1c5e5032cc1fae2f8d19"),
        new Asset("MONKEY-NATIVE-128K-SAVES.ATR", 92176, "1497c76d46cd1cb42d04b29ac8b1ec8b547dba304dbc1b9cbdadbd06e4fe789e")
    };

    /// <summary>
    /// Every validation failure surfaces as InvalidDataException carrying the message.
    /// </summary>
    private static void Require(bool condition, string message)
    { if (!condition) throw new InvalidDataException(message); }
    private static string Sha(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    /// <summary>
    /// Each field is framed as a 4-byte little-endian length followed by UTF-8 bytes, so "ab"+"c"
    /// and "a"+"bc" hash differently.
    /// </summary>
    private static void Field(IncrementalHash hash, string value)
    {
        byte[] b = Encoding.UTF8.GetBytes(value);
        Span<byte> p = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(p, checked((uint)b.Length));
        hash.AppendData(p); hash.AppendData(b);
    }
    /// <summary>
    /// HKDF info is a NUL-terminated label followed by Game, Edition and Version in the same
    /// length-prefixed framing, which ties the key to this recipe.
    /// </summary>
    private static byte[] Info()
    {
        using MemoryStream stream = new();
        stream.Write(Encoding.UTF8.GetBytes("MHS_OWNER_ASSET_PAYLOAD_HKDF_V1\0"));
        Span<byte> p = stackalloc byte[4];
        foreach (string value in new[] { Game, Edition, Version })
        {
            byte[] b = Encoding.UTF8.GetBytes(value);
            BinaryPrimitives.WriteUInt32LittleEndian(p, (uint)b.Length);
            stream.Write(p); stream.Write(b);
        }
        return stream.ToArray();
    }
    private static void OrdinaryInput(FileSystemInfo item)
    {
        // Refresh discards cached state, so Exists and LinkTarget reflect the disk as it is now;
        // missing items and symbolic links are rejected.
        item.Refresh();
        Require(item.Exists && item.LinkTarget is null, "Originals must be ordinary unlinked files/folders.");
    }
    /// <summary>
    /// Walks from the given folder up to the filesystem root, and every level must exist and must
    /// not be a link.
    /// </summary>
    private static void InputAncestors(string root)
    {
        for (DirectoryInfo? item = new(root); item is not null; item = item.Parent)
            OrdinaryInput(item);
    }
    /// <summary>
    /// Returns the 32-byte content digest when derive is true; otherwise it zeroes the digest and
    /// returns an empty array, so callers that only check get no key material.
    /// </summary>
    private static byte[] VerifyAssets(string source, bool derive, CancellationToken cancellation)
    {
        string root = Path.GetFullPath(source);
        InputAncestors(root);
        DirectoryInfo directory = new(root);
        OrdinaryInput(directory);
        // Takes a single snapshot of the entries; extra files are ignored because only the listed
        // names are consulted.
        FileSystemInfo[] items = directory.EnumerateFileSystemInfos().ToArray();
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The domain label and recipe fields come first, so the same files under another game,
        // edition or version would give a different digest.
        hash.AppendData(Encoding.UTF8.GetBytes("MHS_OWNER_ASSET_CONTENT_V1\0"));
        Field(hash, Game); Field(hash, Edition); Field(hash, Version);
        Span<byte> size = stackalloc byte[8];
        // Ordinal sorting on lowercased names makes the digest independent of both the array order
        // and the filesystem enumeration order.
        foreach (Asset expected in Assets.OrderBy(x => x.Name.ToLowerInvariant(), StringComparer.Ordinal))
        {
            cancellation.ThrowIfCancellationRequested();
            // Two entries that differ only in case, which a case-sensitive filesystem allows,
            // count as ambiguous and fail, and so does a folder carrying the expected name.
            var matches = items.Where(x => string.Equals(x.Name, expected.Name, StringComparison.OrdinalIgnoreCase)).ToArray();
            Require(matches.Length == 1 && matches[0] is FileInfo, "Missing or ambiguous original Monkey file: " + expected.Name);
            OrdinaryInput(matches[0]);
            byte[] payload = new byte[expected.Bytes];
            try
            {
                using FileStream stream = new(matches[0].FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
                // Checking the length first guarantees that ReadExactly fills the buffer
                // completely.
                Require(stream.Length == expected.Bytes, "Unsupported original Monkey edition: " + expected.Name);
                stream.ReadExactly(payload);
                // A further byte means the file grew after the length check.
                Require(stream.ReadByte() == -1, "Original changed while checking.");
                Require(Sha(payload) == expected.Sha256, "Unsupported original Monkey edition: " + expected.Name);
                // The lowercased name, an 8-byte little-endian length and then the content are
                // appended, so file boundaries cannot shift between entries.
                Field(hash, expected.Name.ToLowerInvariant());
                BinaryPrimitives.WriteUInt64LittleEndian(size, (ulong)payload.LongLength);
                hash.AppendData(size); hash.AppendData(payload);
            }
            finally { CryptographicOperations.ZeroMemory(payload); }
        }
        cancellation.ThrowIfCancellationRequested();
        byte[] digest = hash.GetHashAndReset();
        if (!derive) { CryptographicOperations.ZeroMemory(digest); return Array.Empty<byte>(); }
        return digest;
    }
    /// <summary>
    /// Any mismatch throws first, so the returned document always reports a recognized, buildable
    /// set; apart from the resolved path, every value is a fixed description.
    /// </summary>
    internal static JsonDocument ScanAssetSet(string source, CancellationToken cancellationToken = default)
    {
        VerifyAssets(source, false, cancellationToken);
        string path = Path.GetFullPath(source);
        return JsonSerializer.SerializeToDocument(new
        {
            schemaVersion = 1,
            id = Game,
            packageAvailable = true,
            buildable = true,
            qualified = true,
            requiresOriginals = true,
            recognized = true,
            sourceDirectory = path,
            gameDirectory = path,
            fingerprintSha256 = Fingerprint,
            profile = new { id = Game, title = "Monkey Island — Atari 8-bit Native", outputBase = "MONKEY-NATIVE-128K" },
            detected = new
            {
                edition = "The Secret of Monkey Island (DOS EGA, English four-disk edition)",
                title = "The Secret of Monkey Island",
                format = "DOS EGA SCUMM v4"
            },
            resources = new { logics = 0, pictures = 0, views = 0, sounds = 0 },
            inputs = Assets.Select(x => new { path = x.Name, bytes = x.Bytes, sha256 = x.Sha256 }),
            output = new
            {
                cartridgeMiB = 4,
                requiresMpe = false,
                fixedRecipe = "monkey-native-128k-type63",
                requirements = new
                {
                    machine = "Atari 8-bit XL/XE",
                    totalRamBytes = 131072,
                    cartridgePayloadBytes = 4194304,
                    stMousePort = 2,
                    joystickPort = 1
                }
            }
        });
    }

    /// <summary>
    /// Layout: 8-byte magic, 4-byte little-endian header length, JSON header, ciphertext, 16-byte
    /// GCM tag; on return the stream sits at the first ciphertext byte.
    /// </summary>
    private static Header ReadHeader(FileStream stream)
    {
        // The 28-byte minimum is the 12-byte prefix plus the 16-byte tag.
        Require(stream.Length >= 28 && stream.Length <= MaximumPayloadBytes, "Invalid payload size.");
        byte[] prefix = new byte[12]; stream.ReadExactly(prefix);
        Require(prefix.AsSpan(0, 8).SequenceEqual(Magic), "Invalid payload magic.");
        // checked makes lengths above int.MaxValue throw OverflowException instead of becoming
        // negative.
        int aadLength = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(prefix.AsSpan(8)));
        // The strict inequality leaves room for at least one ciphertext byte; a 1000-byte file
        // allows a header of at most 971 bytes.
        Require(aadLength > 0 && aadLength <= MaximumHeaderBytes && 12L + aadLength + 16 < stream.Length, "Invalid payload header length.");
        byte[] aad = new byte[aadLength]; stream.ReadExactly(aad);
        using JsonDocument document = JsonDocument.Parse(aad, new() { MaxDepth = 8 });
        JsonElement root = document.RootElement;
        ExactKeys(root, "format", "gameId", "editionId", "payloadVersion", "sourceFingerprintSha256",
            "keyDerivation", "compression", "salt", "nonce", "uncompressedBytes", "compressedBytes", "outputs");
        // ExactKeys has refused a missing property; a non-string value throws the library's own
        // exception rather than InvalidDataException.
        Require(root.GetProperty("format").GetString() == Format && root.GetProperty("gameId").GetString() == Game &&
            root.GetProperty("editionId").GetString() == Edition && root.GetProperty("payloadVersion").GetString() == Version &&
            root.GetProperty("sourceFingerprintSha256").GetString() == Fingerprint &&
            root.GetProperty("keyDerivation").GetString() == Kdf && root.GetProperty("compression").GetString() == "deflate-raw",
            "Unsupported payload recipe.");
        Require(root.GetProperty("uncompressedBytes").GetInt32() == PlainBytes, "Unexpected payload expansion size.");
        int compressedBytes = root.GetProperty("compressedBytes").GetInt32();
        // Exact equality forbids trailing bytes: a 500-byte header with 1000 compressed bytes
        // requires a file of exactly 12 + 500 + 1000 + 16 = 1528 bytes.
        Require(compressedBytes > 0 && compressedBytes <= MaximumPayloadBytes && 12L + aadLength + compressedBytes + 16 == stream.Length,
            "Invalid encrypted payload length.");
        byte[] salt = Convert.FromBase64String(root.GetProperty("salt").GetString()!);
        byte[] nonce = Convert.FromBase64String(root.GetProperty("nonce").GetString()!);
        // AES-GCM here takes a 12-byte nonce, and the salt feeds HKDF.
        Require(salt.Length == 32 && nonce.Length == 12, "Invalid salt/nonce length.");
        JsonElement outputs = root.GetProperty("outputs"); Require(outputs.ValueKind == JsonValueKind.Array && outputs.GetArrayLength() == Outputs.Length, "Unexpected payload outputs.");
        // Declared offsets must be contiguous from zero in Outputs order, which matches how Build
        // slices the plaintext.
        int offset = 0;
        for (int i = 0; i < Outputs.Length; i++)
        {
            JsonElement item = outputs[i];
            ExactKeys(item, "name", "bytes", "sha256", "offset");
            Asset expected = Outputs[i];
            Require(item.GetProperty("name").GetString() == expected.Name && item.GetProperty("bytes").GetInt32() == expected.Bytes &&
                item.GetProperty("sha256").GetString() == expected.Sha256 && item.GetProperty("offset").GetInt32() == offset,
                "Payload output differs from the qualified cartridge/save disk.");
            offset = checked(offset + expected.Bytes);
        }
        // Rebuilds exactly the bytes read from the file for use as associated data.
        byte[] header = new byte[12 + aadLength];
        prefix.CopyTo(header, 0); aad.CopyTo(header, 12);
        return new Header(header, salt, nonce, compressedBytes);
    }
    /// <summary>
    /// Checks the path and header structure only; no key is derived, so this cannot prove that the
    /// ciphertext is authentic.
    /// </summary>
    internal static void ValidatePayload(string payloadPath)
    {
        string path = Path.GetFullPath(payloadPath);
        InputAncestors(Path.GetDirectoryName(path)!);
        OrdinaryInput(new FileInfo(path));
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        _ = ReadHeader(stream);
    }
    /// <summary>
    /// With allowMissing, ancestors that do not exist yet are accepted; any that do exist must be
    /// directories with no link or reparse point, and the File.Exists test catches a file sitting
    /// where a folder is expected.
    /// </summary>
    private static void OutputAncestors(string directory, bool allowMissing = false)
    {
        for (DirectoryInfo? item = new(directory); item is not null; item = item.Parent)
        {
            item.Refresh();
            Require(item.LinkTarget is null && !File.Exists(item.FullName), "Output parent must not be a file or link.");
            if (!item.Exists) { Require(allowMissing, "Output parent disappeared."); }
            else Require((item.Attributes & FileAttributes.ReparsePoint) == 0, "Use ordinary output parents without links.");
        }
    }
    /// <summary>
    /// True when value equals root or lies beneath it: root C:\a with value C:\a\b gives "b"
    /// (inside), while C:\ab gives "..\ab" (outside).
    /// </summary>
    private static bool Within(string root, string value)
    { string relative = Path.GetRelativePath(root, value); return relative == "." || (!Path.IsPathRooted(relative) && relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)); }
    internal static JsonDocument Build(string source, string output, string fingerprint, string payloadPath, CancellationToken cancellationToken = default)
    {
        Stopwatch timer = Stopwatch.StartNew();
        // The caller must pass back the fingerprint it was given by an earlier scan.
        Require(fingerprint == Fingerprint, "Original Monkey fingerprint changed after checking.");
        string destination = Path.GetFullPath(output), sourcePath = Path.GetFullPath(source);
        Require(!Directory.Exists(destination) && !File.Exists(destination), "Choose a fresh output folder; existing files are preserved.");
        string parent = Path.GetDirectoryName(destination) ?? throw new InvalidDataException("Invalid output parent.");
        OutputAncestors(parent, true);
        // The check runs in both directions, so neither folder may contain the other.
        Require(!Within(sourcePath, destination) && !Within(destination, sourcePath), "Keep output separate from originals.");
        // The key material comes from the originals before the payload is even opened.
        byte[] prehash = VerifyAssets(sourcePath, true, cancellationToken);
        // Starting these as empty arrays lets the finally block zero them whatever step fails.
        byte[] key = Array.Empty<byte>(), compressed = Array.Empty<byte>(), plain = Array.Empty<byte>();
        string? staging = null;
        try
        {
            InputAncestors(Path.GetDirectoryName(Path.GetFullPath(payloadPath))!);
            OrdinaryInput(new FileInfo(payloadPath));
            Header header;
            using (FileStream stream = new(payloadPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                header = ReadHeader(stream);
                // The digest serves as input keying material and the header's salt feeds HKDF,
                // giving a 32-byte AES-256 key.
                key = HKDF.DeriveKey(HashAlgorithmName.SHA256, prehash, 32, header.Salt, Info());
                compressed = new byte[header.CompressedBytes];
                byte[] encrypted = new byte[header.CompressedBytes], tag = new byte[16];
                stream.ReadExactly(encrypted); stream.ReadExactly(tag);
                using AesGcm aes = new(key, 16);
                // Wrong or altered originals give a different key, and any change to the header or
                // ciphertext breaks the tag; both make Decrypt throw before any plaintext is used.
                aes.Decrypt(header.Nonce, encrypted, tag, compressed, header.Aad);
            }
            cancellationToken.ThrowIfCancellationRequested();
            using (MemoryStream input = new(compressed, false))
            using (DeflateStream inflater = new(input, CompressionMode.Decompress))
            using (MemoryStream expanded = new(PlainBytes))
            {
                byte[] block = new byte[64 * 1024];
                try
                {
                    int read;
                    while ((read = inflater.Read(block)) > 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // The bound is checked before each write, so oversized output stops at
                        // PlainBytes rather than growing without limit.
                        Require(expanded.Length + read <= PlainBytes, "Payload exceeds its bounded expansion.");
                        expanded.Write(block, 0, read);
                    }
                    // Short output is rejected as well, so plain always ends up exactly PlainBytes
                    // long.
                    Require(expanded.Length == PlainBytes, "Truncated payload.");
                    plain = expanded.ToArray();
                }
                finally { CryptographicOperations.ZeroMemory(block); }
            }
            int offset = 0;
            foreach (Asset asset in Outputs)
            {
                // Each consecutive slice must match its published hash, e.g. bytes 0 to 4194319
                // for the cartridge.
                Require(Sha(plain.AsSpan(offset, asset.Bytes)) == asset.Sha256, "Decoded output differs from the qualified bytes.");
                offset += asset.Bytes;
            }
            cancellationToken.ThrowIfCancellationRequested();
            // Ancestors are checked before the parent is created and again afterwards with
            // allowMissing off, so every level must now exist as an ordinary folder.
            OutputAncestors(parent, true); Directory.CreateDirectory(parent); OutputAncestors(parent);
            Require(!Directory.Exists(destination) && !File.Exists(destination), "Output destination became occupied.");
            // Staging sits in the same parent as the destination, so the final Directory.Move is a
            // rename within one folder.
            staging = Path.Combine(parent, ".mhs-unlock-" + Guid.NewGuid().ToString("N"));
            Require(!Directory.Exists(staging) && !File.Exists(staging), "Staging collision.");
            Directory.CreateDirectory(staging); OutputAncestors(staging);
            offset = 0;
            foreach (Asset asset in Outputs)
            {
                cancellationToken.ThrowIfCancellationRequested(); OutputAncestors(staging);
                using FileStream stream = new(Path.Combine(staging, asset.Name), FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough);
                stream.Write(plain.AsSpan(offset, asset.Bytes)); stream.Flush(true); offset += asset.Bytes;
            }
            // The read-back hashes what is actually on disk, not the in-memory buffer.
            foreach (Asset asset in Outputs)
            {
                OutputAncestors(staging);
                using FileStream stream = new(Path.Combine(staging, asset.Name), FileMode.Open, FileAccess.Read, FileShare.Read);
                Require(stream.Length == asset.Bytes && Convert.ToHexStringLower(SHA256.HashData(stream)) == asset.Sha256, "Output read-back failed.");
            }
            cancellationToken.ThrowIfCancellationRequested();
            OutputAncestors(staging); Require(!Directory.Exists(destination) && !File.Exists(destination), "Output destination became occupied.");
            // Clearing staging after the move keeps the finally block from deleting the delivered
            // folder.
            Directory.Move(staging, destination); staging = null;
            // outputPath reports the first output, the cartridge image.
            var finalOutputs = Outputs.Select(x => new { path = Path.Combine(destination, x.Name), bytes = x.Bytes, sha256 = x.Sha256 }).ToArray();
            return JsonSerializer.SerializeToDocument(new
            {
                schemaVersion = 1,
                success = true,
                target = Game,
                profileId = Game,
                sourceFingerprintSha256 = Fingerprint,
                outputPath = finalOutputs[0].path,
                outputs = finalOutputs,
                requiresMpe = false,
                report = new
                {
                    preparationMethod = "originals-authenticated-precomputed-native-output",
                    ownerAssetsVerified = true,
                    payloadAuthenticated = true,
                    qualifiedOutputBytesUnchanged = true,
                    unlockMilliseconds = timer.Elapsed.TotalMilliseconds,
                    compression = "deflate-raw",
                    noRuntimeConverterProcess = true
                }
            });
        }
        finally
        {
            // Key material and both buffers are zeroed on every exit path, successful or not.
            CryptographicOperations.ZeroMemory(prehash); CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(compressed); CryptographicOperations.ZeroMemory(plain);
            // On any failure before the move, the partial staging folder is removed, so the
            // destination never receives incomplete output.
            if (staging is not null && Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }
}

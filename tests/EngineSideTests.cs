/*
 * Tests for the engine-side pieces: ZIP and floppy-image originals, the C64 result finalization,
 * the Monkey package admission check and the payload header's key check. Every image, archive,
 * package and cartridge is made here at run time.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DiscUtils;
using DiscUtils.Fat;
using JalveTo.GameFiles;
using JalveTo.SierraCompiler;

namespace JalveTo.Tests;

/// <summary>
/// Each xUnit test gets a new instance of this class, so each test has its own temporary folder,
/// which Dispose deletes recursively afterwards.
/// </summary>
public sealed class EngineSideTests : IDisposable
{
    /// <summary>
    /// The seven AGI file names placed into the floppy and ZIP fixtures; the ZIP test drops the
    /// first one with Game[1..] to leave LOGDIR out and make the set incomplete.
    /// </summary>
    private static readonly string[] Game = ["LOGDIR", "PICDIR", "VIEWDIR", "SNDDIR", "OBJECT", "WORDS.TOK", "VOL.0"];
    private readonly string temp = Directory.CreateTempSubdirectory("engine-side-").FullName;

    public void Dispose() => Directory.Delete(temp, true);

    /// <summary>
    /// Formats a new double-density FAT floppy image at path with the volume label "SIERRA", then
    /// writes each named file with its own name as ASCII content, so a staged file's text shows
    /// which name, and so which image, it came from.
    /// </summary>
    private static void Floppy(string path, params string[] names)
    {
        using FileStream stream = File.Create(path);
        using FatFileSystem disk = FatFileSystem.FormatFloppy(stream, FloppyDiskType.DoubleDensity, "SIERRA");
        foreach (string name in names)
        {
            using Stream file = disk.OpenFile(name, FileMode.Create);
            file.Write(Encoding.ASCII.GetBytes(name));
        }
    }

    [Fact]
    public void DiskImagesAreOneSetStagedUnderTheirFolderName()
    {
        string folder = Path.Combine(temp, "Police Quest");
        Directory.CreateDirectory(folder);
        Floppy(Path.Combine(folder, "disk1.img"), Game);
        Floppy(Path.Combine(folder, "disk2.img"), "VOL.1");
        // TryRead is given the second image, which holds only VOL.1, yet the files it returns
        // cover both images of the folder.
        Assert.True(LibraryAgiDiskSource.TryRead(Path.Combine(folder, "disk2.img"), default, out var files));
        string staged;
        // Disposing the Staged instance removes its folder, which is why its path is saved first
        // and checked as gone afterwards.
        using (var stage = new LibraryAgiDiskSource.Staged(files, default))
        {
            staged = stage.Path;
            Assert.Equal("Police Quest", Path.GetFileName(staged));
            // Seven files from the first image plus VOL.1 from the second gives 8.
            Assert.Equal(Game.Length + 1, Directory.GetFiles(staged).Length);
            // The content "VOL.1" proves the file was copied from the second image rather than
            // created empty.
            Assert.Equal("VOL.1", File.ReadAllText(Path.Combine(staged, "VOL.1")));
        }
        Assert.False(Directory.Exists(staged));
    }

    /// <summary>
    /// Creates a ZIP whose entries are all under a GAME/ folder and have no content; only their
    /// names matter here. Returns the archive path.
    /// </summary>
    private string Zip(string name, params string[] files)
    {
        string zip = Path.Combine(temp, name);
        using ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        foreach (string file in files) archive.CreateEntry("GAME/" + file);
        return zip;
    }

    [Fact]
    public async Task ZipOriginalsReachTheEngineOnlyForTheirTitles()
    {
        var log = new List<string>();
        // Log lines are collected so the build's final C64 message can be looked for afterwards.
        var engine = new CompilerEngine(StubEngineRunTests.EngineRoot) { Log = log.Add };
        // The variable is process-wide, so its old value is kept and put back in the finally block
        // even when an assertion fails.
        string? profile = Environment.GetEnvironmentVariable("SGC_FRONTEND_PROFILE");
        Environment.SetEnvironmentVariable("SGC_FRONTEND_PROFILE", Path.Combine(temp, "profile"));
        try
        {
            // The ZIP's file name, without extension, comes back as the profile id, so the name is
            // what selects the title.
            string zip = Zip("pq1-64.zip", Game);
            using (JsonDocument scan = await engine.ScanAsync("c64", zip, default))
            {
                Assert.Equal("pq1-64", scan.RootElement.GetProperty("profile").GetProperty("id").GetString());
                // The build must be given the fingerprint from the scan of the same ZIP.
                string fingerprint = scan.RootElement.GetProperty("fingerprintSha256").GetString()!;
                using JsonDocument built = await engine.BuildAsync("c64", zip, Path.Combine(temp, "out"), fingerprint, new CompilerBuildOptions(), default);
            }
            Assert.Contains(log, line => line.StartsWith("Final C64 artifact after keyboard FIFO validation: "));
            // A complete set under a title that ZIPs are not accepted for is refused, and the
            // message names the titles that are.
            var refused = await Assert.ThrowsAsync<InvalidDataException>(() => engine.ScanAsync("c64", Zip("kq1-64.zip", Game), default));
            Assert.Contains("Police Quest and Space Quest II", refused.Message);
            // Game[1..] leaves out LOGDIR, so a title that is accepted still fails, this time with
            // a different message.
            var incomplete = await Assert.ThrowsAsync<InvalidDataException>(() => engine.ScanAsync("c64", Zip("sq2-64.zip", Game[1..]), default));
            Assert.StartsWith("Choose the complete original ZIP", incomplete.Message);
            // TryRead returns false for the temp directory itself.
            Assert.False(LibraryAgiDiskSource.TryRead(temp, default, out _));
        }
        finally
        {
            Environment.SetEnvironmentVariable("SGC_FRONTEND_PROFILE", profile);
        }
    }

    [Fact]
    public void FinalizeResultRefusesAWrongSizeOrTamperedOutput()
    {
        // A zero-filled buffer with a 16-byte ASCII signature at offset 0; the result document
        // reports this same length.
        byte[] crt = new byte[1050688];
        Encoding.ASCII.GetBytes("C64 CARTRIDGE   ").CopyTo(crt, 0);
        string path = Path.Combine(temp, "GAME.crt");
        File.WriteAllBytes(path, crt);
        // Builds a new result document on each call listing one output with the file's path, its
        // length and the lowercase SHA-256 of the original buffer, so after the file is rewritten
        // the listed hash no longer matches it.
        JsonDocument Result() => JsonSerializer.SerializeToDocument(new
        {
            outputs = new[] { new { path, bytes = crt.Length, sha256 = Convert.ToHexStringLower(SHA256.HashData(crt)) } }
        });
        // Every call uses target "c64" and passes temp as the fifth argument; only the output
        // folder and the format vary.
        JsonDocument Finalize(string output, string format) => C64KeyboardFifoExport.FinalizeResult("c64", output, "", format, temp, Result(), default);
        JsonDocument given = Result();
        // With format Auto and the output folder that holds the file, the very same document is
        // returned, not a copy.
        using (JsonDocument result = C64KeyboardFifoExport.FinalizeResult("c64", temp, "", "Auto", temp, given, default))
            Assert.Same(given, result);
        // Asking for EasyFlash2M with this file is refused.
        Assert.Throws<InvalidDataException>(() => Finalize(temp, "EasyFlash2M"));
        // An output folder other than the one the listed file is in is refused.
        Assert.Throws<InvalidDataException>(() => Finalize(Path.Combine(temp, "elsewhere"), "Auto"));
        // Rewriting the last byte as 1 keeps the length but changes the SHA-256, so only the hash
        // check can catch it.
        File.WriteAllBytes(path, [.. crt[..^1], 1]);
        Assert.Throws<InvalidDataException>(() => Finalize(temp, "Auto"));
    }

    [Fact]
    public void MonkeyPackageIsAvailableOnlyWhenCompleteAndUntouched()
    {
        // IsAvailable gets its root through a delegate; the package must sit under
        // targets/<Target> below that root.
        string folder = Path.Combine(temp, "targets", MonkeyNativeAtariRoutes.Target);
        Directory.CreateDirectory(folder);
        byte[] payload = RandomNumberGenerator.GetBytes(64);
        string payloadPath = Path.Combine(folder, NativeMonkeyAssetPayload.PayloadFileName);
        File.WriteAllBytes(payloadPath, payload);
        // The manifest lists exactly one file with its lowercase SHA-256, next to the fixed format
        // name, target, requirements and flags.
        File.WriteAllText(Path.Combine(folder, "runtime-manifest.json"), JsonSerializer.Serialize(new
        {
            format = "native-monkey-originals-locked-1", target = MonkeyNativeAtariRoutes.Target,
            requirements = MonkeyNativeAtariRoutes.Requirements, requiresOriginals = true, requiresMpe = false,
            files = new[] { new { path = NativeMonkeyAssetPayload.PayloadFileName, sha256 = Convert.ToHexStringLower(SHA256.HashData(payload)) } }
        }));
        Assert.True(MonkeyNativeAtariRoutes.IsAvailable(() => temp));
        // One file that the manifest does not list is enough to make the package unavailable.
        File.WriteAllText(Path.Combine(folder, "extra.txt"), "");
        Assert.False(MonkeyNativeAtariRoutes.IsAvailable(() => temp));
        // Removing the extra file brings back the exact listed set, so the next refusal comes from
        // the changed hash alone.
        File.Delete(Path.Combine(folder, "extra.txt"));
        // Flipping the lowest bit of the first byte keeps the size but changes the SHA-256.
        payload[0] ^= 1;
        File.WriteAllBytes(payloadPath, payload);
        Assert.False(MonkeyNativeAtariRoutes.IsAvailable(() => temp));
    }

    [Theory]
    [InlineData("extra", null)]
    [InlineData(null, "nonce")]
    public void PayloadHeaderNeedsExactlyItsKeys(string? added, string? removed)
    {
        // The twelve keys, each with the value "x"; the values are not checked before the key set,
        // because the expected message is about the fields alone.
        var header = new[] { "format", "gameId", "editionId", "payloadVersion", "sourceFingerprintSha256", "keyDerivation",
            "compression", "salt", "nonce", "uncompressedBytes", "compressedBytes", "outputs" }.ToDictionary(key => key, key => "x");
        // Adding one key gives thirteen keys, and removing one gives eleven; both cases must fail
        // the same way.
        if (added != null) header[added] = "x";
        if (removed != null) header.Remove(removed);
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(header);
        string path = Path.Combine(temp, NativeMonkeyAssetPayload.PayloadFileName);
        // The file is the 8-byte ASCII marker, the JSON length as a 4-byte unsigned integer in the
        // machine's byte order, the JSON itself, and then 32 more bytes.
        File.WriteAllBytes(path, [.. Encoding.ASCII.GetBytes("MHSENC01"), .. BitConverter.GetBytes((uint)json.Length), .. json, .. new byte[32]]);
        var error = Assert.Throws<InvalidDataException>(() => NativeMonkeyAssetPayload.ValidatePayload(path));
        Assert.Equal("Invalid payload header fields.", error.Message);
    }
}

/*
 * Runs the app's CompilerEngine against the stand-in engine in stubs/engine: scans and builds for
 * atari (through PublicAtariLauncher) and dungeon-master (through DungeonMasterNativeLauncher), and both
 * launchers started by hand with wrong arguments or without their payload. Needs the launchers
 * built (dotnet build JalveTo.slnx). Game folders are made at run time, named after catalog profile ids.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using JalveTo.SierraCompiler;

namespace JalveTo.Tests;

public sealed class StubEngineRunTests : IDisposable
{
    /// <summary>The stand-in engine of this checkout, which the other test classes use too.</summary>
    internal static readonly string EngineRoot = Path.Combine(RepositoryRoot(), "stubs", "engine");
    private readonly string folder = Directory.CreateTempSubdirectory("sgc-stub-engine-").FullName;
    private readonly string? savedProfile = Environment.GetEnvironmentVariable("SGC_FRONTEND_PROFILE");
    private readonly CompilerEngine engine = new(EngineRoot);

    public StubEngineRunTests()
        => Environment.SetEnvironmentVariable("SGC_FRONTEND_PROFILE", Path.Combine(folder, "profile"));

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SGC_FRONTEND_PROFILE", savedProfile);
        Directory.Delete(folder, true);
    }

    private static string RepositoryRoot()
    {
        DirectoryInfo? candidate = new(AppContext.BaseDirectory);
        while (candidate != null && !File.Exists(Path.Combine(candidate.FullName, "JalveTo.slnx")))
            candidate = candidate.Parent;
        return candidate?.FullName ?? throw new DirectoryNotFoundException("JalveTo.slnx not found.");
    }

    /// <summary>Runs a program to its end within timeout milliseconds and returns its exit code and what it printed.</summary>
    internal static async Task<(int ExitCode, string Output, string Error)> Run(string file, int timeout, params string[] arguments)
    {
        var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (string argument in arguments)
            start.ArgumentList.Add(argument);
        using Process process = Process.Start(start)!;
        Task<string> output = process.StandardOutput.ReadToEndAsync(), error = process.StandardError.ReadToEndAsync();
        Assert.True(process.WaitForExit(timeout));
        return (process.ExitCode, await output, await error);
    }

    /// <summary>A small AGI version 2 game: four directories of two used entries each, OBJECT, WORDS.TOK and VOL.0.</summary>
    private string AgiGame(string id) => AgiGame(folder, id);

    internal static string AgiGame(string parent, string id)
    {
        string game = Directory.CreateDirectory(Path.Combine(parent, id)).FullName;
        foreach (string name in new[] { "LOGDIR", "PICDIR", "VIEWDIR", "SNDDIR" })
            File.WriteAllBytes(Path.Combine(game, name), [0, 0, 0, 0xFF, 0xFF, 0xFF, 0, 0, 5]);
        File.WriteAllText(Path.Combine(game, "OBJECT"), "objects");
        File.WriteAllText(Path.Combine(game, "WORDS.TOK"), "words");
        File.WriteAllBytes(Path.Combine(game, "VOL.0"), Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat(id, 500))));
        return game;
    }

    /// <summary>Checks then builds, and returns the single output file after matching it to the result.</summary>
    private async Task<byte[]> CheckAndBuild(string target, string source)
    {
        string fingerprint;
        using (JsonDocument scan = await engine.ScanAsync(target, source, CancellationToken.None))
        {
            Assert.True(scan.RootElement.GetProperty("recognized").GetBoolean());
            if (target == "dungeon-master") DungeonMasterNativeRoutes.VerifyScan(scan.RootElement);
            fingerprint = scan.RootElement.GetProperty("fingerprintSha256").GetString()!;
        }
        string output = Path.Combine(folder, "out-" + target);
        using JsonDocument result = await engine.BuildAsync(target, source, output, fingerprint, new CompilerBuildOptions(), CancellationToken.None);
        JsonElement item = Assert.Single(result.RootElement.GetProperty("outputs").EnumerateArray());
        byte[] bytes = File.ReadAllBytes(item.GetProperty("path").GetString()!);
        Assert.Equal(item.GetProperty("bytes").GetInt64(), bytes.Length);
        Assert.Equal(Path.GetFullPath(output), Path.GetDirectoryName(item.GetProperty("path").GetString()));
        return bytes;
    }

    [Fact]
    public async Task AtariBuildRunsThePublicAtariLauncher()
    {
        byte[] cartridge = await CheckAndBuild("atari", AgiGame("sq2-64"));
        Assert.Equal(1048592, cartridge.Length);
        Assert.Equal("CART", Encoding.ASCII.GetString(cartridge, 0, 4));
    }

    [Fact]
    public async Task DungeonMasterBuildRunsTheNativeConverterLauncher()
    {
        string originals = Directory.CreateDirectory(Path.Combine(folder, "Dungeon Master")).FullName;
        File.WriteAllBytes(Path.Combine(originals, "GRAPHICS.DAT"), new byte[40000]);
        File.WriteAllBytes(Path.Combine(originals, "dungeon.dat"), new byte[3000]);
        byte[] cartridge = await CheckAndBuild("dungeon-master", originals);
        Assert.Equal(4202560, cartridge.Length);
    }

    [Theory]
    [InlineData("atari", "PublicAtariLauncher", true, "The public Atari compiler payload is incomplete.")]
    [InlineData("dungeon-master-native", "DungeonMaster-Native-Converter", false, "Use --originals <absolute folder>")]
    [InlineData("dungeon-master-native", "DungeonMaster-Native-Converter", true, "The packaged Dungeon Master converter is incomplete.")]
    public async Task LauncherStartedByHandFailsWithItsOwnMessage(string part, string name, bool withoutPayload, string message)
    {
        string directory = Path.Combine(EngineRoot, "targets", part);
        if (withoutPayload)
        {
            // Two folders below a root that holds neither the tools nor the payload.
            string copy = Directory.CreateDirectory(Path.Combine(folder, "package", "targets", part)).FullName;
            foreach (string file in Directory.GetFiles(directory, name + "*"))
                File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
            directory = copy;
        }
        // Absolute paths make the arguments right for the converter, so only its payload is missing.
        var (exitCode, _, error) = await Run(Path.Combine(directory, name + (OperatingSystem.IsWindows() ? ".exe" : "")), 30000, withoutPayload
            ? ["--originals", folder, "--output", Path.Combine(folder, "cartridge.crt")]
            : ["--originals", "relative"]);
        Assert.Equal(1, exitCode);
        Assert.Contains(message, error);
    }
}

/*
 * The command-line start: the --build line's rules, a build of an AGI folder through the
 * stand-in engine that prints the build JSON and leaves the image, and the screenshot preview
 * started as the built app under xvfb-run.
 */
using JalveTo.SierraCompiler;

namespace JalveTo.Tests;

public sealed class ProgramTests
{
    /// <summary>
    /// Each line breaks one rule of the build line: an extra --mode option, --target given twice,
    /// --target with no value, an upper-case target, no --output, and no --source for c64.
    /// </summary>
    [Theory]
    [InlineData("--build", "--target", "c64", "--output", "/tmp/o", "--mode", "x")]
    [InlineData("--build", "--target", "c64", "--target", "c64", "--output", "/tmp/o", "--source", "/tmp/s")]
    [InlineData("--build", "--target", "--output", "/tmp/o")]
    [InlineData("--build", "--target", "C64", "--output", "/tmp/o", "--source", "/tmp/s")]
    [InlineData("--build", "--target", "c64", "--source", "/tmp/s")]
    [InlineData("--build", "--target", "c64", "--output", "/tmp/o")]
    public void BuildLineIsRefused(params string[] args)
        => Assert.Throws<ArgumentException>(() => Program.ParseBuildArguments(args));

    /// <summary>
    /// muleplus is the one target shown here that may leave --source out, and Source is then null.
    /// </summary>
    [Fact]
    public void MuleBuildNeedsNoSource()
        => Assert.Null(Program.ParseBuildArguments(["--build", "--target", "muleplus", "--output", "/tmp/o"]).Source);

    [Fact]
    public void CommandLineBuildPrintsTheResultAndLeavesTheImage()
    {
        string folder = Directory.CreateTempSubdirectory("sgc-cli-").FullName;
        // Both variables and Console.Out are process-wide, so they are saved here and restored in
        // finally.
        string? savedRoot = Environment.GetEnvironmentVariable("AGI64_ENGINE_ROOT"), savedProfile = Environment.GetEnvironmentVariable("SGC_FRONTEND_PROFILE");
        TextWriter savedOut = Console.Out;
        try
        {
            Environment.SetEnvironmentVariable("AGI64_ENGINE_ROOT", StubEngineRunTests.EngineRoot);
            Environment.SetEnvironmentVariable("SGC_FRONTEND_PROFILE", Path.Combine(folder, "profile"));
            var printed = new StringWriter();
            Console.SetOut(printed);
            string output = Path.Combine(folder, "out");
            // Main is private and static, so it is called through reflection; the argument array
            // is wrapped as its single parameter, and the returned object is the exit code.
            int code = (int)typeof(Program).GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
                .Invoke(null, [new[] { "--build", "--target", "c64", "--source", StubEngineRunTests.AgiGame(folder, "kq1-64"), "--output", output }])!;
            Assert.Equal(0, code);
            // The printed build JSON is compact, with no space after the colon.
            Assert.Contains("\"success\":true", printed.ToString());
            // The output folder ends up with exactly one .crt image.
            Assert.Single(Directory.GetFiles(output, "*.crt"));
        }
        finally
        {
            Console.SetOut(savedOut);
            Environment.SetEnvironmentVariable("AGI64_ENGINE_ROOT", savedRoot);
            Environment.SetEnvironmentVariable("SGC_FRONTEND_PROFILE", savedProfile);
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// A known view exits with 0, prints its JSON to standard output and writes the PNG; an unknown
    /// view exits with 1 and prints its message to standard error.
    /// </summary>
    [Theory]
    [InlineData("cancelling", 0, "\"passed\": true")]
    [InlineData("bogus", 1, "Choose a supported preview view.")]
    public async Task ScreenshotPreviewRendersTheViewOrRefusesIt(string view, int exitCode, string printed)
    {
        string folder = Directory.CreateTempSubdirectory("sgc-preview-").FullName;
        try
        {
            // Starts the built executable from the test output folder under xvfb-run, whose -a
            // flag picks a free display number, with a 120-second limit.
            var (code, output, error) = await StubEngineRunTests.Run("xvfb-run", 120000,
                "-a", Path.Combine(AppContext.BaseDirectory, "JalveToSierraCompiler"), "--render-preview", Path.Combine(folder, "shot.png"), "--view", view);
            Assert.Equal(exitCode, code);
            Assert.Contains(printed, exitCode == 0 ? output : error);
            // The PNG exists exactly when the exit code is 0.
            Assert.Equal(exitCode == 0, File.Exists(Path.Combine(folder, "shot.png")));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}

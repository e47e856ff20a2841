/*
 * Declares the signatures of the asynchronous scan and build steps, each of which returns a JSON
 * document and can be cancelled, and holds the release notes text for the current version.
 */
namespace JalveTo.SierraCompiler;

using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// JsonDocument is IDisposable, so whoever receives the result must dispose it to return its pooled
/// memory.
/// </summary>
internal delegate Task<JsonDocument> SgcScan(string target, string source,
    CancellationToken cancellation);
/// <summary>
/// A build takes the same target and source as a scan, plus an output, a fingerprint and build
/// options.
/// </summary>
internal delegate Task<JsonDocument> SgcBuild(string target, string source,
    string output, string fingerprint, CompilerBuildOptions options,
    CancellationToken cancellation);

internal static class SgcReleaseNews {
    /// <summary>
    /// Paragraphs are separated by blank lines. Because this is a const, its text is compiled into
    /// every place that uses it.
    /// </summary>
    internal const string Current =
        "Sierra Game Compiler 2.3.24\n\n• Restored game screenshots and updated the Featured order, with Dungeon Master followed by Sidewinder.\n\n• Smaller downloads and faster native Atari Monkey Island preparation after checking your supported original files.\n\n• Gold Rush! C64 Auto selects a large enough cartridge for Steam Classic originals, with picture compression enabled or disabled.\n\n• Updated C64 King’s Quest I and Space Quest I with prepared scenes and the latest gameplay and input fixes. C64 AGI keyboard input keeps typed characters in order.\n\nKnown issue: King’s Quest I’s final coronation image does not update correctly.\n\nYour original files remain unchanged.";
}

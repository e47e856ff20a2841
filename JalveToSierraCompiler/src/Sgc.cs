/*
 * Declares two asynchronous callback signatures that both return a JsonDocument: a build that
 * takes target, source, output, fingerprint and options, and a scan that takes only target and
 * source.
 */
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace JalveTo.SierraCompiler;

internal delegate Task<JsonDocument> SgcBuild(string target, string source, string output,
    string fingerprint, CompilerBuildOptions options, CancellationToken cancellation);

internal delegate Task<JsonDocument> SgcScan(string target, string source,
    CancellationToken cancellation);

/*
 * Maps a target computer and game to a fixed size estimate, two counts and a user-facing note, and
 * declares immutable records for offered games, prepared builds, finished outputs and batch
 * progress. Estimate tests special native combinations before the general per-target rules, so the
 * order of its checks decides which estimate wins. Allocated rounds a byte count up to whole
 * allocation units.
 */
using System;
using System.Collections.Generic;

namespace JalveTo.SierraCompiler;

internal static class SgcLibraryEstimates
{
    /// <summary>
    /// 20 × 1048576 = 20,971,520 bytes, a fixed 20 MiB allowance.
    /// </summary>
    internal const long ReportAllowanceBytes = 20L * 1048576;
    /// <summary>
    /// 512 MiB, counted once per build.
    /// </summary>
    internal const long WorkingAllowancePerBuildBytes = 512L * 1048576;
    /// <summary>
    /// Used only for the kq1-64 first-disk and combined outputs on c64.
    /// </summary>
    internal const long FirstDiskBytes = 174848;
    /// <summary>
    /// Matching is ordinal and case-sensitive. On c64, games in this set get the 1 MiB estimate
    /// when no recognised format or high-resolution option applies.
    /// </summary>
    private static readonly HashSet<string> OneMegabyteC64 = new(StringComparer.Ordinal)
    {
        "bc-64", "duck-64", "kq1-64", "lsl-64", "goose-64", "sq1-64"
    };
    /// <summary>
    /// On atari, only these games get the smaller estimate, and only without HighResolutionBW.
    /// </summary>
    private static readonly HashSet<string> OneMegabyteAtari = new(StringComparer.Ordinal)
    {
        "bc-64", "goose-64", "sq1-64"
    };

    /// <summary>
    /// Checks run in order. For example, atari with muleplus when MulePlusNativeRoutes reports it
    /// unavailable skips the native branch and reaches the zero estimate below. Any target not
    /// listed ends in ArgumentException.
    /// </summary>
    internal static SgcOutputEstimate Estimate(string target, string game, RememberedRoute route)
    {
        if (target == "atari" && game == "monkey-native-atari")
            return new SgcOutputEstimate(4286496, 2, 1, "Native 4MB Type 63 cartridge and blank save disk; requires 128KB RAM.");
        if (target == "c128-native" && game == "muleplus" && MulePlusNativeRoutes.IsAvailable(target))
            return new SgcOutputEstimate(1056355, 3, 1, "Native C128 cartridge and attribution notices for the 40-column VIC display; saving is unavailable.");
        if (target == "atari" && game == "muleplus" && MulePlusNativeRoutes.IsAvailable(target))
            return new SgcOutputEstimate(1055283, 3, 1, "Native Atari XL/XE Atarimax cartridge and attribution notices; requires 64KB RAM and MultiJoy for four controllers. Saving is unavailable.");
        if (target != "c64" && game is "muleplus" or "muleplus-f18a")
            return new SgcOutputEstimate(0, 0, 0, "Native MULE+ is in development; no prepared output is selected yet.");
        // Every other c128-native game gets the same estimate; muleplus without a native route was
        // already caught above.
        if (target == "c128-native")
            return new SgcOutputEstimate(1868864, 4, 1, "Native C128 cartridge, blank save disk, notices and instructions; requires 64KB VDC RAM and an 80-column display.");
        if (target == "c64" && game == "another-world") return new SgcOutputEstimate(4202560, 1, 1, "Approximate game files; edition and settings can change the result.");
        if (target == "c64" && game == "sidewinder") return new SgcOutputEstimate(819200, 1, 1, "Native C64 D81 disk; requires a 1581-compatible drive or disk-image device.");
        if (target == "c64" && game == "muleplus") return new SgcOutputEstimate(1050688, 1, 1, "Approximate game files; edition and settings can change the result.");
        if (target == "c64")
        {
            // HighResolutionBW overrides OutputFormat. For example, duck-64 with an unrecognised
            // format gives 1050688, and kq1-64 with HighResolutionBW gives 2099264.
            long result = route.Options.HighResolutionBW ? 2099264 : route.Options.OutputFormat switch
            {
                "EasyFlash1M" => 1050688,
                "EasyFlash2M" => 2101312,
                "EasyFlash4M" => 4202560,
                "MagicDesk2M" => 2099264,
                _ => OneMegabyteC64.Contains(game) ? 1050688 : 2099264
            };
            // The first-disk output ignores the cartridge size computed above.
            if (game == "kq1-64" && route.OutputKind == "first-disk")
                return new SgcOutputEstimate(FirstDiskBytes, 1, 1, "First-disk output uses its fixed recipe.");
            // With EasyFlash1M this gives 1050688 + 174848 = 1225536 bytes.
            if (game == "kq1-64" && route.OutputKind == "both")
                return new SgcOutputEstimate(result + FirstDiskBytes, 2, 2, "Cartridge and first disk; separate output folders.");
            return new SgcOutputEstimate(result, 1, 1, "Approximate game files; edition and settings can change the result.");
        }
        if (target == "atari")
            return new SgcOutputEstimate(route.Options.HighResolutionBW || !OneMegabyteAtari.Contains(game) ? 2097168 : 1048592, 1, 1, "Approximate game files; edition and settings can change the result.");
        if (target == "msx2") return new SgcOutputEstimate(4194304, 1, 1, "Approximate game files; edition and settings can change the result.");
        if (target == "adam") return new SgcOutputEstimate(2097152, 1, 1, "Approximate game files; edition and settings can change the result.");
        if (target == "ti99")
            return new SgcOutputEstimate(game == "bc-64" ? 2785843 : game == "kq1-64" ? 2809997 : 2822132, 2, 1, "Approximate BIN and RPK game files.");
        throw new ArgumentException("Choose an offered computer before estimating outputs.");
    }

    /// <summary>
    /// Rounds up to a multiple of unit, so 1 → 4096, 4096 → 4096, 4097 → 8192 and 0 → 0. Overflow
    /// throws OverflowException, and unit 0 throws DivideByZeroException.
    /// </summary>
    internal static long Allocated(long bytes, long unit = 4096)
    {
        return checked((bytes + unit - 1) / unit * unit);
    }
}

internal sealed record SgcOffering(
    string Id,
    string Title,
    string Target,
    bool Other = false,
    string OriginalProfileId = null,
    string CompilerTarget = null,
    bool Available = true)
{
    /// <summary>
    /// Falls back to Id when no original profile was given.
    /// </summary>
    internal string ProfileId => OriginalProfileId ?? Id;
    internal bool F18aEnhanced => CompilerTarget == "adam-f18a";
    internal bool NativeAdamKq1 => Id == "kq1-adam-f18a-128k";
    internal bool NativeMonkeyAtari => Id == "monkey-native-atari";
    internal bool NativeDungeonMaster => Id == DungeonMasterNativeRoutes.Target;
    /// <summary>
    /// CompilerTarget is checked for null before it is passed to MulePlusNativeRoutes.
    /// </summary>
    internal bool NativeMule => Other && CompilerTarget != null && MulePlusNativeRoutes.IsNativeTarget(CompilerTarget);
}

internal sealed record SgcPreparation(
    string GameId,
    string Title,
    string Target,
    string Source,
    string Output,
    string Fingerprint,
    CompilerBuildOptions Options);

internal sealed record SgcCompletedOutput(
    string GameId,
    string Target,
    string Output,
    System.Text.Json.JsonElement Receipt);

/// <summary>
/// Completed and Total are counts for the whole batch.
/// </summary>
internal sealed record SgcBatchProgress(
    string Message,
    int Completed,
    int Total);

internal sealed record SgcPreparationStage(
    string GameId,
    string Title,
    string Target,
    string Output,
    string Phase);

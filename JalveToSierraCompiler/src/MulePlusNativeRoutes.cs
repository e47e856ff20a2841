/*
 * Describes the native MULE+ builds for each computer: whether a build is available, the
 * requirement and settings text shown to users, and the offerings listed for a computer. Target
 * names come in two forms. Bare computer names such as "atari" or "adam" go to IsAvailable,
 * Offerings and Requirements. Offerings turns them into "muleplus-" backend names, which
 * IsNativeTarget recognizes.
 */
namespace JalveTo.SierraCompiler;

internal static class MulePlusNativeRoutes
{
    internal const string C128BundleSha256 = "b07154a795e38f5875f3e1ec6656c668fab8322130da8fe72f91c1e5015066a5";
    internal const string AtariBundleSha256 = "4922038ab27c73deac86144bf26e1bbb55d807ad083e8d77f0ac26da7203267a";
    internal const string AdamBundleSha256 = "5e45f3b2c174e2c8fa6d75d8893d9c69a5edfbba628dc12d2b401f86140989c3";
    internal const string AdamF18aBundleSha256 = "51ed710e8732eeb2901d907c8e2db415daf582fb093c25d0c696210763e49b29";
    internal static readonly string[] BackendTargets = { "muleplus-atari", "muleplus-msx2", "muleplus-adam", "muleplus-adam-f18a", "muleplus-ti99", "muleplus-c128-native" };
    /// <summary>
    /// A computer counts as available only when its hash constant holds 64 characters; "msx2",
    /// "ti99" and any other name give false.
    /// </summary>
    internal static bool IsAvailable(string target) => target switch
    {
        "c128-native" => C128BundleSha256.Length == 64,
        "atari" => AtariBundleSha256.Length == 64,
        "adam" => AdamBundleSha256.Length == 64,
        "adam-f18a" => AdamF18aBundleSha256.Length == 64,
        _ => false
    };
    /// <summary>
    /// Exact ordinal match against BackendTargets, so "MulePlus-atari" or a bare "atari" returns
    /// false.
    /// </summary>
    internal static bool IsNativeTarget(string target) => BackendTargets.Contains(target, StringComparer.Ordinal);
    internal static bool IsMuleTarget(string target) => target == "muleplus" || IsNativeTarget(target);
    /// <summary>
    /// Requirements throws ArgumentException for a name outside its list, so target must be a bare
    /// computer name, for example "atari" rather than "muleplus-atari".
    /// </summary>
    internal static string SettingsDescription(string target, bool available) => (available ? "Ready to prepare with the included VALROVO score. " : "Native MULE+ is in development and cannot be prepared yet. ") +
        "Supports one through four humans with AI for the other colonists. This edition uses its fixed native recipe. " + Requirements(target);
    internal static IEnumerable<SgcOffering> Offerings(string target)
    {
        // The C64 gets no native MULE+ offering, so the sequence is empty.
        if (target == "c64")
        {
            yield break;
        }
        // The backend name is built by prefixing the computer name, so "adam" yields
        // "muleplus-adam", which is one of the BackendTargets entries.
        yield return new SgcOffering("muleplus", "MULE+", target, true, null, "muleplus-" + target, IsAvailable(target));
        if (target == "adam")
        {
            // The ADAM also gets a second offering whose availability is checked under the
            // separate "adam-f18a" key.
            yield return new SgcOffering("muleplus-f18a", "MULE+ — ADAM F18A", target, true, null, "muleplus-adam-f18a", IsAvailable("adam-f18a"));
        }
    }
    /// <summary>
    /// The Atari text depends on IsAvailable("atari"), so changing that hash constant changes what
    /// users read.
    /// </summary>
    internal static string Requirements(string target) => target switch
    {
        "atari" => "64KB Atari XL/XE, a 1MB Atarimax cartridge and MultiJoy 4/8 for four controllers. " + (IsAvailable(target) ? "Includes the existing Atari MPE artwork, font and VALROVO score. Saving is unavailable." : "The graphical cartridge is still being checked against the maintained artwork."),
        "msx2" => "MSX2 with 512KB mapper RAM, MSX-DOS 2 or Nextor, and disk storage. Two joysticks and separate keyboard auction controls support four humans. Saving is optional.",
        "adam" => "NTSC ADAM with 128KB RAM and ADAMnet disk storage. Includes the C64 artwork and VALROVO score. Two sticks and both keypads support four humans; two players share each controller during auctions. Saving is unavailable.",
        "adam-f18a" => "NTSC ADAM with F18A video, 128KB RAM and ADAMnet disk storage. Uses the stock-compatible graphics mode with the C64 artwork and VALROVO score. Two sticks and both keypads support four humans; two players share each controller during auctions. Saving is unavailable.",
        "ti99" => "TI-99/4A with 32KB expansion and a banked cartridge. Two joysticks and separate keyboard auction controls support four humans. Disk storage is optional for saving.",
        "c128-native" => "128KB C128 with its 40-column VIC display and a Magic Desk 128 cartridge. Includes the C64 artwork and VALROVO score. Two joysticks and separate keyboard auction controls support four humans. Saving is unavailable.",
        _ => throw new ArgumentException("Choose a native MULE+ computer.")
    };
}

internal sealed record SgcOutputEstimate(long Bytes, int Files, int Builds, string Note);

/*
 * Holds release-note text as one compile-time constant string, with a heading line, then a blank
 * line, then bullet items.
 */
namespace JalveTo.SierraCompiler;

internal static class SgcReleaseNews
{
    /// <summary>
    /// Lines are separated by \n characters, so any display must keep newlines for each bullet to
    /// appear on its own line.
    /// </summary>
    internal const string Current = "Sierra Game Compiler 2.3.19 — Mac\n\n• Sidewinder Native for Commodore 64 now accepts the SystemZ v5.0 Amiga edition as well as the original Amiga edition.\n• Extract SideWinder.zip first, then select the .adf file in Locate files. Your original files remain unchanged.\n• Selected script and native-condition updates improve Atari Space Quest 0, I and II, and C64 Space Quest II. Results vary by game and scene.";
}

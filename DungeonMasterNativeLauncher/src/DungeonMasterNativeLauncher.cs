/*
 * Checks the two absolute path arguments and finds Node.js, a loader module and the compiled
 * converter relative to the launcher's own folder. It then starts Node with the loader preloaded
 * and every path quoted by QuoteArgument. The child's output and error bytes are copied to the
 * console while it runs, and its exit code is returned; any exception is printed as one line with
 * exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

/// <summary>
/// Native launcher for the Dungeon Master converter. It checks its arguments and the
/// bundled files, runs the packaged converter script under the bundled Node.js, passes
/// its output and error streams through to the console, and returns its exit code.
/// </summary>
internal static class DungeonMasterNativeLauncher
{
    // Quotes one argument for the Windows command line so that spaces, quotes and
    // backslashes reach the child process unchanged:
    // Hello there  →  "Hello there", and Say "hi"  →  "Say \"hi\"".
    private static string QuoteArgument(string argument)
    {
        var quoted = new StringBuilder("\"");
        int backslashes = 0;

        foreach (char character in argument)
        {
            if (character == '\\')
            {
                backslashes++;
            }
            else
            {
                if (character == '"')
                {
                    // Each pending backslash before a quote is doubled, plus one to escape the
                    // quote: a\"b becomes a\\\"b.
                    quoted.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    // Backslashes not followed by a quote are literal and pass through as counted.
                    quoted.Append('\\', backslashes);
                }

                quoted.Append(character);
                backslashes = 0;
            }
        }

        // Trailing backslashes are doubled so the closing quote stays unescaped: C:\out\ becomes
        // "C:\out\\".
        return quoted.Append('\\', backslashes * 2).Append('"').ToString();
    }

    private static int Main(string[] args)
    {
        try
        {
            // Exactly "--originals <path> --output <path>", both paths absolute.
            if (args.Length != 4 || (args[0] != "--originals" || args[2] != "--output")
                || !Path.IsPathRooted(args[1]) || !Path.IsPathRooted(args[3]))
            {
                // Caught below, so wrong order, wrong count or relative paths exit with code 1.
                throw new ArgumentException("Use --originals <absolute folder> --output <absolute cartridge file>.");
            }

            // The bundled tools live two folders above the launcher's own folder.
            string launcherDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // GetFullPath collapses the ".." segments into a plain absolute folder.
            string resourceDirectory = Path.GetFullPath(Path.Combine(launcherDirectory, "..", ".."));

            // Node.js, the bytecode loader and the compiled script must all be present.
            string node = Path.Combine(resourceDirectory, "tools", "node", "node.exe");
            string loader = Path.Combine(resourceDirectory, "tools", "compiler", "bytecode-loader.cjs");
            string script = Path.Combine(launcherDirectory, "dungeon-master-converter.jsc");

            if (!File.Exists(node) || !File.Exists(loader) || !File.Exists(script))
            {
                throw new FileNotFoundException("The packaged Dungeon Master converter is incomplete.");
            }

            // Both output streams are redirected and copied through to the console as they arrive.
            var startInfo = new ProcessStartInfo(node);
            // Node's -r loads the loader module before the script runs.
            startInfo.Arguments = "-r " + QuoteArgument(loader) + " " + QuoteArgument(script)
                + " --originals " + QuoteArgument(args[1]) + " --output " + QuoteArgument(args[3]);
            startInfo.WorkingDirectory = launcherDirectory;
            // Must be false for redirection and for EnvironmentVariables to take effect.
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;

            // Keep inherited Node.js settings from injecting extra modules or search paths.
            startInfo.EnvironmentVariables.Remove("NODE_OPTIONS");
            startInfo.EnvironmentVariables.Remove("NODE_PATH");

            using (Process converter = Process.Start(startInfo))
            {
                // Both copies start before waiting so neither pipe fills and stalls the child.
                System.Threading.Tasks.Task copyOutput = converter.StandardOutput.BaseStream.CopyToAsync(Console.OpenStandardOutput());
                System.Threading.Tasks.Task copyError = converter.StandardError.BaseStream.CopyToAsync(Console.OpenStandardError());

                converter.WaitForExit();
                // WaitForExit can return before the copies finish; this keeps output from being
                // lost.
                System.Threading.Tasks.Task.WaitAll(copyOutput, copyError);
                return converter.ExitCode;
            }
        }
        catch (Exception problem)
        {
            Console.Error.WriteLine(problem.Message);
            return 1;
        }
    }
}

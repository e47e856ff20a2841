/*
 * Finds a bundled Node runtime, a loader script and a payload by path relative to this executable,
 * then runs Node with the loader preloaded and the payload as its script. Each caller argument is
 * passed on after quoting. The child's output and error lines are relayed to the console as they
 * arrive, and its exit code is returned. Any exception prints a prefixed message and returns 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

internal static class PublicAtariLauncher
{
    /// <summary>
    /// Quotes one argument by Windows command-line rules. Backslashes count as literal unless a
    /// quote follows them. For `a\"b`, the one backslash becomes three before the escaped quote,
    /// giving `"a\\\"b"`.
    /// </summary>
    private static string Quote(string value)
    {
        StringBuilder argument = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char character in value)
        {
            if (character == '\\')
            {
                backslashes += 1;
                continue;
            }

            if (character == '"')
                argument.Append('\\', backslashes * 2 + 1);
            else
                argument.Append('\\', backslashes);

            argument.Append(character);
            backslashes = 0;
        }

        // Trailing backslashes are doubled so they don't escape the closing quote. For example,
        // `C:\dir\` becomes `"C:\dir\\"`.
        argument.Append('\\', backslashes * 2);
        return argument.Append('"').ToString();
    }

    private static int Main(string[] arguments)
    {
        try
        {
            string toolDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The root is two directories above the executable's directory.
            string root = Path.GetFullPath(Path.Combine(toolDirectory, "..", ".."));
            string node = Path.Combine(root, "tools", "node", "node.exe");
            string loader = Path.Combine(root, "tools", "compiler", "bytecode-loader.cjs");
            string payload = Path.Combine(toolDirectory, "agi-antic.jsc");
            // Checking all three files first gives a clear message instead of a Node start-up
            // error.
            foreach (string required in new[] { node, loader, payload })
            {
                if (!File.Exists(required))
                    throw new FileNotFoundException("The public Atari compiler payload is incomplete.", required);
            }

            StringBuilder runtimeArguments = new StringBuilder("-r ")
                .Append(Quote(loader)).Append(' ')
                .Append(Quote(payload));
            foreach (string argument in arguments)
                runtimeArguments.Append(' ').Append(Quote(argument));

            ProcessStartInfo runtime = new ProcessStartInfo(node, runtimeArguments.ToString())
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Empty values keep inherited Node options and module search paths from changing how
            // the child runs.
            runtime.EnvironmentVariables["NODE_OPTIONS"] = "";
            runtime.EnvironmentVariables["NODE_PATH"] = "";
            using (Process process = new Process { StartInfo = runtime })
            {
                process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs output)
                {
                    if (output.Data != null)
                        Console.Out.WriteLine(output.Data);
                };
                process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs output)
                {
                    if (output.Data != null)
                        Console.Error.WriteLine(output.Data);
                };
                if (!process.Start())
                    throw new InvalidOperationException("The bundled Node runtime did not start.");
                // Reading both streams at once stops a full pipe from stalling the child.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("Public Atari compiler: " + error.Message);
            return 1;
        }
    }
}

/*
 * Runs the shared library shell's own checks (with the storage picker's) on the headless platform.
 */
using Avalonia.Headless.XUnit;
using JalveTo.DesktopLibrary;

namespace JalveTo.Tests;

public sealed class LibraryShellTests
{
    [AvaloniaFact]
    public void ShellChecksPass()
    {
        Assert.True(LibraryShellChecks.Run() > 0);
    }
}

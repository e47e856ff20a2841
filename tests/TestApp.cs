using Avalonia;
using Avalonia.Headless;
using JalveTo.SierraCompiler;

[assembly: AvaloniaTestApplication(typeof(JalveTo.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalveTo.Tests;

/// <summary>Runs the app's own App class on Avalonia's headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

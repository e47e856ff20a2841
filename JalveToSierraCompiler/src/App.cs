/*
 * The Avalonia application: its name, the light theme, the shared appearance, the native menu
 * with the About command, and the main window made from the saved preferences.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;

namespace JalveTo.SierraCompiler;

internal sealed class App : Application
{
    public override void Initialize()
    {
        Name = "Sierra Game Compiler";
        RequestedThemeVariant = ThemeVariant.Light;
        DesktopAppearance.Apply(this);
        var about = new NativeMenuItem("About Sierra Game Compiler");
        about.Click += async (_, _) =>
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: CompilerWindow window })
                await window.ShowProductAboutAsync();
        };
        NativeMenu.SetMenu(this, new NativeMenu { Items = { about } });
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new CompilerWindow(FrontendPreferences.Load(FrontendPreferences.DefaultPath));
        base.OnFrameworkInitializationCompleted();
    }
}

/*
 * Sets up the application's Fluent theme with a custom dark palette and a toolbar border brush for
 * each theme variant, and applies a shared toolbar button style. Button binds its border brush to
 * that resource through an observable, so the brush follows theme variant changes after Apply has
 * run.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace JalveTo.SierraCompiler;

internal static class DesktopAppearance
{
    internal static void Apply(Avalonia.Application app)
    {
        FluentTheme theme = new();
        // Only the dark palette is overridden; light keeps Fluent defaults. The Alt entries reuse
        // the region color with increasing alpha prefixes.
        theme.Palettes[ThemeVariant.Dark] = new ColorPaletteResources
        {
            RegionColor = Color.Parse("#282C32"),
            AltHigh = Color.Parse("#282C32"),
            AltLow = Color.Parse("#33282C32"),
            AltMediumLow = Color.Parse("#66282C32"),
            AltMedium = Color.Parse("#99282C32"),
            AltMediumHigh = Color.Parse("#CC282C32"),
            BaseHigh = Color.Parse("#E2E6EC"),
            ChromeLow = Color.Parse("#282C32"),
            ChromeMediumLow = Color.Parse("#32373F"),
            ChromeMedium = Color.Parse("#434B56"),
            ChromeHigh = Color.Parse("#687484"),
        };
        app.Styles.Add(theme);
        // The same key exists in both variant dictionaries, so the lookup resolves to whichever
        // variant is active.
        app.Resources.ThemeDictionaries[ThemeVariant.Dark] = new ResourceDictionary
        {
            ["SgcToolbarBorderBrush"] = new SolidColorBrush(Color.Parse("#606C7B"), 1),
        };
        app.Resources.ThemeDictionaries[ThemeVariant.Light] = new ResourceDictionary
        {
            ["SgcToolbarBorderBrush"] = new SolidColorBrush(Color.Parse("#B7C0CB"), 1),
        };
    }
    internal static void Button(Button button)
    {
        // Fixed height with no vertical padding, so content is centred by the alignment settings
        // below.
        button.Height = 36;
        button.Padding = new Thickness(12, 0);
        button.FontSize = 13;
        button.BorderThickness = new Thickness(1);
        button.VerticalAlignment = VerticalAlignment.Center;
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.VerticalContentAlignment = VerticalAlignment.Center;
        button.Bind(TemplatedControl.BorderBrushProperty, button.GetResourceObservable(
            "SgcToolbarBorderBrush"));
    }
}

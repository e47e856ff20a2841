/*
 * Builds the application's look: a Fluent theme with a custom dark palette, and a toolbar border
 * brush that has a separate value for the dark and light variants. A helper gives toolbar buttons
 * a fixed size and binds their border to that brush. The binding follows the brush through a
 * resource lookup, so the border follows theme variant changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
namespace JalveTo.SierraCompiler
{
    internal static class DesktopAppearance
    {
        internal static void Apply(Application app)
        {
            var theme=new FluentTheme();
            // Only the dark palette is overridden. The Alt shades reuse the region colour with
            // rising alpha (33, 66, 99, CC), so layered surfaces grow more opaque.
            theme.Palettes[ThemeVariant.Dark]=new ColorPaletteResources
            {
                RegionColor=Color.Parse("#282C32"),AltHigh=Color.Parse("#282C32"),AltLow=Color.Parse("#33282C32"),AltMediumLow=Color.Parse("#66282C32"),AltMedium=Color.Parse("#99282C32"),AltMediumHigh=Color.Parse("#CC282C32"),
                BaseHigh=Color.Parse("#E2E6EC"),ChromeLow=Color.Parse("#282C32"),ChromeMediumLow=Color.Parse("#32373F"),ChromeMedium=Color.Parse("#434B56"),ChromeHigh=Color.Parse("#687484")
            };
            app.Styles.Add(theme);
            // The same key is registered in both variant dictionaries, so a lookup resolves to the
            // brush for the active variant.
            app.Resources.ThemeDictionaries[ThemeVariant.Dark]=new ResourceDictionary
            {
                ["SgcToolbarBorderBrush"]=new SolidColorBrush(Color.Parse("#606C7B"))
            };
            app.Resources.ThemeDictionaries[ThemeVariant.Light]=new ResourceDictionary
            {
                ["SgcToolbarBorderBrush"]=new SolidColorBrush(Color.Parse("#B7C0CB"))
            };
        }

        internal static void Button(Button button)
        {
            button.Height=36;
            button.Padding=new Thickness(12,0);
            button.FontSize=13;
            button.BorderThickness=new Thickness(1);
            button.VerticalAlignment=VerticalAlignment.Center;
            button.HorizontalContentAlignment=HorizontalAlignment.Center;
            button.VerticalContentAlignment=VerticalAlignment.Center;
            // The brush is bound as an observable rather than set once, so the border updates when
            // the theme variant switches.
            button.Bind(TemplatedControl.BorderBrushProperty,button.GetResourceObservable("SgcToolbarBorderBrush"));
        }
    }
}

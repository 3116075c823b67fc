/*
 * Checks the theme catalogue and how ThemeApplier paints an application. The tests cover the theme
 * ids and their order, distinct light-mode palettes, which themes turn dark when the OS is dark,
 * and that an unknown saved id falls back to the system theme's resources and the light variant.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using ObriTix.Theming;
using Xunit;

namespace ObriTix.Tests;

public class ThemeTests
{
    [Fact]
    public void EveryThemeHasItsOwnColoursAndSystemFollowsTheOs()
    {
        string[] ids = ["system", "light", "black", "blue", "green", "catBlack", "catWhite",
            "catCalico", "catTabby", "catGray", "spring", "summer", "autumn", "winter"];
        Assert.Equal(ids, HubThemes.All.Select(t => t.Id));
        var palettes = HubThemes.All.Select(t => HubThemes.Colors(t, false)).ToList();
        // If the distinct count equals the id count, no two themes share a light palette.
        Assert.Equal(ids.Length, palettes.Distinct().Count());
        Assert.Equal(["system", "black", "catBlack"],
            HubThemes.All.Where(t => HubThemes.Colors(t, true).Dark).Select(t => t.Id));
        Assert.False(palettes[0].Dark);
    }

    [Fact]
    public void UnknownSavedIdPaintsTheSystemTheme()
    {
        // Without a platform there is no OS setting, so "system" means its light palette.
        var app = new Application();
        // Black is applied first, so the later checks pass only if the unknown id really replaced
        // those resources.
        ThemeApplier.Apply(app, "black");
        ThemeApplier.Apply(app, "purple");
        var light = HubThemes.Colors(HubThemes.All[0], false);
        Assert.Equal(light.Background, ((SolidColorBrush)app.Resources["HubBackground"]!).Color);
        Assert.Equal(light.Danger, ((SolidColorBrush)app.Resources["HubDanger"]!).Color);
        Assert.Equal(ThemeVariant.Light, app.RequestedThemeVariant);
    }
}

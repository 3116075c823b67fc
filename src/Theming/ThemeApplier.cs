using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;

namespace ObriTix.Theming;

public static class ThemeApplier
{
    /// <summary>Views read these brushes as DynamicResource, so replacing them repaints every open window.</summary>
    public static void Apply(Application app, string id)
    {
        var c = HubThemes.Colors(HubThemes.Find(id), SystemIsDark(app));
        (string, Color)[] colors =
        [
            ("Background", c.Background), ("Surface", c.Surface), ("SurfaceAlt", c.SurfaceAlt),
            ("Primary", c.Primary), ("OnPrimary", c.OnPrimary), ("BubbleMine", c.BubbleMine),
            ("OnBubbleMine", c.OnBubbleMine), ("BubbleOther", c.BubbleOther), ("Text", c.Text),
            ("TextMuted", c.TextMuted), ("Border", c.Border), ("Danger", c.Danger),
        ];
        foreach (var (name, color) in colors) app.Resources["Hub" + name] = new SolidColorBrush(color);
        // Fluent's own controls (text boxes, toggles, menus) follow the variant.
        app.RequestedThemeVariant = c.Dark ? ThemeVariant.Dark : ThemeVariant.Light;
    }

    public static bool SystemIsDark(Application app) =>
        app.PlatformSettings?.GetColorValues().ThemeVariant == PlatformThemeVariant.Dark;
}

using Avalonia.Media;

namespace ObriTix.Theming;

// SKELETON: to be written.
public sealed record HubThemeSpec(string Id, string Mark);

public static class HubThemes
{
    public static readonly IReadOnlyList<HubThemeSpec> All = [new("system", "")];

    public static HubColors Colors(HubThemeSpec spec, bool systemDark) => new(
        Avalonia.Media.Colors.White, Avalonia.Media.Colors.White, Avalonia.Media.Colors.White, Avalonia.Media.Colors.Blue, Avalonia.Media.Colors.White, Avalonia.Media.Colors.Blue, Avalonia.Media.Colors.White,
        Avalonia.Media.Colors.LightGray, Avalonia.Media.Colors.Black, Avalonia.Media.Colors.Gray, Avalonia.Media.Colors.LightGray, Avalonia.Media.Colors.Red, false);
}

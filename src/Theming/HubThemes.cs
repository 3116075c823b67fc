using Avalonia.Media;

namespace ObriTix.Theming;

/// <summary>One skin. Only "system" has a DarkPalette: it is worn while the OS is dark.</summary>
public sealed record HubThemeSpec(string Id, string Mark, HubColors Palette, HubColors? DarkPalette = null);

public static class HubThemes
{
    // Each palette: background surface surfaceAlt primary onPrimary bubbleMine onBubbleMine
    // bubbleOther text textMuted border danger. Mine bubbles are tints, so muted text and
    // flat buttons inside them stay readable.
    public static readonly IReadOnlyList<HubThemeSpec> All =
    [
        new("system", "", P("F3F3F3 FFFFFF EBEBEB 005FB8 FFFFFF CCE4F7 1A1A1A FFFFFF 1A1A1A 5F5F5F E0E0E0 C42B1C"),
            P("202020 2B2B2B 343434 60CDFF 00253D 0E3A5A F0F0F0 2D2D2D F0F0F0 A8A8A8 3C3C3C FF99A4", true)),
        new("light", "", P("FAFAFC FFFFFF F1F2F6 4F46E5 FFFFFF E4E3FC 1E1B3A FFFFFF 1F2330 6B7080 E3E5EC D92D20")),
        new("black", "", P("000000 121212 1E1E1E E6E6E6 000000 2A2A2A FFFFFF 161616 F2F2F2 9A9A9A 2A2A2A FF6B6B", true)),
        new("blue", "", P("EEF4FB FFFFFF E2ECF8 1E6FD9 FFFFFF D3E4FA 0F2A4A FFFFFF 13294B 5A6F8C D2E0F1 D13438")),
        new("green", "", P("EFF6EF FFFFFF E2EFE3 2E7D4F FFFFFF DCF3DF 14301C FFFFFF 1B2E20 5E7563 D3E6D5 C73A2E")),
        new("catBlack", "🐈", P("17161A 222127 2C2B33 F2C14E 2A1F00 3A3422 F5EFD9 26252B EDEBF2 9C98A8 35333D FF7A7A", true)),
        new("catWhite", "🐈", P("FFFDF9 FFFFFF F7F1EA B44B69 FFFFFF FCE4EA 4A2730 FFFFFF 3D3431 736862 EFE6DD D2384B")),
        new("catCalico", "🐈", P("FBF6EE FFFFFF F3EADC B5561F FFFFFF F9E2CF 3A2414 FFFFFF 2B2320 6F625A E9DDCD C0392B")),
        new("catTabby", "🐈", P("FFF4E8 FFFDF8 FCE6CC A65614 FFFFFF FBDDBA 40240A FFFDF8 3B2A1A 75614C F1DCC2 B3261E")),
        new("catGray", "🐈", P("F1F3F5 FFFFFF E6E9ED 5B6B7C FFFFFF DDE3EA 1F2A36 FFFFFF 222B34 5F6A75 DAE0E6 C0392B")),
        new("spring", "🌸", P("FFF6F8 FFFFFF FDE9EE C94A70 FFFFFF FCDDE6 4A1A2A FFFFFF 3A2630 76606A F6DDE4 C62828")),
        new("summer", "🌻", P("F0FAFB FFFFFF DDF3F5 087E8F FFFFFF FFF0B8 3D3000 FFFFFF 10343A 4E6C72 CDE9EC D93025")),
        new("autumn", "🍁", P("FBF3EA FFFAF4 F3E3D1 B4462A FFFFFF F5D9C4 4A1E0E FFFAF4 3A2418 735B4D EAD7C3 A8231B")),
        new("winter", "⛄", P("F5F9FC FFFFFF E6EEF6 3A6A96 FFFFFF DCE8F4 17324D FFFFFF 1D2B3A 5A6B7C D7E2EC C0392B")),
    ];

    public static HubColors Colors(HubThemeSpec spec, bool systemDark) =>
        systemDark && spec.DarkPalette is { } dark ? dark : spec.Palette;

    /// <summary>Saved ids may come from an older or newer version: an unknown one means "system".</summary>
    internal static HubThemeSpec Find(string? id) => All.FirstOrDefault(t => t.Id == id) ?? All[0];

    static HubColors P(string hexes, bool dark = false)
    {
        var c = hexes.Split(' ').Select(h => Color.Parse("#" + h)).ToArray();
        return new(c[0], c[1], c[2], c[3], c[4], c[5], c[6], c[7], c[8], c[9], c[10], c[11], dark);
    }
}

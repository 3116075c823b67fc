namespace LorreRa.Core;

/// <summary>One language the hub can show, with its name written in that language.</summary>
public sealed record HubLanguage(string Code, string Label);

/// <summary>The languages the hub speaks. Japanese and English are built into Loc; the others
/// are read from a file each.</summary>
public static class HubLanguages
{
    public static readonly IReadOnlyList<HubLanguage> All =
    [
        new("ja", "日本語"),
        new("en", "English"),
        new("ar", "العربية"),
    ];

    public static bool IsKnown(string? code) => All.Any(l => l.Code == code);

    /// <summary>The language of a culture name such as "ja-JP" when the hub has it, else English.</summary>
    public static string ForCulture(string? cultureName)
    {
        var code = (cultureName ?? "").Split('-', '_')[0].ToLowerInvariant();
        return IsKnown(code) ? code : "en";
    }

    public static bool IsRightToLeft(string? code) => code == "ar";
}

using System.Text.RegularExpressions;

namespace LorreRa.Core.Share;

public static class UrlTools
{
    // Japanese text often runs straight on after a link, so its punctuation ends the link too.
    static readonly Regex Link = new(@"https?://[^\s<>""、。「」『』（）【】]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>The first http(s) link in <paramref name="text"/>, without the sentence's punctuation after it.</summary>
    public static string? FindFirst(string? text)
    {
        if (text is null) return null;
        foreach (Match m in Link.Matches(text))
        {
            var url = m.Value;
            while (url.Length > 0 && IsTrailing(url)) url = url[..^1];
            if (Uri.TryCreate(url, UriKind.Absolute, out _)) return url;
        }
        return null;
    }

    // A closing bracket belongs to the link only when the link opened it, as in wiki/Foo_(bar).
    static bool IsTrailing(string url) => url[^1] switch
    {
        ')' => url.Count(c => c == '(') < url.Count(c => c == ')'),
        ']' => url.Count(c => c == '[') < url.Count(c => c == ']'),
        var c => ".,;:!?'*".Contains(c),
    };
}

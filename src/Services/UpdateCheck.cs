using System.Net.Http;
using System.Reflection;
using System.Text.Json.Nodes;

namespace ObriTix.Services;

/// <summary>The Hub's known release: the parts the dialog shows, and where to send people.</summary>
/// <param name="Version">Parsed version, ready to compare against <see cref="UpdateCheck.Current"/>.</param>
/// <param name="Text">The version string as the feed wrote it, for display.</param>
/// <param name="DetailUrl">Absolute <c>https://</c> link to the release page, or <c>null</c> when there isn't one (or the feed's value wasn't safe to open).</param>
public sealed record HubRelease(System.Version Version, string Text, string? DetailUrl);

/// <summary>
/// Is there a newer ObriTix than the one running? Reads the release feed (<c>/library/apps.json</c> on the site). Quiet by design: an unreachable feed, an unreadable one,
/// a feed with no Hub in it, or a Hub that is merely as new as the running copy is not "update available", and never an error.
/// </summary>
public static class UpdateCheck
{
    /// <summary>The feed's name for this program (<c>"id"</c> in <c>apps.json</c>).</summary>
    public const string AppId = "obritix";

    /// <summary>
    /// The feed entry in <paramref name="json"/>, or <c>null</c> when that's not a feed array, has no Hub entry, holds one that isn't an available
    /// release, or holds one whose <c>"version"</c> isn't a version (or is missing). <paramref name="site"/> resolves the entry's <c>"detailUrl"</c>; a value that
    /// doesn't resolve to an absolute <c>https://</c> link reads to <c>null</c>.
    /// </summary>
    public static HubRelease? Parse(string json, Uri site)
    {
        try
        {
            // Anything but an array gives null. Non-object items are skipped, and only the first
            // entry with a matching id counts. A non-string "id" throws InvalidOperationException,
            // which is caught below.
            JsonObject? entry = JsonNode.Parse(json) is JsonArray apps
                ? apps.OfType<JsonObject>().FirstOrDefault(e => (string?)e["id"] == AppId)
                : null;
            if (entry is null || (string?)entry["status"] != "available") return null;
            string? text = (string?)entry["version"];
            if (!TryParseVersion(text, out System.Version? version)) return null;
            string? detailHref = (string?)entry["detailUrl"];
            // "is [_, ..]" skips null and empty values. Relative links resolve against site, but
            // an absolute link to another https host is kept and an http one reads to null.
            string? detail = detailHref is [_, ..] && Uri.TryCreate(site, detailHref, out Uri? url)
                             && url.Scheme == Uri.UriSchemeHttps
                ? url.AbsoluteUri : null;
            return new HubRelease(version, text!, detail);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or FormatException) { return null; }
    }

    /// <summary>
    /// <paramref name="text"/>'s version part: a leading <c>"v"</c> and any <c>"-prerelease"</c>/<c>"+build"</c> tail stepped over; a prerelease of the same core speaks as that
    /// core, while a form <see cref="System.Version"/> can't parse is no version at all.
    /// </summary>
    public static bool TryParseVersion(string? text, out System.Version version)
    {
        version = new System.Version(0, 0);
        // A "-" or "+" tail is cut before parsing, so "v1.4.0-beta.2" reads as 1.4.0 and never
        // outranks the 1.4.0 release. A single number such as "2" fails, because Version needs at
        // least two parts. The final "is var _" only performs the assignment and is always true.
        return !string.IsNullOrWhiteSpace(text)
               && System.Version.TryParse(text.Trim().TrimStart('v', 'V').Split('-', '+')[0], out System.Version? v)
               && (version = v) is var _;
    }

    /// <summary>This build's version: its <c>InformationalVersion</c> (<c>"+commit"</c> stepped over) when it reads as one, else the assembly's.</summary>
    public static System.Version Current() =>
        TryParseVersion(typeof(UpdateCheck).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion, out System.Version? installed)
            ? installed
            : typeof(UpdateCheck).Assembly.GetName().Version ?? new System.Version(0, 0);

    /// <summary>
    /// The feed's Hub release when it's newer than <paramref name="current"/>, else <c>null</c>, covering both "this is the newest" and "could not find out".
    /// <paramref name="site"/> is where the Hub reads its feed from; the request is <c>/library/apps.json</c> on it.
    /// </summary>
    public static async Task<HubRelease?> NewerAsync(HttpClient http, Uri site, System.Version current, CancellationToken ct = default)
    {
        try
        {
            // The leading slash drops any path that site carries.
            string response = await http.GetStringAsync(new Uri(site, "/library/apps.json"), ct).ConfigureAwait(false);
            HubRelease? release = Parse(response, site);
            // Version comparison is strict, and a missing part ranks below zero, so 1.4.0 counts
            // as newer than 1.4.
            return release is not null && release.Version > current ? release : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return null; }
    }
}

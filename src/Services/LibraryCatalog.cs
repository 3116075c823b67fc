using System.Text.Json.Nodes;

namespace ObriTix.Services;

/// <summary>
/// The HUB's list of TELMEREL apps, read from the download site (public/library/apps.json).
///
/// The site is the single source of truth for the links, so an app's store links appear in
/// the HUB as soon as they are published there. Only the ids listed here are shown, and only
/// links are taken from the site: names and pictures stay the HUB's own, localised, and are
/// never left to whatever the site happens to send.
/// </summary>
public static class LibraryCatalog
{
    /// <summary>The ids the HUB knows how to show, in the order they are shown.</summary>
    public static readonly IReadOnlyList<string> Ids =
    [ "telmerel-remote", "telmerel-explorer", "telmerel-player", "telmerel-wifi" ];

    /// <summary>Nothing loaded yet, or the site could not be reached: every id reads as coming soon.</summary>
    public static IReadOnlyList<LibraryApp> Empty() =>
        Ids.Select(id => new LibraryApp(id, null, null, null)).ToList();

    /// <summary>
    /// Pure, so it can be tested without a network. Links are taken only when the app's
    /// "status" is "available", and each only when it resolves against the site to an https
    /// address; anything else, including an entry with no "status" at all, is treated as not
    /// being out, so a half-filled file never turns a code on.
    /// </summary>
    public static IReadOnlyList<LibraryApp> Parse(string json, Uri site)
    {
        JsonArray? apps;
        // A top-level value that is not an array, or text that is not JSON, gives the
        // all-coming-soon list.
        try { apps = JsonNode.Parse(json) as JsonArray; }
        catch (System.Text.Json.JsonException) { return Empty(); }
        if (apps is null) return Empty();

        var result = new List<LibraryApp>();
        // Walking Ids rather than the file keeps the result the same length and order as Ids.
        // Entries with any other id are ignored.
        foreach (var id in Ids)
        {
            // Entries that are not objects are skipped, and if an id repeats only the first one
            // counts. An id or status that is not text throws InvalidOperationException, which
            // LoadAsync catches.
            var app = apps.OfType<JsonObject>().FirstOrDefault(e => e["id"]?.GetValue<string>() == id);
            if (app is null || app["status"]?.GetValue<string>() != "available")
            {
                result.Add(new LibraryApp(id, null, null, null));
                continue;
            }

            var stores = app["stores"] as JsonObject;
            result.Add(new LibraryApp(
                id,
                LinkTo(stores?["ios"]?.GetValue<string>(), site),
                LinkTo(stores?["android"]?.GetValue<string>(), site),
                LinkTo(app["detailUrl"]?.GetValue<string>(), site)));
        }
        return result;
    }

    /// <summary>
    /// A relative value resolves against the site and an absolute one replaces it. Either way only
    /// an https result is kept, so an http link, or one with any other scheme, reads as not out.
    /// </summary>
    static string? LinkTo(string? value, Uri site)
        => !string.IsNullOrEmpty(value) && Uri.TryCreate(site, value, out var link) && link.Scheme == Uri.UriSchemeHttps
            ? link.AbsoluteUri
            : null;

    public static async Task<IReadOnlyList<LibraryApp>> LoadAsync(
        System.Net.Http.HttpClient http, Uri site, CancellationToken ct = default)
    {
        try
        {
            var json = await http.GetStringAsync(new Uri(site, "/library/apps.json"), ct).ConfigureAwait(false);
            return Parse(json, site);
        }
        // No network, a site that is down, one not up yet, or a file with a field that isn't
        // text: the library opens with everything still showing "coming soon" instead of not opening at all.
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            return Empty();
        }
    }
}

/// <summary>One app of the library: its store links and detail page, each <c>null</c> until it is out.</summary>
public sealed record LibraryApp(string Id, string? Ios, string? Android, string? Detail);

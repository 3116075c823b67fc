/*
 * Checks that the library catalog and the update check read a small JSON feed from a local HTTP
 * listener. Only entries that are available and have store links turn on their buttons. An
 * unreachable site leaves every entry as soon. The update banner's button opens the release's
 * detail page.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using ObriTix.Services;
using ObriTix.ViewModels;
using Xunit;

namespace ObriTix.Tests;

public class LibraryTests
{
    // Like stubs/site/library/apps.json; telmerel-wifi is left out on purpose.
    const string Feed = """
        [{"id":"obritix","status":"available","version":"0.2.0","detailUrl":"https://example.org/obritix/"},
         {"id":"telmerel-remote","status":"available","stores":{"ios":"https://a.example/r","android":"https://p.example/r"}},
         {"id":"telmerel-explorer","status":"available","stores":{"android":"https://p.example/e"}},
         {"id":"telmerel-player","status":"soon","stores":{"ios":"https://a.example/p"}}]
        """;

    /// <summary>
    /// Binds port 0 so the OS picks a free port, then releases it. Nothing listens there
    /// afterwards, so the same call also gives an unreachable site.
    /// </summary>
    static Uri FreeSite()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return new Uri($"http://127.0.0.1:{port}/");
    }

    static HttpListener Serve(out Uri site)
    {
        site = FreeSite();
        var listener = new HttpListener();
        listener.Prefixes.Add(site.AbsoluteUri);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                // Only /library/apps.json returns the feed. Any other path gets an empty 404.
                var body = ctx.Request.Url!.AbsolutePath == "/library/apps.json" ? Encoding.UTF8.GetBytes(Feed) : [];
                ctx.Response.StatusCode = body.Length > 0 ? 200 : 404;
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        return listener;
    }

    [Fact]
    public async Task LibraryTurnsOnOnlyPublishedStoreLinks()
    {
        using var server = Serve(out var site);
        using var http = new HttpClient();
        var svc = new HubServices(Directory.CreateTempSubdirectory().FullName, a => a());
        // A null list starts from the empty catalog, and the inline post applies the loaded apps
        // at once.
        var vm = new LibraryPageVm(svc, a => a(), null);

        await vm.LoadAsync(http, site);
        // The obritix entry is not listed as an app. The missing wifi entry still appears last.
        Assert.Equal(new[] { "Remote", "Explorer", "Player", "Wifi" }.Select(k => Loc.T("Library." + k)),
            vm.Apps.Select(a => a.Name));
        // Player has an iOS link but is marked "soon", so neither button turns on.
        Assert.Equal([(true, true, false), (false, true, false), (false, false, true), (false, false, true)],
            vm.Apps.Select(a => (a.HasIos, a.HasAndroid, a.IsSoon)));

        // A site that can't be reached leaves nothing to download rather than failing.
        await vm.LoadAsync(http, FreeSite());
        Assert.All(vm.Apps, a => Assert.True(a.IsSoon));
    }

    [Fact]
    public async Task UpdateCheckReportsOnlyANewerRelease()
    {
        using var server = Serve(out var site);
        using var http = new HttpClient();
        // The feed's 0.2.0 is newer than 0.1.0 and is reported.
        Assert.Equal("0.2.0", (await UpdateCheck.NewerAsync(http, site, new Version(0, 1, 0)))?.Text);
        // The same version gives null.
        Assert.Null(await UpdateCheck.NewerAsync(http, site, new Version(0, 2, 0)));

        // The banner's button opens the release's page.
        var ui = new FakeUi();
        var main = new MainVm(new HubServices(Directory.CreateTempSubdirectory().FullName, a => a()), ui, a => a(), _ => { }, false);
        await main.CheckForUpdateAsync(http, site);
        main.OpenUpdateCommand.Execute(null);
        // The opened address is the feed's detailUrl.
        Assert.Equal(["https://example.org/obritix/"], ui.Opened);
    }
}

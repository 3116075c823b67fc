using LorreRa.Core;
using LorreRa.Core.Server;

namespace ObriTix.Services;

/// <summary>What the window and the hub share: the data folder, settings, log, and the hub
/// itself once it listens.</summary>
public sealed class HubServices : IAsyncDisposable
{
    readonly Action<Action> _post;

    public HubServices(string? dataFolder, Action<Action> post)
    {
        _post = post;
        DataFolder = dataFolder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "OBRITIX");
        Directory.CreateDirectory(DataFolder);
        Settings = new HubSettings(DataFolder);
        Log = new HubLog(DataFolder);
    }

    public string DataFolder { get; }
    public HubSettings Settings { get; }
    public HubLog Log { get; }
    public PairingApprover Approver { get; } = new();
    public HubHost? Host { get; private set; }

    public void Post(Action action) => _post(action);

    /// <summary>lan: every interface, for the phones; else loopback only. False when the port is taken.</summary>
    public bool Start(bool lan, int port)
    {
        var host = new HubHost(DataFolder, Settings, Approver, Log, LibraryCatalog.Ids, lan, port);
        if (!host.Start()) return false;
        Host = host;
        return true;
    }

    public async ValueTask DisposeAsync()
    {
        if (Host is { } host) await host.StopAsync().ConfigureAwait(false);
    }

    /// <summary>The download site: OBRITIX_SITE when set, else the public site.</summary>
    public static Uri SiteOrigin =>
        Environment.GetEnvironmentVariable("OBRITIX_SITE") is [_, ..] site ? new Uri(site) : new Uri("https://obritix.app/");
}

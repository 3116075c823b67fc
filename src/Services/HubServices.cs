using LorreRa.Core;
using LorreRa.Core.Server;

namespace ObriTix.Services;

// SKELETON: to be written.
public sealed class HubServices : IAsyncDisposable
{
    readonly Action<Action> _post;

    public HubServices(string? dataFolder, Action<Action> post)
    {
        _post = post;
        DataFolder = dataFolder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBRITIX");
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

    public bool Start(bool lan, int port) => false;

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>The download site: OBRITIX_SITE when set, else the public site.</summary>
    public static Uri SiteOrigin =>
        Environment.GetEnvironmentVariable("OBRITIX_SITE") is [_, ..] site ? new Uri(site) : new Uri("https://obritix.app/");
}

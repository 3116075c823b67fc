using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using LorreRa.Core.Filer;
using LorreRa.Core.Share;

namespace LorreRa.Core.Server;

public sealed class HubIdentity
{
    public string DisplayName { get; } = Environment.MachineName;
}

/// <summary>A one-time pairing code for the Devices page's QR: good once, until <paramref name="Expires"/>.</summary>
public sealed record PairingTicket(string Token, DateTimeOffset Expires, string QrText);

/// <summary>The hub that phones reach: what it shares, publishes and knows about the paired devices.</summary>
public sealed class HubHost
{
    public static readonly TimeSpan TicketLifetime = TimeSpan.FromMinutes(2);

    readonly object _gate = new();
    PairingTicket? _ticket;

    public HubHost(string dataFolder, HubSettings settings, PairingApprover approver, HubLog log,
        IReadOnlyCollection<string> kinds, bool lan, int port)
    {
        Settings = settings;
        Approver = approver;
        Log = log;
        Kinds = kinds;
        Port = port;
        Address = lan ? LanAddress() : IPAddress.Loopback.ToString();
        Devices = new PairedDevices(dataFolder);
        Folders = new PublishedFolders(dataFolder);
        Share = new ShareService(() => settings.ReceiveDirectory, Files, Identity.DisplayName);
        Server = new HubServer(this, lan, port);
        // Phones hold a session open; telling them to re-read is cheaper than them polling.
        Share.Changed += () => _ = Server.BroadcastAsync(new JsonObject { ["type"] = "share" }, "share");
    }

    public HubServer Server { get; }
    public HubIdentity Identity { get; } = new();
    public PairedDevices Devices { get; }
    public PublishedFolders Folders { get; }
    public FileTransfers Files { get; } = new();
    public ShareService Share { get; }
    public HubSettings Settings { get; }
    public PairingApprover Approver { get; }
    public HubLog Log { get; }
    public IReadOnlyCollection<string> Kinds { get; }

    /// <summary>The address phones use to reach this PC.</summary>
    public string Address { get; }
    public int Port { get; }

    /// <summary>A device registered with the QR's token, without anyone being asked.</summary>
    public event Action<PairedDevice>? PairedByTicket;

    public bool Start() => Server.Start();

    public Task StopAsync() => Server.StopAsync();

    /// <summary>A granted scope counts only while its feature is on in Settings.</summary>
    public bool Allows(PairedDevice device, string scope) => device.Scopes.Contains(scope) && Settings.IsEnabled(scope);

    /// <summary>A new pairing token; the one before stops working.</summary>
    public PairingTicket NewTicket()
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var qr = $"obritix://pair?host={Address}&port={Port}&token={token}&name={Uri.EscapeDataString(Identity.DisplayName)}";
        lock (_gate) return _ticket = new PairingTicket(token, DateTimeOffset.Now + TicketLifetime, qr);
    }

    internal bool TryUseTicket(string token)
    {
        lock (_gate)
        {
            if (_ticket is not { } t || t.Token != token || DateTimeOffset.Now >= t.Expires) return false;
            _ticket = null;
            return true;
        }
    }

    internal void OnPairedByTicket(PairedDevice device) => PairedByTicket?.Invoke(device);

    /// <summary>Forgets a device: its sessions close and its token is refused from now on.</summary>
    public async Task ForgetAsync(string deviceId)
    {
        Devices.Remove(deviceId);
        await Server.CloseSessionsAsync(deviceId);
    }

    /// <summary>What a device is told about this PC; folder names only to a device that may read them.</summary>
    public JsonObject InfoFor(PairedDevice device)
    {
        var info = new JsonObject
        {
            ["pcName"] = Identity.DisplayName,
            ["os"] = RuntimeInformation.OSDescription,
            ["hubVersion"] = typeof(HubHost).Assembly.GetName().Version?.ToString(3),
            ["address"] = $"{Address}:{Port}",
        };
        if (Allows(device, "files.read"))
            info["folders"] = new JsonArray(Folders.All.Select(f => (JsonNode?)f.Name).ToArray());
        return info;
    }

    // An adapter with a default gateway is the one on the phone's network; VPN, WSL and Docker
    // adapters usually have none.
    static string LanAddress() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .OrderBy(n => n.GetIPProperties().GatewayAddresses.Any(g => !g.Address.Equals(IPAddress.Any)) ? 0 : 1)
        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
        .Select(a => a.Address)
        .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
        ?.ToString() ?? IPAddress.Loopback.ToString();
}

/*
 * Builds the Devices page from the running hub: the PC's name and address, one DeviceVm per paired
 * device, and the pairing QR with a once-a-second countdown. Device-list changes, session changes
 * and ticket pairings arrive as events and are passed to the post callback, which then runs Reload
 * or ClosePairQr. With no hub, the machine name is shown, the address is empty, and pairing and
 * forgetting do nothing. Each DeviceVm turns a device's kind, scopes, last-seen time and info into
 * localized strings once, when it is built.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorreRa.Core.Server;
using ObriTix.Services;

namespace ObriTix.ViewModels;

/// <summary>The Devices page: this PC, the pairing QR and every paired device.</summary>
public sealed partial class DevicesPageVm : ObservableObject
{
    readonly HubServices _svc;
    readonly IHubUi _ui;
    readonly Action<Action> _post;
    PairingTicket? _ticket;
    Timer? _countdown;

    public DevicesPageVm(HubServices svc, IHubUi ui, Action<Action> post)
    {
        _svc = svc; _ui = ui; _post = post;
        // Handlers are attached only if a hub is already running when the page is built, so a page
        // built earlier gets no events.
        if (svc.Host is { } host)
        {
            host.Devices.Changed += () => _post(Reload);
            host.Server.SessionsChanged += (_, _) => _post(Reload);
            host.PairedByTicket += device => _post(() =>
            {
                // Closing drops the ticket and stops the timer, so the countdown does not keep
                // ticking after the phone has paired.
                ClosePairQr();
                PairNotice = Loc.T("Devices.Pair.Done", device.Name);
            });
        }
        Reload();
    }

    public ObservableCollection<DeviceVm> Devices { get; } = new();

    [ObservableProperty] string _pcName = "";
    [ObservableProperty] string _address = "";
    [ObservableProperty] bool _isEmpty = true;
    [ObservableProperty] bool _showingPairQr;
    [ObservableProperty] bool _pairExpired;
    [ObservableProperty] Bitmap? _pairQr;
    [ObservableProperty] string _pairCountdown = "";
    [ObservableProperty] string _pairNotice = "";

    /// <summary>Re-reads the devices and every text, so a language change re-labels the page too.</summary>
    public void Reload()
    {
        var host = _svc.Host;
        PcName = Loc.T("Devices.ThisPc", host?.Identity.DisplayName ?? Environment.MachineName);
        Address = host is null ? "" : Loc.T("Devices.Address", $"{host.Address}:{host.Port}");
        // A device counts as connected when any live session carries its id; with no host the set
        // is empty.
        var connected = host?.Server.Sessions.Select(s => s.DeviceId).ToHashSet() ?? [];
        // Every reload builds new DeviceVm objects, so any open info panel closes again.
        Devices.Clear();
        foreach (var device in host?.Devices.All ?? [])
            Devices.Add(new DeviceVm(this, device, connected.Contains(device.Id), host!.InfoFor(device)));
        IsEmpty = Devices.Count == 0;
        // The countdown text is recomputed in the current language; it returns at once when no QR
        // is open.
        UpdateCountdown();
    }

    /// <summary>A new one-time code each time, so a photo of an old one is worth nothing.</summary>
    [RelayCommand]
    void ShowPairQr()
    {
        if (_svc.Host is not { } host) return;
        _ticket = host.NewTicket();
        PairQr = QrImage.Bitmap(_ticket.QrText);
        PairNotice = "";
        ShowingPairQr = true;
        _countdown?.Dispose();
        // The old timer is disposed first, so only one runs; a due time of zero makes the first
        // tick fire at once.
        _countdown = new Timer(_ => _post(UpdateCountdown), null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
    }

    [RelayCommand]
    void ClosePairQr()
    {
        _countdown?.Dispose();
        _countdown = null;
        _ticket = null;
        ShowingPairQr = false;
        PairExpired = false;
    }

    void UpdateCountdown()
    {
        if (_ticket is null) return;
        // Ceiling rounds partial seconds up: 4.2 s left shows 5, and -0.3 s gives 0, which counts
        // as expired.
        var left = (int)Math.Ceiling((_ticket.Expires - DateTimeOffset.Now).TotalSeconds);
        PairExpired = left <= 0;
        PairCountdown = PairExpired ? Loc.T("Devices.Pair.Expired") : Loc.T("Devices.Pair.Expires", left);
        // The timer stops, but the ticket is kept, so a Reload still shows the expired text until
        // the QR is closed or renewed.
        if (PairExpired) _countdown?.Dispose();
    }

    internal async Task ForgetAsync(DeviceVm device)
    {
        if (_svc.Host is not { } host) return;
        if (!await _ui.ConfirmAsync(Loc.T("Devices.Forget"), Loc.T("Devices.ForgetConfirm", device.Name),
                Loc.T("Devices.Forget"), Loc.T("Cancel")))
            return;
        await host.ForgetAsync(device.Id);
    }
}

/// <summary>One paired device as the Devices page shows it.</summary>
public sealed partial class DeviceVm : ObservableObject
{
    readonly DevicesPageVm _owner;

    public DeviceVm(DevicesPageVm owner, PairedDevice device, bool connected, System.Text.Json.Nodes.JsonObject info)
    {
        _owner = owner;
        Id = device.Id;
        Name = device.Name;
        // Any kind not listed falls back to the Library.Wifi label.
        Kind = Loc.T(device.Kind switch
        {
            "telmerel-remote" => "Devices.PhoneApp",
            "telmerel-explorer" => "Library.Explorer",
            "telmerel-player" => "Library.Player",
            _ => "Library.Wifi",
        });
        State = Loc.T(connected ? "Devices.Connected" : "Devices.Offline");
        // Each scope is looked up under the key "Scope." plus its name, and the results are joined
        // with commas.
        Allowed = Loc.T("Devices.Allowed") + ": " + string.Join(", ", device.Scopes.Select(s => Loc.T($"Scope.{s}")));
        // A device added by PairedDevices.Add starts with no LastSeen, which gives an empty string
        // here.
        LastSeen = device.LastSeen is { } seen
            ? Loc.T("Devices.LastSeen", seen.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)) : "";
        var lines = new List<string>
        {
            $"{Loc.T("Info.pc.name")}: {info["pcName"]}",
            $"{Loc.T("Info.pc.os")}: {info["os"]}",
            $"{Loc.T("Info.pc.hub")}: {info["hubVersion"]}",
            $"{Loc.T("Info.network")}: {info["address"]}",
        };
        // Each entry of a folders array adds one line; if the array is missing, no folder lines
        // are added.
        if (info["folders"] is System.Text.Json.Nodes.JsonArray folders)
            lines.AddRange(folders.Select(f => $"{Loc.T("Info.folder")}: {f}"));
        Info = string.Join("\n", lines);
    }

    public string Id { get; }
    public string Name { get; }
    public string Kind { get; }
    public string State { get; }
    public string Allowed { get; }
    public string LastSeen { get; }
    public string Info { get; }

    [ObservableProperty] bool _showInfo;

    [RelayCommand] void ToggleInfo() => ShowInfo = !ShowInfo;

    /// <summary>
    /// Forget goes through the page, which asks for confirmation before calling the hub.
    /// </summary>
    [RelayCommand] Task Forget() => _owner.ForgetAsync(this);
}

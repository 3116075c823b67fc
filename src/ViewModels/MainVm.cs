/*
 * Acts as the root view model of the hub window. It builds the four page view models over one
 * shared service set and switches between them through the Navigate command, which also sets the
 * title, drawer state and share flag. Background sources (session changes, the update check and,
 * on macOS, a permission-polling timer) hand their results to the post delegate, so bound
 * properties are set inside it. A language change re-runs RefreshTexts, which rebuilds every
 * localized string this class exposes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media;
using LorreRa.Core;
using LorreRa.Core.Platform.Mac;
using ObriTix.Services;
using ObriTix.Theming;

namespace ObriTix.ViewModels;

public sealed partial class MainVm : ObservableObject
{
    readonly HubServices _svc;
    /// <summary>
    /// Every callback from a server event, timer or awaited call goes through this delegate before
    /// it touches a bound property.
    /// </summary>
    readonly Action<Action> _post;
    readonly IHubUi _ui;

    public SharePageVm Share { get; }
    public SettingsPageVm Settings { get; }
    public DevicesPageVm Devices { get; }
    public LibraryPageVm Library { get; }

    HubRelease? _release;   // kept while a newer version is out; the banner text is built in the chosen language each time
    [ObservableProperty] bool _updateAvailable;
    [ObservableProperty] string _updateText = "";

    [ObservableProperty] object _page;
    [ObservableProperty] string _title = "";
    [ObservableProperty] string _status = "";
    [ObservableProperty] bool _drawerOpen;
    [ObservableProperty] bool _isShare = true;
    [ObservableProperty] bool _hasConnection;
    [ObservableProperty] bool _permissionMissing;
    [ObservableProperty] string _permissionText = "";

    /// <summary>
    /// Stays null on other platforms; on macOS it keeps the polling timer referenced for the life
    /// of the view model.
    /// </summary>
    Timer? _permissionTimer;

    public MainVm(HubServices svc, IHubUi ui, Action<Action> post, Action<string> applyTheme, bool systemDark)
    {
        _svc = svc; _post = post; _ui = ui;
        Share = new SharePageVm(svc, ui, post);
        Settings = new SettingsPageVm(svc, ui, applyTheme, systemDark);
        Devices = new DevicesPageVm(svc, ui, post);
        Library = new LibraryPageVm(svc, post, null);
        _page = Share;

        // Without a host there is no server, so no subscription is made and the status stays at
        // the waiting text.
        if (svc.Host is { } host)
            host.Server.SessionsChanged += (_, _) => _post(RefreshStatus);

        // No reflection binding under AOT: once the window is built, a language change raises only this one, and MenuItems rebuilds the menu texts.
        Loc.Instance.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == "Item[]") RefreshTexts();
        };
        RefreshTexts();

        // Mac permission polling: first after 1 s, then every 4 s; once both are granted the fix banner goes away.
        if (OperatingSystem.IsMacOS())
            _permissionTimer = new Timer(_ => CheckMacPermissions(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(4));
    }

    /// <summary>
    /// Runs on the timer callback, so only the bridge call happens here and all property writes are
    /// posted. A null reply leaves the previous state unchanged, and a key that is missing counts
    /// as not granted.
    /// </summary>
    void CheckMacPermissions()
    {
        try
        {
            var bridge = MacBridge.Shared(_svc.Log.Write);
            var status = bridge.Call("permissions", new System.Text.Json.Nodes.JsonObject { ["prompt"] = false }, 5000);
            if (status is null) return;

            var accessibility = status["accessibility"]?.GetValue<bool>() ?? false;
            var screen = status["screen"]?.GetValue<bool>() ?? false;
            _post(() =>
            {
                Settings.AccessibilityOk = accessibility;
                Settings.ScreenOk = screen;
                PermissionMissing = !accessibility || !screen;
                // Builds the banner from the missing parts only, for example accessibility granted
                // and screen not granted gives just the screen fragment inside the Mac.Banner
                // text.
                var bad = (accessibility ? "" : Loc.T("Mac.Banner.Accessibility")) +
                          (screen ? "" : Loc.T("Mac.Banner.Screen"));
                PermissionText = Loc.T("Mac.Banner", bad);
            });
        }
        catch (Exception ex)
        {
            // Exceptions are logged and swallowed so one failed poll does not stop later timer
            // ticks.
            _svc.Log.Write($"permission check failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Sends the user to the first missing permission in turn, accessibility before screen
    /// recording, and falls back to the settings page when both are granted.
    /// </summary>
    [RelayCommand] void FixPermissions()
    {
        if (!Settings.AccessibilityOk) Settings.OpenAccessibilityCommand.Execute(null);
        else if (!Settings.ScreenOk) Settings.OpenScreenRecordingCommand.Execute(null);
        else Navigate("settings");
    }

    /// <summary>
    /// Lights the banner only for a newer version; when none is newer than this one, does nothing.
    /// </summary>
    public async Task CheckForUpdateAsync(HttpClient http, Uri site)
    {
        // Because of ConfigureAwait(false) the rest may run off the caller's context, which is why
        // the assignments below are posted.
        var release = await UpdateCheck.NewerAsync(http, site, UpdateCheck.Current()).ConfigureAwait(false);
        if (release is null) return;
        _post(() =>
        {
            _release = release;
            UpdateAvailable = true;
            RefreshUpdateText();
        });
    }

    void RefreshUpdateText()
    {
        // Does nothing until a release has been stored, so language changes before an update is
        // found leave the text empty.
        if (_release is { } release) UpdateText = Loc.T("Update.Banner", release.Text, UpdateCheck.Current().ToString(3));
    }

    /// <summary>
    /// Without a stored release, the site origin is opened instead.
    /// </summary>
    [RelayCommand] void OpenUpdate() => _ui.OpenUrl(_release?.DetailUrl ?? HubServices.SiteOrigin.AbsoluteUri);

    void RefreshTexts()
    {
        Title = TitleFor(Page);
        RefreshUpdateText();
        RefreshStatus();
        Devices.Reload();
        Share.Reload();
        // MenuItems builds a new array on every read, so raising the change notification is enough
        // for the menu to pick up new labels.
        OnPropertyChanged(nameof(MenuItems));
    }

    /// <summary>The drawer menu: four fixed items, labelled in the current language each time.</summary>
    public IReadOnlyList<MenuItem> MenuItems =>
        new[] { new MenuItem("share", Loc.T("Menu.Share"), "💬"), new MenuItem("devices", Loc.T("Menu.Devices"), "📱"), new MenuItem("library", Loc.T("Menu.Library"), "🐾"), new MenuItem("settings", Loc.T("Menu.Settings"), "⚙") };

    /// <summary>
    /// The share page has no case of its own and gets the application name through the default arm.
    /// </summary>
    string TitleFor(object page) => page switch
    {
        SettingsPageVm => Loc.T("Menu.Settings"),
        DevicesPageVm => Loc.T("Menu.Devices"),
        LibraryPageVm => Loc.T("Menu.Library"),
        _ => Loc.T("App.Name"),
    };

    public void RefreshStatus()
    {
        // No host means zero sessions, so the status shows waiting and HasConnection is false.
        var count = _svc.Host?.Server.Sessions.Count ?? 0;
        HasConnection = count > 0;
        Status = count > 0 ? Loc.T("Status.Connected", count) : Loc.T("Status.Waiting");
    }

    [RelayCommand] void Navigate(string target)
    {
        // Any unknown target, including null, lands on the share page.
        Page = target switch
        {
            "settings" => Settings,
            "devices" => Devices,
            "library" => Library,
            _ => Share,
        };
        // These page-specific refreshes run on every visit, so the firewall state and device list
        // are current when the page is shown.
        if (Page == Settings) Settings.CheckFirewall();
        if (Page == Devices) Devices.Reload();
        IsShare = Page == Share;
        Title = TitleFor(Page);
        DrawerOpen = false;
    }

    [RelayCommand] void ToggleDrawer() => DrawerOpen = !DrawerOpen;
    [RelayCommand] void CloseDrawer() => DrawerOpen = false;
    [RelayCommand] void Back() => Navigate("share");
}

public sealed record MenuItem(string Id, string Text, string Glyph);

public sealed partial class FeatureVm : ObservableObject
{
    readonly HubSettings _settings;
    public FeatureVm(HubSettings settings, string scope)
    {
        _settings = settings;
        Scope = scope;
        // Sets the backing field rather than IsOn, so the stored value is not written straight
        // back to the settings during construction.
        _isOn = settings.IsEnabled(scope);
    }

    public string Scope { get; }
    public string Name => Loc.T($"Feature.{Scope}");
    public string Note => Loc.T($"Feature.{Scope}.note");

    [ObservableProperty] bool _isOn;
    /// <summary>
    /// Each toggle of IsOn saves the new value for this scope at once.
    /// </summary>
    partial void OnIsOnChanged(bool value) => _settings.SetEnabled(Scope, value);

    /// Re-raises the name and note when the language changes (reflection binding can't notice it under AOT).
    public void RefreshTexts() { OnPropertyChanged(nameof(Name)); OnPropertyChanged(nameof(Note)); }
}

/// One item of the theme list: the card's three colours, worked out for it.
public sealed class ThemeVm
{
    /// <summary>
    /// Brushes are computed once from systemDark, so a change in the system theme only shows in
    /// newly created items.
    /// </summary>
    public ThemeVm(HubThemeSpec spec, bool systemDark)
    {
        Spec = spec;
        var colors = HubThemes.Colors(spec, systemDark);
        Background = new SolidColorBrush(colors.Background);
        Primary = new SolidColorBrush(colors.Primary);
        Surface = new SolidColorBrush(colors.Surface);
    }

    public HubThemeSpec Spec { get; }
    public string Id => Spec.Id;
    /// <summary>
    /// A non-empty Mark is put in front with one space; an empty Mark adds no leading space.
    /// </summary>
    public string Name => (Spec.Mark.Length > 0 ? Spec.Mark + " " : "") + Loc.T($"Theme.{Spec.Id}");
    public IBrush Background { get; }
    public IBrush Primary { get; }
    public IBrush Surface { get; }
}

/// The language drop-down's two columns: Code is stored in the settings, Name is shown.
public sealed record LanguageOption(string Code, string Name);

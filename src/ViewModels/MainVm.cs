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
    readonly Action<Action> _post;
    readonly IHubUi _ui;

    public SharePageVm Share { get; }
    public SettingsPageVm Settings { get; }
    public DevicesPageVm Devices { get; }
    public LibraryPageVm Library { get; }

    HubRelease? _release;   // 有新版时记下来，横幅文案跟着选中语言现取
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

    Timer? _permissionTimer;

    public MainVm(HubServices svc, IHubUi ui, Action<Action> post, Action<string> applyTheme, bool systemDark)
    {
        _svc = svc; _post = post; _ui = ui;
        Share = new SharePageVm(svc, ui, post);
        Settings = new SettingsPageVm(svc, ui, applyTheme, systemDark);
        Devices = new DevicesPageVm(svc, ui, post);
        Library = new LibraryPageVm(svc, post, null);
        _page = Share;

        if (svc.Host is { } host)
            host.Server.SessionsChanged += (_, _) => _post(RefreshStatus);

        // AOT 没有反射绑定：窗口拼好之后换语言只推这一条，菜单文案由 MenuItems 重算。
        Loc.Instance.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == "Item[]") RefreshTexts();
        };
        RefreshTexts();

        // Mac 权限轮询：首次 1s 后查，之后每 4s 一次；权限齐了就撤掉修复提示。
        if (OperatingSystem.IsMacOS())
            _permissionTimer = new Timer(_ => CheckMacPermissions(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(4));
    }

    void CheckMacPermissions()
    {
        try
        {
            var bridge = MacBridge.Shared(_svc.Log.Write);
            var r = bridge.Call("permissions", new System.Text.Json.Nodes.JsonObject { ["prompt"] = false }, 5000);
            if (r is null) return;

            var accessibility = r["accessibility"]?.GetValue<bool>() ?? false;
            var screen = r["screen"]?.GetValue<bool>() ?? false;
            _post(() =>
            {
                Settings.AccessibilityOk = accessibility;
                Settings.ScreenOk = screen;
                PermissionMissing = !accessibility || !screen;
                var bad = (accessibility ? "" : Loc.T("Mac.Banner.Accessibility")) +
                          (screen ? "" : Loc.T("Mac.Banner.Screen"));
                PermissionText = Loc.T("Mac.Banner", bad);
            });
        }
        catch (Exception ex)
        {
            _svc.Log.Write($"permission check failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    [RelayCommand] void FixPermissions()
    {
        if (!Settings.AccessibilityOk) Settings.OpenAccessibilityCommand.Execute(null);
        else if (!Settings.ScreenOk) Settings.OpenScreenRecordingCommand.Execute(null);
        else Navigate("settings");
    }

    /// <summary>
    /// 有新版才亮横幅；没有比现在更新的版本 → 什么都不做。
    /// </summary>
    public async Task CheckForUpdateAsync(HttpClient http, Uri site)
    {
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
        if (_release is { } r) UpdateText = Loc.T("Update.Banner", r.Text, UpdateCheck.Current().ToString(3));
    }

    [RelayCommand] void OpenUpdate() => _ui.OpenUrl(_release?.DetailUrl ?? HubServices.SiteOrigin.AbsoluteUri);

    void RefreshTexts()
    {
        Title = TitleFor(Page);
        RefreshUpdateText();
        RefreshStatus();
        Devices.Reload();
        Share.Reload();
        OnPropertyChanged(nameof(MenuItems));
    }

    /// <summary>侧栏菜单：固定四项，文案按当前语言现取。</summary>
    public IReadOnlyList<MenuItem> MenuItems =>
        new[] { new MenuItem("share", Loc.T("Menu.Share"), "💬"), new MenuItem("devices", Loc.T("Menu.Devices"), "📱"), new MenuItem("library", Loc.T("Menu.Library"), "🐾"), new MenuItem("settings", Loc.T("Menu.Settings"), "⚙") };

    string TitleFor(object page) => page switch
    {
        SettingsPageVm => Loc.T("Menu.Settings"),
        DevicesPageVm => Loc.T("Menu.Devices"),
        LibraryPageVm => Loc.T("Menu.Library"),
        _ => Loc.T("App.Name"),
    };

    public void RefreshStatus()
    {
        var count = _svc.Host?.Server.Sessions.Count ?? 0;
        HasConnection = count > 0;
        Status = count > 0 ? Loc.T("Status.Connected", count) : Loc.T("Status.Waiting");
    }

    [RelayCommand] void Navigate(string target)
    {
        Page = target switch
        {
            "settings" => Settings,
            "devices" => Devices,
            "library" => Library,
            _ => Share,
        };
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
        _isOn = settings.IsEnabled(scope);
    }

    public string Scope { get; }
    public string Name => Loc.T($"Feature.{Scope}");
    public string Note => Loc.T($"Feature.{Scope}.note");

    [ObservableProperty] bool _isOn;
    partial void OnIsOnChanged(bool value) => _settings.SetEnabled(Scope, value);

    /// 换语言时刷新名字和说明（AOT 下不能靠反射绑定感知）。
    public void RefreshTexts() { OnPropertyChanged(nameof(Name)); OnPropertyChanged(nameof(Note)); }
}

/// 皮肤列表里的一项：按卡片现算三种色。
public sealed class ThemeVm
{
    public ThemeVm(HubThemeSpec spec, bool systemDark)
    {
        Spec = spec;
        var c = HubThemes.Colors(spec, systemDark);
        Background = new Avalonia.Media.SolidColorBrush(c.Background);
        Primary = new Avalonia.Media.SolidColorBrush(c.Primary);
        Surface = new Avalonia.Media.SolidColorBrush(c.Surface);
    }

    public HubThemeSpec Spec { get; }
    public string Id => Spec.Id;
    public string Name => (Spec.Mark.Length > 0 ? Spec.Mark + " " : "") + Loc.T($"Theme.{Spec.Id}");
    public IBrush Background { get; }
    public IBrush Primary { get; }
    public IBrush Surface { get; }
}

/// 语言下拉的两列：Code 存进设置，Name 显示。
public sealed record LanguageOption(string Code, string Name);

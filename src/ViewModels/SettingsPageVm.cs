using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Linq;
using System.Reflection;
using ObriTix.Services;
using ObriTix.Theming;
using LorreRa.Core;
using LorreRa.Core.Diagnostics;
using LorreRa.Core.Filer;
using LorreRa.Core.Platform.Mac;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ObriTix.ViewModels;

/// <summary>The settings page's data: every independent feature as a checkbox,
/// the receive folder and the language (change it and the app re-labels at once).</summary>
public sealed partial class SettingsPageVm : ObservableObject
{
    private readonly HubServices _svc;
    private readonly IHubUi _ui;
    private readonly Action<string> _applyTheme;

    public ObservableCollection<FeatureVm> Features { get; } = new();
    public ObservableCollection<ThemeVm> Themes { get; } = new();
    public ObservableCollection<PublishedFolderVm> Published { get; } = new();

    [ObservableProperty] private string _publishProblem = "";
    [ObservableProperty] private bool _noPublished = true;

    [ObservableProperty] private bool _cloudWarning;
    [ObservableProperty] private bool _startWithWindows;
    [ObservableProperty] private string _selectedTheme;
    [ObservableProperty] private string _language;
    [ObservableProperty] private string _receiveDirectory = "";
    [ObservableProperty] private bool _receiveIsDefault = true;
    /// <summary>Set when the companion is blocked by the system firewall.</summary>
    [ObservableProperty] private bool _firewallBlocked;

    [ObservableProperty] private bool _accessibilityOk;
    [ObservableProperty] private bool _screenOk;

    /// <summary>
    /// Each read builds new option objects with "system" first, so SelectedLanguage matches by
    /// code, not by reference.
    /// </summary>
    public IReadOnlyList<LanguageOption> Languages
        => [new LanguageOption("system", Loc.T("Settings.LanguageSystem")),
            .. HubLanguages.All.Select(l => new LanguageOption(l.Code, l.Label))];

    public LanguageOption SelectedLanguage
    {
        get => Languages.FirstOrDefault(l => l.Code == Language);
        // Ignores null, an unchanged code and anything pushed back while the language list is
        // being swapped, so only a real user choice calls ChooseLanguage.
        set { if (value is not null && value.Code != Language && !_relabeling) ChooseLanguage(value.Code); }
    }

    // Re-labelling swaps the ComboBox's items, and it pushes its old choice back while it does.
    private bool _relabeling;

    public string VersionText =>
        Loc.T("Settings.About", Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.1.0");

    /// <summary>The whole permission page is macOS-only.</summary>
    public bool ShowMacPermissions => OperatingSystem.IsMacOS();

    public string AccessibilityText => Loc.T(AccessibilityOk ? "Mac.Perm.Granted" : "Mac.Perm.Missing");
    public string ScreenText => Loc.T(ScreenOk ? "Mac.Perm.Granted" : "Mac.Perm.Missing");

    partial void OnAccessibilityOkChanged(bool value) => OnPropertyChanged(nameof(AccessibilityText));
    partial void OnScreenOkChanged(bool value) => OnPropertyChanged(nameof(ScreenText));

    /// <summary>Re-reads both grants.</summary>
    public void RefreshPermissions(bool prompt = false)
    {
        // Off macOS both flags stay false.
        if (!OperatingSystem.IsMacOS()) return;
        var status = MacBridge.Shared(_svc.Log.Write)
            .Call("permissions", new JsonObject { ["prompt"] = prompt }, 5000);
        // With no reply, both flags keep their last values.
        if (status is null) return;
        // A missing key reads as not granted.
        AccessibilityOk = status["accessibility"]?.GetValue<bool>() ?? false;
        ScreenOk = status["screen"]?.GetValue<bool>() ?? false;
    }

    private static void OpenPrivacyPane(string pane)
    {
        var open = new ProcessStartInfo("open");
        open.ArgumentList.Add($"x-apple.systempreferences:com.apple.preference.security?{pane}");
        // With shell execution off, ArgumentList hands the whole URL to open as one argument.
        open.UseShellExecute = false;
        Process.Start(open)?.Dispose();
    }

    // Each prompt is followed by a re-check, so the row flips to Granted
    // once the user has allowed it.
    [RelayCommand]
    private async Task OpenAccessibility()
    {
        // The system prompt comes first; the settings pane opens only if the grant is still
        // missing, then a fixed wait and a re-check without prompting.
        RefreshPermissions(prompt: true);
        if (!AccessibilityOk) OpenPrivacyPane("Privacy_Accessibility");
        await Task.Delay(2500);
        RefreshPermissions();
    }

    [RelayCommand]
    private async Task OpenScreenRecording()
    {
        RefreshPermissions(prompt: true);
        if (!ScreenOk) OpenPrivacyPane("Privacy_ScreenCapture");
        await Task.Delay(2500);
        RefreshPermissions();
    }

    /// <summary>Policy or permissions may refuse the auto-start query; that reads
    /// as off instead of keeping the settings page from building.</summary>
    private static bool SafeAutoStart()
    {
        try { return AutoStart.IsEnabled; } catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException) { return false; }
    }

    public SettingsPageVm(HubServices svc, IHubUi ui, Action<string> applyTheme, bool systemDark)
    {
        _svc = svc;
        _ui = ui;
        _applyTheme = applyTheme;

        foreach (var name in HubFeatures.All)
            Features.Add(new FeatureVm(svc.Settings, name));
        foreach (var theme in HubThemes.All)
            Themes.Add(new ThemeVm(theme, systemDark));
        _selectedTheme = svc.Settings.Theme;

        _language = svc.Settings.Language;
        // Backing fields are written directly so the change hooks do not run while building; in
        // particular AutoStart.Set is not called for the value just read.
        _startWithWindows = SafeAutoStart();
        svc.Settings.Changed += RefreshFolder;
        RefreshFolder();

        // The published folders live in the host; the list reloads when they change.
        if (svc.Host is { } host)
            host.Folders.Changed += () => svc.Post(ReloadPublished);
        // Runs even without a host, so the list starts empty and NoPublished stays true.
        ReloadPublished();
        CheckFirewall();
    }

    private void RefreshFolder()
    {
        ReceiveDirectory = _svc.Settings.ReceiveDirectory;
        ReceiveIsDefault = _svc.Settings.IsDefaultReceiveDirectory;
        CloudWarning = HubSettings.IsCloudSynced(ReceiveDirectory);
    }

    /// <summary>The default path is not something to ask the user to memorise.</summary>
    public string FolderCaption => ReceiveIsDefault ? Loc.T("Settings.ReceiveDefault") : "";

    [RelayCommand]
    private async Task ChangeFolder()
    {
        var folder = await _ui.PickFolderAsync();
        // Only the setting is written; the shown path and cloud warning follow through
        // Settings.Changed and RefreshFolder.
        if (folder is not null) _svc.Settings.SetReceiveDirectory(folder);
    }

    [RelayCommand]
    private void OpenFolder()
    {
        // The folder is created first so the default folder can be opened before anything has been
        // received; if that fails, nothing is opened.
        try { Directory.CreateDirectory(_svc.Settings.ReceiveDirectory); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return; }
        _ui.OpenPath(_svc.Settings.ReceiveDirectory);
    }

    private void ReloadPublished()
    {
        Published.Clear();
        foreach (var folder in _svc.Host?.Folders.All ?? [])
            Published.Add(new PublishedFolderVm(this, folder));
        NoPublished = Published.Count == 0;
    }

    [RelayCommand]
    private async Task AddPublished()
    {
        var folder = await _ui.PickFolderAsync();
        if (folder is null) return;
        var host = _svc.Host;
        if (host is null) return;
        // The result is not used to refresh the list, which reloads from Folders.Changed. Any
        // result other than Added or NotAllowed reads as not found.
        PublishProblem = host.Folders.Add(folder, out _) switch
        {
            PublishResult.Added => "",
            PublishResult.NotAllowed => Loc.T("Publish.NotAllowed"),
            _ => Loc.T("Publish.NotFound"),
        };
    }

    internal void StopPublishing(PublishedFolderVm folder)
    {
        // A stale error from an earlier add is cleared before removing.
        PublishProblem = "";
        _svc.Host?.Folders.Remove(folder.Folder.Id);
    }

    [RelayCommand]
    private void ResetFolder() => _svc.Settings.SetReceiveDirectory(null);

    [RelayCommand]
    private void ChooseTheme(string id)
    {
        // The selection, the stored setting and the applied theme are updated in that order from
        // the same id.
        SelectedTheme = id;
        _svc.Settings.SetTheme(id);
        _applyTheme(id);
    }

    [RelayCommand]
    private void ChooseLanguage(string code)
    {
        Language = code;
        _svc.Settings.SetLanguage(code);
        Loc.Instance.Use(code);
        // Every text computed from the language is re-raised so the page re-labels at once.
        _relabeling = true;
        // The guard covers only the Languages swap; SelectedLanguage is raised afterwards, so the
        // ComboBox lands on the new item instead of the old one.
        OnPropertyChanged(nameof(Languages));
        _relabeling = false;
        OnPropertyChanged(nameof(AccessibilityText));
        OnPropertyChanged(nameof(ScreenText));
        OnPropertyChanged(nameof(SelectedLanguage));
        OnPropertyChanged(nameof(VersionText));
        OnPropertyChanged(nameof(FolderCaption));
        foreach (var feature in Features)
            feature.RefreshTexts();
        // Re-adding the themes makes the list re-read their localised names.
        var keep = Themes.ToList();
        Themes.Clear();
        foreach (var theme in keep) Themes.Add(theme);
    }

    partial void OnReceiveIsDefaultChanged(bool value) => OnPropertyChanged(nameof(FolderCaption));

    partial void OnStartWithWindowsChanged(bool value)
    {
        try { AutoStart.Set(value); }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException)
        {
            // Policy or permissions refused the change; the toggle goes back to what is in force,
            // set back once the switch has finished writing, as a switch ignores changes made while it writes.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => { _startWithWindows = !value; OnPropertyChanged(nameof(StartWithWindows)); });
        }
    }

    /// <summary>Re-reads the macOS permissions and whether the firewall blocks this app.</summary>
    public void CheckFirewall()
    {
        RefreshPermissions();
        try { FirewallBlocked = FirewallCheck.Check(Environment.ProcessPath ?? "") == FirewallState.Blocked; }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            // Policy can refuse the query outright — then there is nothing to warn with.
            FirewallBlocked = false;
        }
    }

    [RelayCommand]
    private async Task FixFirewall()
    {
        // The re-check afterwards makes the warning reflect whether the repair took effect.
        await FirewallCheck.RepairAsync(Environment.ProcessPath ?? "");
        CheckFirewall();
    }
}

/*
 * Starts the hub services, builds the main window and its view model, and wires the tray, dock
 * reopen and Windows second-launch signal so each brings the same window forward through
 * ShowWindow. Service callbacks and OS events are posted to the UI thread before touching UI. The
 * _themeId field is shared by the OS light/dark handler and the view model's theme setter, and
 * services are disposed synchronously on exit.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using ObriTix.Services;
using ObriTix.Theming;
using ObriTix.ViewModels;
using ObriTix.Views;
using LorreRa.Core.Platform.Mac;
using LorreRa.Core.Server;

namespace ObriTix;

public partial class App : Application
{
    HubServices? _services;
    MainWindow? _window;
    string _themeId = "system";

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Outside macOS the tray's "Exit" calls Shutdown itself, so closing
            // the window never quits the app there.
            desktop.ShutdownMode = OperatingSystem.IsMacOS()
                ? ShutdownMode.OnLastWindowClose
                : ShutdownMode.OnExplicitShutdown;
            StartHub(desktop);
        }
        base.OnFrameworkInitializationCompleted();
    }

    void StartHub(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Services get a callback that queues actions onto the UI thread; language and theme are
        // read from their loaded settings before the window exists.
        var services = _services = new HubServices(null, a => Dispatcher.UIThread.Post(a));
        Loc.Instance.Use(services.Settings.Language);
        _themeId = services.Settings.Theme;
        ThemeApplier.Apply(this, _themeId);

        // Follow the OS light/dark setting while the user keeps Auto selected.
        if (PlatformSettings is {} platform)
            platform.ColorValuesChanged += (_, _) => Dispatcher.UIThread.Post(() =>
            {
                // The event may arrive off the UI thread, hence the Post; a fixed light or dark
                // choice ignores OS changes because _themeId is then not "system".
                if (_themeId == "system") ThemeApplier.Apply(this, _themeId);
            });

        // The returned flag decides below whether the window is forced visible and a start error
        // is shown.
        var started = services.Start(true, 47820);
        // Pairing requests are answered by a dialog run on the UI thread, with the caller's
        // cancellation token passed through.
        services.Approver.Ask = (request, ct) =>
            Dispatcher.UIThread.InvokeAsync(() => PairingWindow.AskAsync(request, ct));

        var window = _window = new MainWindow();
        var ui = new WindowUi(window);
        // applyTheme updates _themeId before applying, which keeps the OS colour handler above in
        // step with the user's choice.
        var vm = new MainVm(services, ui,
            post: a => Dispatcher.UIThread.Post(a),
            applyTheme: id => { _themeId = id; ThemeApplier.Apply(this, id); },
            systemDark: ThemeApplier.SystemIsDark(this));
        window.DataContext = vm;

        // One client with a 15 second timeout serves both requests; neither task is awaited, so
        // the window appears without waiting on the network.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        vm.Library.LoadAsync(http, HubServices.SiteOrigin);
        vm.CheckForUpdateAsync(http, HubServices.SiteOrigin);

        SetUpTray(desktop, window);

        desktop.ShutdownRequested += (_, _) => window.Quitting = true;

        // Dock icon clicked again → bring the window back.
        if (TryGetFeature(typeof(IActivatableLifetime)) is IActivatableLifetime lifetime)
            lifetime.Activated += (_, e) =>
            {
                if (e.Kind == ActivationKind.Reopen) ShowWindow(window);
            };

        // On Windows a second launch signals this event, and the running
        // window comes to the front.
        ListenForSecondStart(window);

        // Autostart passes --background: a machine reboot shouldn't pop a window
        // over the desktop just to announce it is ready.
        if (!(desktop.Args?.Contains("--background") == true) || !started)
            window.Show();
        // With --background and a successful start the window stays hidden; a failed start shows
        // it regardless, and the error prompt follows without being awaited.
        if (!started) ShowStartErrorAsync(ui);

        desktop.Exit += (_, _) =>
        {
            // Exit handlers are synchronous, so the async dispose is blocked on until it finishes.
            services.DisposeAsync().AsTask().GetAwaiter().GetResult();
            if (OperatingSystem.IsMacOS()) MacBridge.Shared(_ => { }).Dispose();
        };
    }

    void ListenForSecondStart(MainWindow window)
    {
        if (!OperatingSystem.IsWindows()) return;
        // Auto-reset means each Set wakes the loop once and re-arms the event, so every later
        // launch shows the window again; as a background thread it never keeps the process alive.
        var signal = new EventWaitHandle(false, EventResetMode.AutoReset,
            Program.ShowSignalName);
        var thread = new Thread(() =>
        {
            while (signal.WaitOne())
                Dispatcher.UIThread.Post(() => ShowWindow(window));
        }) { IsBackground = true, Name = "HUB show signal" };
        thread.Start();
    }

    /// <summary>
    /// Both buttons read Close, so the prompt only informs and its result is discarded.
    /// </summary>
    static async Task ShowStartErrorAsync(IHubUi ui) =>
        await ui.ConfirmAsync(Loc.T("App.Name"), Loc.T("Error.Port"),
            Loc.T("Close"), Loc.T("Close"));

    void SetUpTray(IClassicDesktopStyleApplicationLifetime desktop, MainWindow window)
    {
        using var stream = AssetLoader.Open(new Uri("avares://ObriTix/app.ico"));
        var open = new NativeMenuItem(Loc.T("Tray.Open"));
        open.Click += (_, _) => ShowWindow(window);
        var exit = new NativeMenuItem(Loc.T("Tray.Exit"));
        exit.Click += (_, _) =>
        {
            window.Quitting = true;
            desktop.Shutdown();
        };
        var icon = new TrayIcon
        {
            Icon = new WindowIcon(stream),
            ToolTipText = Loc.T("App.Name"),
            Menu = new NativeMenu { open, new NativeMenuItemSeparator(), exit }
        };
        icon.Clicked += (_, _) => ShowWindow(window);
        TrayIcon.SetIcons(this, new TrayIcons { icon });

        // Menu strings are set once at construction, so a later language change
        // would leave the tray in the old language until restart.
        Loc.Instance.PropertyChanged += (_, _) =>
        {
            open.Header = Loc.T("Tray.Open");
            exit.Header = Loc.T("Tray.Exit");
        };
    }

    static void ShowWindow(Window window)
    {
        // Show alone leaves a minimized window minimized, so the state is restored before Activate
        // brings it forward.
        window.Show();
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Activate();
    }
}

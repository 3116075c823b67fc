/*
 * Backs the library page, which lists app entries and one QR panel that any entry can open. Each
 * catalog record is wrapped in a LibraryAppVm that is handed ShowQr as its callback. The page
 * starts from the given apps, or from an empty catalog, and LoadAsync later replaces the whole
 * list through the supplied post action. When the localization table changes, every entry
 * re-raises its texts, and the title of the open QR is rebuilt from _qrApp.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObriTix.Services;

namespace ObriTix.ViewModels;

public sealed partial class LibraryPageVm : ObservableObject
{
    /// <summary>
    /// Runs an action on the UI side. LoadAsync resumes off the captured context, so the Apps
    /// assignment is routed through this. Tests pass a =&gt; a() to run it inline.
    /// </summary>
    readonly Action<Action> _post;
    LibraryAppVm? _qrApp;   // whose code is open, so its title follows the language

    /// <summary>
    /// Always replaced as a whole list and never mutated, so one property change is enough to
    /// redraw the view.
    /// </summary>
    [ObservableProperty] IReadOnlyList<LibraryAppVm> _apps;
    [ObservableProperty] bool _showingQr;
    [ObservableProperty] string _qrTitle = "";
    [ObservableProperty] Bitmap? _qr;
    [ObservableProperty] string _qrAddress = "";

    public LibraryPageVm(HubServices svc, Action<Action> post, IReadOnlyList<LibraryApp>? apps)
    {
        _post = post;
        _apps = Wrap(apps ?? LibraryCatalog.Empty());
        Loc.Instance.PropertyChanged += (_, e) =>
        {
            // "Item[]" is the indexer change that Loc raises for a new table. Other Loc properties
            // are ignored here.
            if (e.PropertyName != "Item[]") return;
            foreach (var app in Apps) app.RefreshTexts();
            // Runs only while a code is open. CloseQr clears _qrApp, so a later language switch
            // leaves the hidden title alone.
            if (_qrApp is { } open) QrTitle = Loc.T("Library.QrFor", open.Name);
        };
    }

    public async Task LoadAsync(HttpClient http, Uri site)
    {
        var apps = await LibraryCatalog.LoadAsync(http, site).ConfigureAwait(false);
        _post(() => Apps = Wrap(apps));
    }

    /// <summary>
    /// Every entry shares ShowQr, so at most one QR is shown at a time.
    /// </summary>
    IReadOnlyList<LibraryAppVm> Wrap(IReadOnlyList<LibraryApp> apps) =>
        apps.Select(a => new LibraryAppVm(a, ShowQr)).ToList();

    void ShowQr(LibraryAppVm app, string link)
    {
        _qrApp = app;
        QrTitle = Loc.T("Library.QrFor", app.Name);
        Qr = QrImage.Bitmap(link);
        QrAddress = link;
        // Set last, so the panel appears with its title, image and address already filled.
        ShowingQr = true;
    }

    [RelayCommand] void CloseQr()
    {
        // Qr and QrAddress keep their last values. Only visibility and the open app are reset.
        ShowingQr = false;
        _qrApp = null;
    }
}

public sealed partial class LibraryAppVm : ObservableObject
{
    readonly LibraryApp _app;
    readonly Action<LibraryAppVm, string> _show;
    readonly string _key;

    public LibraryAppVm(LibraryApp app, Action<LibraryAppVm, string> show)
    {
        _app = app;
        _show = show;
        // "telmerel-wifi" -> "Library.Wifi": the keys follow the ids.
        var part = app.Id.Replace("telmerel-", "");
        // For example, "telmerel-remote" becomes "remote" and then "Library.Remote", while
        // "obritix" becomes "Library.Obritix". The remainder must have at least one character for
        // part[0].
        _key = "Library." + char.ToUpperInvariant(part[0]) + part[1..];
    }

    /// <summary>
    /// Looked up on every read, so RefreshTexts only has to raise change notifications.
    /// </summary>
    public string Name => Loc.T(_key);
    public string Note => Loc.T(_key + "Note");
    public bool HasIos => _app.Ios is not null;
    public bool HasAndroid => _app.Android is not null;
    /// <summary>
    /// True when neither store link is present.
    /// </summary>
    public bool IsSoon => !HasIos && !HasAndroid;

    /// <summary>
    /// Does nothing when the entry has no link for that store.
    /// </summary>
    [RelayCommand] void ShowIos() { if (_app.Ios is { } link) _show(this, link); }
    [RelayCommand] void ShowAndroid() { if (_app.Android is { } link) _show(this, link); }

    public void RefreshTexts() { OnPropertyChanged(nameof(Name)); OnPropertyChanged(nameof(Note)); }
}

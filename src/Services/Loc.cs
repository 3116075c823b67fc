/*
 * Keeps the hub's current language and turns text keys into display strings for it. Bindings read
 * the indexer on Instance, and code calls T, which also reads Instance. Both go through Get, which
 * tries the current language's table, then the English table, then returns the key itself. Use
 * resolves a language from a setting or from the UI culture and raises change notifications, so
 * bound labels read the indexer again. Table returns the two built-in dictionaries directly and
 * loads any other language once from an Avalonia asset, caching the result under a lock.
 */
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using Avalonia.Platform;
using LorreRa.Core;

namespace ObriTix.Services;

/// <summary>
/// Japanese and English are built in. Other languages are read from Assets/Lang, one file
/// per language, and any key a file lacks shows the English text.
/// </summary>
public sealed class Loc : INotifyPropertyChanged
{
    /// <summary>
    /// The shared instance that T and the XAML bindings read. Calling Use on it changes the
    /// language for every label that goes through it.
    /// </summary>
    public static Loc Instance { get; } = new();

    /// <summary>
    /// Tables read from asset files, keyed by language code and shared by every instance because
    /// the field is static. It is read and written only inside the lock in Table. Entries are never
    /// removed, so a language is read from disk at most once per process.
    /// </summary>
    static readonly Dictionary<string, Dictionary<string, string>> Loaded = [];

    /// <summary>
    /// Raised only by Use, and only when the resolved language actually changes.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Starts as "en", so any lookup made before the first Use call reads the English table.
    /// </summary>
    private string _language = "en";
    /// <summary>
    /// Holds the resolved code, not the raw setting. After a setting that HubLanguages does not
    /// know, it is the code derived from the UI culture.
    /// </summary>
    public string Language => _language;

    /// <summary>
    /// Sets the hub language from the saved setting. Call it again whenever the setting changes or
    /// the system language should be read again.
    /// </summary>
    public void Use(string? setting)
    {
        // A setting that HubLanguages.IsKnown accepts is used as given. Anything else falls back
        // to whatever HubLanguages.ForCulture returns for the name of the current UI culture.
        var next = HubLanguages.IsKnown(setting)
            ? setting!
            : HubLanguages.ForCulture(CultureInfo.CurrentUICulture.Name);
        // Skips the notifications when nothing changed. For example, if the first call resolves to
        // "en", no event fires, because the field already starts at "en".
        if (next == _language) return;
        // Assigned before any event is raised, so handlers that read the indexer or IsRightToLeft
        // already see the new language.
        _language = next;
        // The label is an indexer, so the changed indexer name (not just "Item")
        // is what makes XAML and the view-model labels refresh.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        // Raised as well, so listeners that compare against the bare "Item" name also refresh.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item"));
        // The view reads this to flip its own layout.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRightToLeft)));
    }

    /// <summary>Arabic is read from the right, so the whole hub (menu, tabs, rows) flips.</summary>
    public bool IsRightToLeft => HubLanguages.IsRightToLeft(_language);

    /// <summary>
    /// Lets XAML bind with an indexer path such as [Menu.Share]. It gives the same text as T for
    /// the same key and language.
    /// </summary>
    public string this[string key] => Get(key);

    /// <summary>
    /// Reads Instance's language at the moment of the call. A string fetched this way does not
    /// change when the language changes later; only bindings to the indexer are refreshed by the
    /// notifications from Use.
    /// </summary>
    public static string T(string key) => Instance.Get(key);
    /// <summary>
    /// Formats with CurrentCulture (number and date rules), not with the hub language. For example,
    /// with "en" active, T("Status.Connected", 2) gives "2 connected". The looked-up text must not
    /// use a placeholder index beyond the arguments given, because string.Format throws
    /// FormatException in that case.
    /// </summary>
    public static string T(string key, params object[] args) => string.Format(CultureInfo.CurrentCulture, Instance.Get(key), args);

    /// <summary>
    /// Every display string goes through here, whether it comes from the indexer or from T.
    /// </summary>
    private string Get(string key)
    {
        // The lookup has three levels. First the current language's table, then English, then the
        // key itself. For "ja", a key missing from Ja shows its English text. For a loaded
        // language whose file lacks "Menu.Share", the result is "Share". A key that no table has,
        // such as "Foo.Bar", is shown as "Foo.Bar".
        var text = Table(_language).TryGetValue(key, out var hit) ? hit : En.GetValueOrDefault(key, key);
        // On macOS, replaces "Windows" with "macOS" after the fallback, in any language, using an
        // ordinal, case-sensitive match. For example, "Start when Windows starts" becomes "Start
        // when macOS starts", and "Windows に合わせる" becomes "macOS に合わせる". Text returned by Table or
        // EnglishTable skips this step.
        return OperatingSystem.IsMacOS() ? text.Replace("Windows", "macOS", StringComparison.Ordinal) : text;
    }

    /// <summary>
    /// The built-in Japanese table. Get sends any key it lacks to En. Values containing {0} or {1}
    /// are format strings meant for T(key, args).
    /// </summary>
    static readonly Dictionary<string, string> Ja = new()
    {
        ["App.Name"] = "OBRITIX",
        ["Status.Waiting"] = "スマホの接続を待っています",
        ["Status.Connected"] = "{0} 台つながっています",
        ["Menu.Share"] = "共有",
        ["Menu.Devices"] = "接続中の機器とアプリ",
        ["Menu.Library"] = "アプリを入手",
        ["Menu.Settings"] = "設定",
        ["Menu.Menu"] = "メニュー",
        ["Back"] = "戻る",
        ["Close"] = "閉じる",
        ["Cancel"] = "キャンセル",
        ["Yes"] = "はい",
        ["No"] = "いいえ",
        ["Share.Empty"] = "ここに、スマホとやりとりした文章やファイルが並びます。\n下から文字を送ったり、ファイルをここへドラッグしてください。",
        ["Share.Hint"] = "メッセージを入力",
        ["Share.Send"] = "送る",
        ["Share.Attach"] = "ファイルを送る",
        ["Share.Copy"] = "コピー",
        ["Share.OpenLink"] = "リンクを開く",
        ["Share.Delete"] = "削除",
        ["Share.Open"] = "開く",
        ["Share.Reveal"] = "フォルダーで表示",
        ["Share.FileMissing"] = "ファイルが見つかりません",
        ["Share.RiskyTitle"] = "このファイルを開きますか？",
        ["Share.RiskyBody"] = "「{0}」はプログラムやスクリプト、圧縮ファイルなどです。内容が分からないものは開かないでください。",
        ["Share.Receiving"] = "受信中: {0}",
        ["Share.Sending"] = "送信中: {0}",
        ["Share.Me"] = "このPC",
        ["Settings.Features"] = "機能のオン／オフ",
        ["Settings.FeaturesNote"] = "オフにした機能は、登録済みのスマホやアプリからも使えなくなります。",
        ["Feature.share"] = "共有（文章・ファイル）",
        ["Feature.share.note"] = "スマホとの文章・ファイルのやりとり",
        ["Feature.input"] = "PCの操作",
        ["Feature.input.note"] = "マウス・キーボード・ゲーム操作",
        ["Feature.window"] = "アプリ画面",
        ["Feature.window.note"] = "開いているアプリをスマホに映す",
        ["Feature.launch"] = "ショートカット",
        ["Feature.launch.note"] = "登録したアプリやフォルダーの起動",
        ["Feature.lan"] = "ネットワーク検索",
        ["Feature.lan.note"] = "同じネットワークの機器を探す（Wi-Fi検索アプリ用）",
        ["Feature.files.read"] = "ファイルの公開（読み取り）",
        ["Feature.files.read.note"] = "公開したフォルダーをファイラーなどに見せる",
        ["Settings.Receive"] = "受信したファイルの保存先",
        ["Settings.ReceiveDefault"] = "初期設定: ドキュメントの「OBRITIX」フォルダー",
        ["Settings.Change"] = "変更…",
        ["Settings.OpenFolder"] = "開く",
        ["Settings.ResetDefault"] = "初期設定に戻す",
        ["Settings.CloudWarning"] = "この場所はクラウド（OneDrive）と同期されます。受信したファイルが自動でアップロードされます。",
        ["Settings.Startup"] = "Windows の起動時に自動で開始する",
        ["Settings.Theme"] = "テーマ（色）",
        ["Settings.Language"] = "表示言語",
        ["Settings.LanguageSystem"] = "Windows に合わせる",
        ["Settings.About"] = "OBRITIX {0}",
        ["Settings.Firewall"] = "ネットワークの許可",
        ["Settings.FirewallBlocked"] = "Windows ファイアウォールで止められています。スマホから見つからない場合は「許可する」を押してください。",
        ["Settings.FirewallFix"] = "許可する",
        ["Mac.Perm.Title"] = "Mac の許可",
        ["Mac.Perm.Note"] = "スマホから操作したりアプリ画面を見せたりするには、macOS の「プライバシーとセキュリティ」で、この HUB を許可してください。許可したあと、この画面に戻ると状態が更新されます。",
        ["Mac.Perm.Accessibility"] = "アクセシビリティ（スマホからの操作・ウィンドウの大きさ変更）",
        ["Mac.Perm.Screen"] = "画面収録（アプリ画面の表示）",
        ["Mac.Perm.Granted"] = "許可されています",
        ["Mac.Perm.Missing"] = "まだ許可されていません",
        ["Mac.Perm.Open"] = "設定を開く",
        ["Mac.Banner"] = "Mac の許可が足りないため、スマホからの操作やアプリ画面が動きません:{0}",
        ["Mac.Banner.Fix"] = "許可する",
        ["Mac.Banner.Accessibility"] = " アクセシビリティ",
        ["Mac.Banner.Screen"] = " 画面収録",
        ["Update.Banner"] = "新しい版 {0} が公開されています(いまの版: {1})",
        ["Update.Banner.Get"] = "ダウンロード",
        ["Devices.Title"] = "登録済みの機器とアプリ",
        ["Devices.None"] = "まだ登録された機器はありません。スマホの TELMEREL Remote を開くと、この PC が見つかります。",
        ["Devices.Connected"] = "接続中",
        ["Devices.Offline"] = "未接続",
        ["Devices.Forget"] = "登録を解除",
        ["Devices.ForgetConfirm"] = "「{0}」の登録を解除しますか？ 再び使うには、もう一度登録が必要です。",
        ["Devices.Allowed"] = "許可している機能",
        ["Devices.PhoneApp"] = "TELMEREL Remote（スマホ）",
        ["Devices.LastSeen"] = "最後の接続: {0}",
        ["Devices.ThisPc"] = "この PC の名前: {0}",
        ["Devices.Address"] = "接続先: {0}",
        ["Scope.input"] = "PCの操作",
        ["Scope.share"] = "共有",
        ["Scope.lan"] = "ネットワーク検索",
        ["Scope.files.read"] = "ファイルの読み取り",
        ["Scope.launch"] = "ショートカット",
        ["Scope.window"] = "アプリ画面",
        ["Pair.Title"] = "新しい機器を登録しますか？",
        ["Pair.Body"] = "「{0}」が、この PC に登録を求めています。",
        ["Pair.Code"] = "スマホにも同じ数字が出ています。一致していれば許可してください。",
        ["Pair.Allow"] = "同じ数字です — 許可",
        ["Pair.Deny"] = "拒否",
        ["Pair.Rights"] = "許可される機能:",
        ["Library.Title"] = "TELMEREL のアプリ",
        ["Library.Hint"] = "スマホでカメラを向けると、ダウンロードのページが開きます。",
        ["Library.Soon"] = "準備中",
        ["Library.SoonNote"] = "公開されたら、ここから入手できます。",
        ["Library.AppStore"] = "App Store",
        ["Library.GooglePlay"] = "Google Play",
        ["Library.QrFor"] = "{0} のダウンロード",
        ["Library.Remote"] = "TELMEREL Remote",
        ["Library.RemoteNote"] = "スマホでPCを操作・共有",
        ["Library.Explorer"] = "TELMEREL Explorer",
        ["Library.ExplorerNote"] = "ファイラー",
        ["Library.Player"] = "TELMEREL Player",
        ["Library.PlayerNote"] = "プレイヤー",
        ["Library.Wifi"] = "TELMEREL Wi-Fi",
        ["Library.WifiNote"] = "Wi-Fi・ネットワーク検索",
        ["Theme.system"] = "Windowsに合わせる",
        ["Theme.light"] = "ライト",
        ["Theme.black"] = "ブラック",
        ["Theme.blue"] = "ブルー",
        ["Theme.green"] = "グリーン",
        ["Theme.catBlack"] = "黒猫",
        ["Theme.catWhite"] = "白猫",
        ["Theme.catCalico"] = "三毛猫",
        ["Theme.catTabby"] = "茶トラ",
        ["Theme.catGray"] = "サバ猫",
        ["Theme.spring"] = "春",
        ["Theme.summer"] = "夏",
        ["Theme.autumn"] = "秋",
        ["Theme.winter"] = "冬",
        ["Devices.Pair.Title"] = "新しい機器を登録",
        ["Devices.Pair.Hint"] = "スマホの TELMEREL Remote で「QRコードで登録」を押して、この画面を読み取ってください。QRコードは2分間・1回だけ使えます。数字で確かめる方法でも登録できます。",
        ["Devices.Pair.Show"] = "QRコードを表示",
        ["Devices.Pair.Expires"] = "あと {0} 秒で無効になります",
        ["Devices.Pair.Expired"] = "有効期限が切れました",
        ["Devices.Pair.Again"] = "もう一度表示",
        ["Devices.Pair.Done"] = "「{0}」を登録しました",
        ["Devices.Info.Show"] = "このアプリに伝えている情報",
        ["Devices.Info.Hide"] = "閉じる",
        ["Info.pc.name"] = "PCの名前",
        ["Info.pc.os"] = "OS",
        ["Info.pc.hub"] = "HUBのバージョン",
        ["Info.network"] = "ネットワーク",
        ["Info.folder"] = "公開フォルダー",
        ["Publish.Title"] = "公開するフォルダー（読み取り専用）",
        ["Publish.Note"] = "ここで選んだフォルダーだけが、「ファイルの公開」を許可したアプリ（ファイラーなど）から読み取り専用で見えます。",
        ["Publish.Add"] = "フォルダーを追加…",
        ["Publish.Remove"] = "公開をやめる",
        ["Publish.None"] = "公開しているフォルダーはありません。",
        ["Publish.NotAllowed"] = "このフォルダーは公開できません（ドライブ全体・Windows・プログラムのフォルダー・このアプリのデータなど）。",
        ["Publish.NotFound"] = "フォルダーが見つかりません。",
        ["Tray.Open"] = "開く",
        ["Tray.Exit"] = "終了",
        ["Tray.Running"] = "OBRITIX は動いています。",
        ["Error.Port"] = "OBRITIX を開始できませんでした。別のアプリ（古い TELMEREL Remote など）が同じ接続口を使っていないか確認してください。",
    };

    /// <summary>
    /// The built-in English table. It is the fallback for every other language, and EnglishTable
    /// exposes it. When a key is added here, other tables can leave it out and still show this
    /// text.
    /// </summary>
    static readonly Dictionary<string, string> En = new()
    {
        ["App.Name"] = "OBRITIX",
        ["Status.Waiting"] = "Waiting for your phone",
        ["Status.Connected"] = "{0} connected",
        ["Menu.Share"] = "Share",
        ["Menu.Devices"] = "Devices and apps",
        ["Menu.Library"] = "Get the apps",
        ["Menu.Settings"] = "Settings",
        ["Menu.Menu"] = "Menu",
        ["Back"] = "Back",
        ["Close"] = "Close",
        ["Cancel"] = "Cancel",
        ["Yes"] = "Yes",
        ["No"] = "No",
        ["Share.Empty"] = "Text and files you exchange with your phone appear here.\nType below, or drag files onto this window.",
        ["Share.Hint"] = "Type a message",
        ["Share.Send"] = "Send",
        ["Share.Attach"] = "Send a file",
        ["Share.Copy"] = "Copy",
        ["Share.OpenLink"] = "Open link",
        ["Share.Delete"] = "Delete",
        ["Share.Open"] = "Open",
        ["Share.Reveal"] = "Show in folder",
        ["Share.FileMissing"] = "The file was not found",
        ["Share.RiskyTitle"] = "Open this file?",
        ["Share.RiskyBody"] = "\"{0}\" is a program, script or archive. Do not open files you do not recognise.",
        ["Share.Receiving"] = "Receiving: {0}",
        ["Share.Sending"] = "Sending: {0}",
        ["Share.Me"] = "This PC",
        ["Settings.Features"] = "Turn features on or off",
        ["Settings.FeaturesNote"] = "A feature that is off stops working for phones and apps that were already registered.",
        ["Feature.share"] = "Share (text and files)",
        ["Feature.share.note"] = "Exchange text and files with your phone",
        ["Feature.input"] = "PC control",
        ["Feature.input.note"] = "Mouse, keyboard and game controls",
        ["Feature.window"] = "App view",
        ["Feature.window.note"] = "Show an open app on your phone",
        ["Feature.launch"] = "Shortcuts",
        ["Feature.launch.note"] = "Start the apps and folders you registered",
        ["Feature.lan"] = "Network search",
        ["Feature.lan.note"] = "Find devices on your network (for the Wi-Fi app)",
        ["Feature.files.read"] = "Publish files (read only)",
        ["Feature.files.read.note"] = "Let the file browser see the folders you published",
        ["Settings.Receive"] = "Where received files are saved",
        ["Settings.ReceiveDefault"] = "Default: the \"OBRITIX\" folder in Documents",
        ["Settings.Change"] = "Change…",
        ["Settings.OpenFolder"] = "Open",
        ["Settings.ResetDefault"] = "Back to default",
        ["Settings.CloudWarning"] = "This place syncs with the cloud (OneDrive). Received files will be uploaded automatically.",
        ["Settings.Startup"] = "Start when Windows starts",
        ["Settings.Theme"] = "Theme (colours)",
        ["Settings.Language"] = "Language",
        ["Settings.LanguageSystem"] = "Follow Windows",
        ["Settings.About"] = "OBRITIX {0}",
        ["Settings.Firewall"] = "Network access",
        ["Settings.FirewallBlocked"] = "Windows Firewall is blocking this app. If your phone cannot find this PC, press Allow.",
        ["Settings.FirewallFix"] = "Allow",
        ["Mac.Perm.Title"] = "Mac permissions",
        ["Mac.Perm.Note"] = "To control this Mac from your phone and to show app windows, allow this HUB in macOS Privacy & Security. The state here updates after you come back.",
        ["Mac.Perm.Accessibility"] = "Accessibility (control from the phone, resizing windows)",
        ["Mac.Perm.Screen"] = "Screen Recording (showing app windows)",
        ["Mac.Perm.Granted"] = "Allowed",
        ["Mac.Perm.Missing"] = "Not allowed yet",
        ["Mac.Perm.Open"] = "Open settings",
        ["Mac.Banner"] = "Missing Mac permissions, so control and app windows from the phone will not work:{0}",
        ["Mac.Banner.Fix"] = "Allow",
        ["Mac.Banner.Accessibility"] = " Accessibility",
        ["Mac.Banner.Screen"] = " Screen Recording",
        ["Update.Banner"] = "A newer version {0} is available (this one: {1})",
        ["Update.Banner.Get"] = "Download",
        ["Devices.Title"] = "Registered devices and apps",
        ["Devices.None"] = "No device is registered yet. Open TELMEREL Remote on your phone and it will find this PC.",
        ["Devices.Connected"] = "Connected",
        ["Devices.Offline"] = "Not connected",
        ["Devices.Forget"] = "Remove",
        ["Devices.ForgetConfirm"] = "Remove \"{0}\"? It will have to be registered again to be used.",
        ["Devices.Allowed"] = "Allowed",
        ["Devices.PhoneApp"] = "TELMEREL Remote (phone)",
        ["Devices.LastSeen"] = "Last connected: {0}",
        ["Devices.ThisPc"] = "This PC is called: {0}",
        ["Devices.Address"] = "Address: {0}",
        ["Scope.input"] = "PC control",
        ["Scope.share"] = "Share",
        ["Scope.lan"] = "Network search",
        ["Scope.files.read"] = "Read files",
        ["Scope.launch"] = "Shortcuts",
        ["Scope.window"] = "App view",
        ["Pair.Title"] = "Register a new device?",
        ["Pair.Body"] = "\"{0}\" wants to register with this PC.",
        ["Pair.Code"] = "The same number is shown on your phone. Allow only if they match.",
        ["Pair.Allow"] = "Same number — Allow",
        ["Pair.Deny"] = "Deny",
        ["Pair.Rights"] = "It will be allowed to:",
        ["Library.Title"] = "TELMEREL apps",
        ["Library.Hint"] = "Point your phone's camera at a code to open the download page.",
        ["Library.Soon"] = "Coming soon",
        ["Library.SoonNote"] = "You will be able to get it here once it is published.",
        ["Library.AppStore"] = "App Store",
        ["Library.GooglePlay"] = "Google Play",
        ["Library.QrFor"] = "Download {0}",
        ["Library.Remote"] = "TELMEREL Remote",
        ["Library.RemoteNote"] = "Control and share with your PC from your phone",
        ["Library.Explorer"] = "TELMEREL Explorer",
        ["Library.ExplorerNote"] = "File browser",
        ["Library.Player"] = "TELMEREL Player",
        ["Library.PlayerNote"] = "Player",
        ["Library.Wifi"] = "TELMEREL Wi-Fi",
        ["Library.WifiNote"] = "Wi-Fi and network search",
        ["Theme.system"] = "Follow Windows",
        ["Theme.light"] = "Light",
        ["Theme.black"] = "Black",
        ["Theme.blue"] = "Blue",
        ["Theme.green"] = "Green",
        ["Theme.catBlack"] = "Black cat",
        ["Theme.catWhite"] = "White cat",
        ["Theme.catCalico"] = "Calico",
        ["Theme.catTabby"] = "Orange tabby",
        ["Theme.catGray"] = "Gray tabby",
        ["Theme.spring"] = "Spring",
        ["Theme.summer"] = "Summer",
        ["Theme.autumn"] = "Autumn",
        ["Theme.winter"] = "Winter",
        ["Devices.Pair.Title"] = "Register a new device",
        ["Devices.Pair.Hint"] = "In TELMEREL Remote on your phone, press \"Register with QR code\" and scan this screen. The QR code works once, for two minutes. You can also register by comparing numbers.",
        ["Devices.Pair.Show"] = "Show QR code",
        ["Devices.Pair.Expires"] = "Valid for {0} more seconds",
        ["Devices.Pair.Expired"] = "The code expired",
        ["Devices.Pair.Again"] = "Show again",
        ["Devices.Pair.Done"] = "\"{0}\" was registered",
        ["Devices.Info.Show"] = "What this app is told",
        ["Devices.Info.Hide"] = "Close",
        ["Info.pc.name"] = "PC name",
        ["Info.pc.os"] = "OS",
        ["Info.pc.hub"] = "HUB version",
        ["Info.network"] = "Network",
        ["Info.folder"] = "Published folder",
        ["Publish.Title"] = "Folders you publish (read only)",
        ["Publish.Note"] = "Only the folders you pick here can be seen, read only, by apps that were allowed \"Publish files\" (such as the file browser).",
        ["Publish.Add"] = "Add a folder…",
        ["Publish.Remove"] = "Stop publishing",
        ["Publish.None"] = "No folder is published.",
        ["Publish.NotAllowed"] = "This folder cannot be published (a whole drive, Windows, program folders, this app's own data and the like).",
        ["Publish.NotFound"] = "The folder was not found.",
        ["Tray.Open"] = "Open",
        ["Tray.Exit"] = "Exit",
        ["Tray.Running"] = "OBRITIX is running.",
        ["Error.Port"] = "OBRITIX could not start. Check that another app (such as the old TELMEREL Remote) is not using the same port.",
    };

    /// <summary>
    /// Returns the raw table for a language code. It applies neither the English fallback nor the
    /// macOS replacement, so callers must apply either one themselves if they need it.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Table(string language)
    {
        // The built-in tables are returned without taking the lock and are never stored in Loaded.
        if (language == "ja") return Ja;
        if (language == "en") return En;
        // Dictionary is not safe for concurrent writes. Holding the lock across both the check and
        // the load also stops two threads from reading the same file twice.
        lock (Loaded)
        {
            // A language that was tried before returns its cached table, including the empty table
            // stored after a failed read.
            if (Loaded.TryGetValue(language, out var cached)) return cached;
            Dictionary<string, string> table;
            try
            {
                using var stream = AssetLoader.Open(new Uri("avares://ObriTix/Assets/Lang/" + language + ".json"));
                // The file must be a flat JSON object whose values are all strings. A non-string
                // value throws JsonException, which the catch below handles. A file holding only
                // the literal null gives an empty table instead of null.
                table = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
            }
            catch (Exception ex) when (ex is FileNotFoundException or IOException or System.Text.Json.JsonException or ArgumentException)
            {
                // A language with no file yet shows the English text rather than the keys.
                table = [];
            }
            // Even an empty table is cached. A language whose file is missing or broken therefore
            // keeps showing English until the process restarts, even if the file appears later.
            Loaded[language] = table;
            return table;
        }
    }

    /// <summary>
    /// The raw English table, with no macOS replacement applied.
    /// </summary>
    public static IReadOnlyDictionary<string, string> EnglishTable => En;
}

/*
 * Builds the share page's view model: a chat-style history of text and file messages between this
 * PC and another sender. SharePageVm rebuilds its Messages list from the host's share history
 * whenever the share service reports a change, and it shows transfer progress from the file
 * service. Both event handlers run through the post callback. Each MessageVm turns one
 * ShareMessage into display strings and sends its per-bubble commands back to the owning page.
 * With no host, the history is empty, and sending, attaching and deleting return without doing
 * anything.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObriTix.Services;
using LorreRa.Core.Share;

namespace ObriTix.ViewModels;

/// <summary>One chat bubble, already decided about who it came from.</summary>
public sealed partial class MessageVm : ObservableObject
{
    public MessageVm(SharePageVm owner, ShareMessage message, string pcName)
    {
        _owner = owner;
        Message = message;

        // A bubble counts as mine only when the sender kind is exactly "pc"; any other kind shows
        // the sender's own name.
        IsMine = message.FromKind == "pc";
        Who = IsMine ? Loc.T("Share.Me") : message.FromName;

        // Ts is read as Unix milliseconds and shown as a short local time in the current culture.
        Time = DateTimeOffset.FromUnixTimeMilliseconds(message.Ts).ToLocalTime().ToString("t", System.Globalization.CultureInfo.CurrentCulture);

        Text = message.IsFile ? message.FileName ?? "" : message.Text;
        // A file with no known size shows as "0 B".
        Detail = message.IsFile ? SharePageVm.FormatSize(message.Size ?? 0) : "";
        // Only text messages are checked for a URL, so file bubbles never offer to open a link.
        HasLink = !message.IsFile && UrlTools.FindFirst(message.Text) is not null;

        Align = IsMine ? HorizontalAlignment.Right : HorizontalAlignment.Left;
    }

    private readonly SharePageVm _owner;

    public ShareMessage Message { get; }

    public bool IsMine { get; }
    public string Who { get; }
    public string Time { get; }

    /// <summary>The words, or for a file, its plain name.</summary>
    public string Text { get; }

    /// <summary>size, for a file; empty otherwise.</summary>
    public string Detail { get; }

    public bool IsFile => Message.IsFile;
    public bool IsText => !Message.IsFile;
    public bool HasLink { get; }

    public HorizontalAlignment Align { get; }

    [RelayCommand] private Task Copy() => _owner.CopyAsync(this);
    [RelayCommand] private Task Delete() => _owner.DeleteAsync(this);
    [RelayCommand] private void OpenLink() => _owner.OpenLink(this);
    [RelayCommand] private Task OpenFile() => _owner.OpenFileAsync(this);
    [RelayCommand] private void Reveal() => _owner.Reveal(this);
}

public sealed partial class SharePageVm : ObservableObject
{
    /// <summary>
    /// The handlers are hooked up only if a host exists when the page is built, and both go through
    /// post rather than updating the page directly.
    /// </summary>
    public SharePageVm(HubServices svc, IHubUi ui, Action<Action> post)
    {
        _svc = svc;
        _ui = ui;
        _post = post;

        var host = svc.Host;
        if (host is not null)
        {
            host.Share.Changed += () => _post(Reload);
            host.Files.Progress += info => _post(() => ShowProgress(info));
        }

        // The first load runs at once, so the page is filled before any change event arrives.
        Reload();
    }

    private readonly HubServices _svc;
    private readonly IHubUi _ui;
    private readonly Action<Action> _post;

    /// <summary>The history, oldest first.</summary>
    public ObservableCollection<MessageVm> Messages { get; } = new();

    /// <summary>
    /// Each change to Input re-evaluates CanSend, so Send is enabled only while the box holds
    /// non-whitespace text.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private string _input = "";

    [ObservableProperty] private bool _isEmpty = true;

    [ObservableProperty] private string _transfer = "";
    [ObservableProperty] private string _problem = "";

    /// <summary>Fires after every reload.</summary>
    public event Action? Reloaded;

    /// <summary>
    /// Sizes under 1024 keep the exact byte count, and larger ones divide by 1024 per step, up to
    /// TB at most. For example, 1536 becomes "1.5 KB", 1023 stays "1023 B", and a negative value
    /// stays in bytes.
    /// </summary>
    public static string FormatSize(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double v = bytes;
        int u = 0;
        while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
        return u == 0 ? $"{bytes} B" : $"{v:0.#} {units[u]}";
    }

    public void Reload()
    {
        var host = _svc.Host;
        var history = host?.Share.History ?? Array.Empty<ShareMessage>();

        // The whole list is rebuilt on every reload. The host! is reached only when history came
        // from a host, because a null host yields an empty array.
        Messages.Clear();
        foreach (var m in history)
            Messages.Add(new MessageVm(this, m, host!.Identity.DisplayName));

        IsEmpty = Messages.Count == 0;
        Reloaded?.Invoke();
    }

    private void ShowProgress(TransferInfo info)
    {
        // A finished or failed transfer clears the status line.
        if (info.Finished || info.Failed) { Transfer = ""; return; }

        // Done 512 of Total 2048 gives 25%; a Total of 0 shows 0%.
        int pct = info.Total > 0 ? (int)(info.Done * 100 / info.Total) : 0;
        Transfer = Loc.T(info.Direction == TransferDirection.Receive ? "Share.Receiving" : "Share.Sending", $"{info.FileName} {pct}%");
    }

    // ---------------------------------------------------------------- commands

    private bool CanSend() => !string.IsNullOrWhiteSpace(Input);

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task Send()
    {
        var host = _svc.Host;
        if (host is null) return;

        var text = Input.Trim();
        // Rejected text stays in the box; accepted text is cleared before the post is awaited.
        if (!ShareService.IsAcceptableText(text)) return;

        Input = "";
        await host.Share.PostFromPcAsync(text);
    }

    [RelayCommand]
    private async Task Attach()
    {
        var path = await _ui.PickFileAsync();
        if (path is not null) await SendFileAsync(path);
    }

    /// <summary>Attach a file by drag &amp; drop: the same path as the paper clip.</summary>
    public async Task SendFileAsync(string path)
    {
        var host = _svc.Host;
        if (host is null) return;

        var rec = await host.Share.PostFileFromPcAsync(path);
        // A null record is reported as a missing file, and a successful send clears any earlier
        // problem.
        Problem = rec is null ? Loc.T("Share.FileMissing") : "";
    }

    /// <summary>
    /// A file falls back to its displayed name when there is no host or no stored path.
    /// </summary>
    internal Task CopyAsync(MessageVm m)
    {
        // Text goes to the clipboard as text, a file as its stored path.
        string payload = m.IsFile
            ? _svc.Host?.Share.GetStoredPath(m.Message.Id) ?? m.Text
            : m.Message.Text;

        return _ui.CopyTextAsync(payload);
    }

    internal async Task DeleteAsync(MessageVm m)
    {
        var host = _svc.Host;
        if (host is null) return;
        await host.Share.DeleteFromPcAsync(m.Message.Id);
    }

    internal void OpenLink(MessageVm m)
    {
        var url = UrlTools.FindFirst(m.Message.Text);
        if (url is not null) _svc.Host?.Share.OpenOnPc(url);
    }

    internal async Task OpenFileAsync(MessageVm m)
    {
        string? path = _svc.Host?.Share.GetStoredPath(m.Message.Id);
        // A missing record and a file gone from disk give the same message.
        if (path is null || !File.Exists(path))
        {
            Problem = Loc.T("Share.FileMissing");
            return;
        }
        Problem = "";

        // Files flagged by FileSafety need confirmation; cancelling returns without opening.
        if (FileSafety.RequiresWarning(m.Message.FileName))
        {
            if (!await _ui.ConfirmAsync(
                    Loc.T("Share.RiskyTitle"),
                    Loc.T("Share.RiskyBody", m.Message.FileName ?? ""),
                    Loc.T("Share.Open"), Loc.T("Cancel")))
                return;
        }

        _ui.OpenPath(path);
    }

    /// <summary>
    /// This makes the same existence checks as OpenFileAsync but asks for no confirmation before
    /// showing the file's location.
    /// </summary>
    internal void Reveal(MessageVm m)
    {
        string? path = _svc.Host?.Share.GetStoredPath(m.Message.Id);
        if (path is null || !File.Exists(path)) { Problem = Loc.T("Share.FileMissing"); return; }
        Problem = "";
        _ui.RevealPath(path);
    }
}

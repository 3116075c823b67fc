using System.ComponentModel;
using System.Diagnostics;

namespace LorreRa.Core.Share;

/// <summary>The share history between the PC and its phones. Phones reach it on pool threads,
/// the UI on its own, so every read hands out a copy.</summary>
public sealed class ShareService
{
    const int MaxText = 5000; // the text box's MaxLength

    readonly Func<string> _receiveDirectory;
    readonly FileTransfers _files;
    readonly string _pcName;
    readonly object _gate = new();
    readonly List<ShareMessage> _history = [];
    // Where each file's bytes are: a phone's where it was saved, the PC's own where it already was.
    readonly Dictionary<string, string> _paths = [];

    public ShareService(Func<string> receiveDirectory, FileTransfers files, string pcName)
    {
        _receiveDirectory = receiveDirectory;
        _files = files;
        _pcName = pcName;
    }

    public IReadOnlyList<ShareMessage> History { get { lock (_gate) return _history.ToArray(); } }

    public event Action? Changed;

    public static bool IsAcceptableText(string? text) => !string.IsNullOrWhiteSpace(text) && text.Length <= MaxText;

    public Task<ShareMessage> PostFromPcAsync(string text) => Task.FromResult(Add(New("pc", _pcName, text)));

    public Task<ShareMessage?> PostFileFromPcAsync(string path)
    {
        var info = new FileInfo(path);
        return Task.FromResult(info.Exists ? Add(New("pc", _pcName, "", info.Name, info.Length), path) : null);
    }

    public string? GetStoredPath(string id) { lock (_gate) return _paths.GetValueOrDefault(id); }

    public Task DeleteFromPcAsync(string id)
    {
        Delete(id);
        return Task.CompletedTask;
    }

    public void OpenOnPc(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch (Win32Exception) { } // no browser set up: nothing to open it with
    }

    /// <summary>A text from a phone; <c>null</c> when the rules refuse it.</summary>
    public ShareMessage? PostFromPhone(string deviceName, string text)
        => IsAcceptableText(text) ? Add(New("phone", deviceName, text)) : null;

    /// <summary>A file from a phone, saved in the receive folder under a name not yet taken.</summary>
    public async Task<ShareMessage> ReceiveFileAsync(string deviceName, string fileName, Stream body, long total, CancellationToken ct = default)
    {
        var folder = _receiveDirectory();
        Directory.CreateDirectory(folder);
        string path;
        FileStream file;
        // Two phones sending "photo.jpg" at once must not pick the same free name.
        lock (_gate)
        {
            path = FileSafety.UniquePath(folder, FileSafety.SafeName(fileName));
            file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
        }
        var name = Path.GetFileName(path);
        long size;
        try
        {
            await using (file) size = await _files.CopyAsync(body, file, name, TransferDirection.Receive, total, ct);
        }
        catch
        {
            // Half a photo in the folder would look like a whole one.
            File.Delete(path);
            throw;
        }
        return Add(New("phone", deviceName, "", name, size), path);
    }

    /// <summary>Removes a message for both sides; false when there is no such id.</summary>
    public bool Delete(string id)
    {
        lock (_gate)
        {
            if (_history.RemoveAll(m => m.Id == id) == 0) return false;
            _paths.Remove(id);
        }
        Changed?.Invoke();
        return true;
    }

    static ShareMessage New(string kind, string name, string text, string? fileName = null, long? size = null)
        => new(Guid.NewGuid().ToString("N"), kind, name, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), text, fileName is not null, fileName, size);

    ShareMessage Add(ShareMessage message, string? path = null)
    {
        lock (_gate)
        {
            _history.Add(message);
            if (path is not null) _paths[message.Id] = path;
        }
        Changed?.Invoke();
        return message;
    }
}

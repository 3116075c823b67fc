namespace LorreRa.Core.Share;

// SKELETON: to be written.
public sealed class ShareService
{
    public ShareService(Func<string> receiveDirectory, FileTransfers files, string pcName) { }

    public IReadOnlyList<ShareMessage> History => [];

    public event Action? Changed;

    public static bool IsAcceptableText(string? text) => true;

    public Task<ShareMessage> PostFromPcAsync(string text) => throw new NotImplementedException();

    public Task<ShareMessage?> PostFileFromPcAsync(string path) => throw new NotImplementedException();

    public string? GetStoredPath(string id) => null;

    public Task DeleteFromPcAsync(string id) => Task.CompletedTask;

    public void OpenOnPc(string url) { }

    /// <summary>A text from a phone; <c>null</c> when the rules refuse it.</summary>
    public ShareMessage? PostFromPhone(string deviceName, string text) => null;

    /// <summary>A file from a phone, saved in the receive folder under a name not yet taken.</summary>
    public Task<ShareMessage> ReceiveFileAsync(string deviceName, string fileName, Stream body, long total, CancellationToken ct = default)
        => throw new NotImplementedException();

    /// <summary>Removes a message for both sides; false when there is no such id.</summary>
    public bool Delete(string id) => false;
}

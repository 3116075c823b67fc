using ObriTix.Services;

namespace ObriTix.Views;

// SKELETON: to be written.
public sealed class WindowUi : IHubUi
{
    readonly MainWindow _window;

    public WindowUi(MainWindow window) => _window = window;

    public Task<string?> PickFileAsync() => Task.FromResult<string?>(null);
    public Task<string?> PickFolderAsync() => Task.FromResult<string?>(null);
    public Task<bool> ConfirmAsync(string title, string message, string yes, string no) => Task.FromResult(false);
    public Task CopyTextAsync(string text) => Task.CompletedTask;
    public void OpenPath(string path) { }
    public void RevealPath(string path) { }
    public void OpenUrl(string url) { }
}

using System.Threading.Tasks;

namespace ObriTix.Services;

/// <summary>Platform UI operations the ViewModel can't do itself (pickers, clipboard, opening paths).</summary>
public interface IHubUi
{
    /// <summary>
    /// Result may be null, so callers must check it before using the path.
    /// </summary>
    Task<string?> PickFileAsync();

    Task<string?> PickFolderAsync();

    Task<bool> ConfirmAsync(string title, string message, string yes, string no);

    Task CopyTextAsync(string text);

    void OpenPath(string path);

    void RevealPath(string path);

    void OpenUrl(string url);
}

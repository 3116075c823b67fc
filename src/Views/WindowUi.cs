/*
 * Carries out the hub's UI requests on the main window. File and folder pickers come from its
 * storage provider, ConfirmAsync builds its own yes/no dialog, and copying uses the window's
 * clipboard. Opening and revealing paths and links is handed to the operating system's opener.
 * Launches are built by Start, which passes each argument separately, and then started by Run,
 * which disposes the process handle at once and ignores Win32Exception.
 */
using System.ComponentModel;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ObriTix.Services;

namespace ObriTix.Views;

public sealed class WindowUi : IHubUi
{
    readonly MainWindow _window;

    public WindowUi(MainWindow window) => _window = window;

    public async Task<string?> PickFileAsync()
    {
        var files = await _window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions());
        // Returns null when the picker is cancelled or the first item has no local path.
        return files.FirstOrDefault()?.TryGetLocalPath();
    }

    public async Task<string?> PickFolderAsync()
    {
        var folders = await _window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions());
        return folders.FirstOrDefault()?.TryGetLocalPath();
    }

    public Task<bool> ConfirmAsync(string title, string message, string yes, string no)
    {
        // Fixed width, with the height following the content. It centers over the main window only
        // when that window is visible.
        var dialog = new Window
        {
            Title = title,
            Width = 380,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = _window.IsVisible ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            FlowDirection = Loc.Instance.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
        };
        // Stays false unless yes is clicked, so closing from the title bar answers no.
        bool answer = false;
        var yesButton = new Button { Content = yes, Classes = { "primary" } };
        // The same two labels mean a message with one button.
        var noButton = new Button { Content = no, IsVisible = yes != no };
        yesButton.Click += (_, _) => { answer = true; dialog.Close(); };
        noButton.Click += (_, _) => dialog.Close();
        // No comes before yes in a right-aligned row. The window's FlowDirection mirrors this for
        // right-to-left languages.
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 16,
            Children =
            {
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { noButton, yesButton },
                },
            },
        };

        var closed = new TaskCompletionSource<bool>();
        // The result comes from Closed and not from ShowDialog, so the modal and non-modal
        // branches complete the same way.
        dialog.Closed += (_, _) => closed.TrySetResult(answer);
        // The hub can start hidden in the tray, and a dialog can't be modal to a hidden window.
        if (_window.IsVisible) _ = dialog.ShowDialog(_window);
        else dialog.Show();
        return closed.Task;
    }

    public async Task CopyTextAsync(string text)
    {
        // With no clipboard, nothing is copied and the task still completes.
        if (_window.Clipboard is { } clipboard) await clipboard.SetTextAsync(text);
    }

    public void OpenPath(string path) => Open(path);

    public void OpenUrl(string url) => Open(url);

    public void RevealPath(string path)
    {
        // Explorer takes "/select,<path>" as one argument.
        if (OperatingSystem.IsWindows()) Run(Start("explorer", "/select," + path));
        else if (OperatingSystem.IsMacOS()) Run(Start("open", "-R", path));
        // xdg-open has no "select this file", so the folder holding it is opened instead.
        else Run(Start("xdg-open", Path.GetDirectoryName(path) ?? path));
    }

    /// <summary>
    /// On Windows the shell opens the target with its registered handler. Elsewhere, open or
    /// xdg-open receives the target as a single argument.
    /// </summary>
    static void Open(string target) => Run(OperatingSystem.IsWindows()
        ? new ProcessStartInfo(target) { UseShellExecute = true }
        : Start(OperatingSystem.IsMacOS() ? "open" : "xdg-open", target));

    static ProcessStartInfo Start(string program, params string[] args)
    {
        var info = new ProcessStartInfo(program);
        // ArgumentList passes each argument as it is, so paths with spaces need no quoting.
        foreach (var arg in args) info.ArgumentList.Add(arg);
        return info;
    }

    // A system with no opener installed just does nothing, rather than crashing the hub.
    static void Run(ProcessStartInfo info)
    {
        // The hub does not wait for the launched program.
        try { Process.Start(info)?.Dispose(); }
        catch (Win32Exception) { }
    }
}

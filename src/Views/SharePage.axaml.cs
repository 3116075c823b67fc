/*
 * Keeps a message list scrolled to its newest entry and sends locally dropped files through the
 * view model. The current view model is tracked so its Reloaded subscription moves with each
 * DataContext change, and scrolling runs after reloads, context changes and attachment.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ObriTix.ViewModels;
using ObriTix.Services;

namespace ObriTix.Views;

public partial class SharePage : UserControl
{
    private SharePageVm? _vm;

    public SharePage()
    {
        InitializeComponent();
        AddHandler(DragDrop.DropEvent, OnDrop);
        AddHandler(DragDrop.DragOverEvent, (_, e) => e.DragEffects = e.Data.Contains(DataFormats.Files)
            ? DragDropEffects.Copy : DragDropEffects.None);

        DataContextChanged += (_, _) =>
        {
            // Unsubscribing first stops a replaced view model from still triggering scrolls here.
            if (_vm != null) _vm.Reloaded -= ScrollToEnd;
            _vm = DataContext as SharePageVm;
            if (_vm != null) _vm.Reloaded += ScrollToEnd;
            ScrollToEnd();
        };
        AttachedToVisualTree += (_, _) => ScrollToEnd();
    }

    /// <summary>
    /// Background priority defers the scroll until pending layout work has run; with 5 messages it
    /// scrolls to index 4.
    /// </summary>
    private void ScrollToEnd() => Dispatcher.UIThread.Post(() =>
    {
        int count = _vm?.Messages.Count ?? 0;
        if (count > 0)
            this.FindControl<ListBox>("List")?.ScrollIntoView(count - 1);
    }, DispatcherPriority.Background);

    private async void OnDrop(object? sender, DragEventArgs e)
    {
        if (_vm == null || !e.Data.Contains(DataFormats.Files)) return;
        foreach (var item in e.Data.GetFiles() ?? Array.Empty<IStorageItem>())
        {
            var path = item.TryGetLocalPath();
            // Files are sent one at a time in drop order, and items without a local path are
            // skipped.
            if (path != null) await _vm.SendFileAsync(path);
        }
    }
}

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using ObriTix.Services;
using ObriTix.ViewModels;

namespace ObriTix.Views;

/// <summary>Main hub window: hamburger layout, LTR + RTL.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Set true before Close() to exit instead of hiding.
    /// </summary>
    public bool Quitting { get; set; }

    public MainWindow()
    {
        InitializeComponent();

        // Mirror the whole chrome when the language direction changes.
        Loc.Instance.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Loc.IsRightToLeft))
                ApplyDirection();
        };
        // Sets the initial direction, since the handler only reacts to later changes.
        ApplyDirection();

        // Desktop ESC closes the menu drawer only (never the window).
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                if (DataContext is MainVm vm && vm.DrawerOpen)
                    vm.DrawerOpen = false;
            }
        };
    }

    private void OnScrimPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is MainVm vm) vm.DrawerOpen = false;
    }

    /// <summary>Hide rather than quit when the user closes the window
    /// (Windows/Linux). Mac closes for real.</summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // An explicit quit or an app or OS shutdown must really close; cancelling those would
        // leave the window hidden instead.
        var quitForReal = Quitting
                          || e.CloseReason == WindowCloseReason.ApplicationShutdown
                          || e.CloseReason == WindowCloseReason.OSShutdown;
        if (!quitForReal && !OperatingSystem.IsMacOS())
        {
            e.Cancel = true;
            Hide();
        }
        // Runs even after cancelling, so Closing handlers still fire and can see e.Cancel.
        base.OnClosing(e);
    }

    /// <summary>Flip the whole chrome to match the language direction.</summary>
    private void ApplyDirection()
    {
        FlowDirection = Loc.Instance.IsRightToLeft
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;
    }
}

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using LorreRa.Core.Server;
using ObriTix.Services;

namespace ObriTix.Views;

/// <summary>Asks the person at the PC whether a phone that shows the same code may pair.</summary>
public partial class PairingWindow : Window
{
    bool _allowed;

    public PairingWindow() => InitializeComponent();

    PairingWindow(PairingRequest request) : this()
    {
        BodyText.Text = Loc.T("Pair.Body", request.Name);
        CodeText.Text = request.Code;
        ScopesText.Text = string.Join("\n", request.Scopes.Select(s => "• " + Loc.T("Scope." + s)));
        FlowDirection = Loc.Instance.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    }

    public static Task<bool> AskAsync(PairingRequest request, CancellationToken ct)
    {
        var window = new PairingWindow(request);
        var answer = new TaskCompletionSource<bool>();
        // The phone gave up or the hub is stopping: nobody is left to answer, so it's a no.
        var cancel = ct.Register(() => Dispatcher.UIThread.Post(window.Close));
        window.Closed += (_, _) =>
        {
            cancel.Dispose();
            answer.TrySetResult(window._allowed);
        };
        // Shown on its own, not as a dialog: the main window may be hidden in the tray.
        window.Show();
        window.Activate();
        return answer.Task;
    }

    void OnAllow(object? sender, RoutedEventArgs e)
    {
        _allowed = true;
        Close();
    }

    void OnDeny(object? sender, RoutedEventArgs e) => Close();
}

using LorreRa.Core.Server;

namespace ObriTix.Views;

// SKELETON: to be written (with PairingWindow.axaml).
public static class PairingWindow
{
    public static Task<bool> AskAsync(PairingRequest request, CancellationToken ct) => Task.FromResult(false);
}

namespace LorreRa.Core.Server;

/// <summary>What a phone asking to pair by number says about itself.</summary>
public sealed record PairingRequest(string Name, string Code, IReadOnlyList<string> Scopes);

/// <summary>Asks the person at the PC whether a phone may pair. No one to ask means no.</summary>
public sealed class PairingApprover
{
    public Func<PairingRequest, CancellationToken, Task<bool>>? Ask { get; set; }

    public Task<bool> ApproveAsync(PairingRequest request, CancellationToken ct)
        => Ask is { } ask ? ask(request, ct) : Task.FromResult(false);
}

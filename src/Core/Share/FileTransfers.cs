namespace LorreRa.Core.Share;

public enum TransferDirection { Send, Receive }

public sealed record TransferInfo(string FileName, TransferDirection Direction, long Done, long Total, bool Finished, bool Failed);

// SKELETON: to be written.
public sealed class FileTransfers
{
    public event Action<TransferInfo>? Progress;

    /// <summary>Copies <paramref name="from"/> to <paramref name="to"/>, reporting progress; returns the bytes copied.</summary>
    public async Task<long> CopyAsync(Stream from, Stream to, string fileName, TransferDirection direction, long total, CancellationToken ct = default)
    {
        Progress?.Invoke(new TransferInfo(fileName, direction, 0, total, false, false));
        await from.CopyToAsync(to, ct);
        return 0;
    }
}

namespace LorreRa.Core.Share;

public enum TransferDirection { Send, Receive }

public sealed record TransferInfo(string FileName, TransferDirection Direction, long Done, long Total, bool Finished, bool Failed);

/// <summary>Copies file bytes between phones and the PC and tells the UI how far each copy is.</summary>
public sealed class FileTransfers
{
    public event Action<TransferInfo>? Progress;

    /// <summary>Copies <paramref name="from"/> to <paramref name="to"/>, reporting progress; returns the bytes copied.
    /// <paramref name="total"/> is -1 or 0 when the sender did not say.</summary>
    public async Task<long> CopyAsync(Stream from, Stream to, string fileName, TransferDirection direction, long total, CancellationToken ct = default)
    {
        var buffer = new byte[81920];
        long done = 0, lastTick = Environment.TickCount64;
        int lastPct = 0;
        void Report(bool finished = false, bool failed = false)
            => Progress?.Invoke(new TransferInfo(fileName, direction, done, total, finished, failed));
        try
        {
            Report();
            int n;
            while ((n = await from.ReadAsync(buffer, ct)) > 0)
            {
                await to.WriteAsync(buffer.AsMemory(0, n), ct);
                done += n;
                // A big file is thousands of chunks: only report what the user can see change.
                int pct = total > 0 ? (int)(done * 100 / total) : 0;
                long now = Environment.TickCount64;
                if (pct != lastPct || now - lastTick >= 100)
                {
                    (lastPct, lastTick) = (pct, now);
                    Report();
                }
            }
            await to.FlushAsync(ct);
        }
        catch
        {
            Report(failed: true);
            throw;
        }
        Report(finished: true);
        return done;
    }
}

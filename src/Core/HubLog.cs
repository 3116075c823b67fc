namespace LorreRa.Core;

/// <summary>A plain text log in the data folder: what went wrong where nobody was looking.</summary>
public sealed class HubLog
{
    readonly string _path;
    readonly object _gate = new();

    public HubLog(string dataFolder) => _path = Path.Combine(dataFolder, "hub.log");

    public void Write(string line)
    {
        try
        {
            lock (_gate)
                File.AppendAllText(_path, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A log that cannot be written must never take the hub down with it.
        }
    }
}

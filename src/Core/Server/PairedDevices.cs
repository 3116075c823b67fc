using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LorreRa.Core.Server;

/// <summary>A phone or app that was allowed in. Only a hash of its token is kept, so the
/// devices file alone lets no one in.</summary>
public sealed record PairedDevice(
    string Id, string Name, string Kind, IReadOnlyList<string> Scopes, string TokenHash, DateTimeOffset? LastSeen);

/// <summary>The paired devices, kept as devices.json in the data folder.</summary>
public sealed class PairedDevices
{
    readonly string _path;
    readonly object _gate = new();
    List<PairedDevice> _all;

    public PairedDevices(string dataFolder)
    {
        _path = Path.Combine(dataFolder, "devices.json");
        try { _all = JsonSerializer.Deserialize<List<PairedDevice>>(File.ReadAllText(_path)) ?? []; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { _all = []; }
    }

    public event Action? Changed;

    public IReadOnlyList<PairedDevice> All { get { lock (_gate) return _all.ToList(); } }

    /// <summary>Registers a device and hands back the token it must send from now on.</summary>
    public (PairedDevice Device, string Token) Add(string name, string kind, IReadOnlyList<string> scopes)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var device = new PairedDevice(Guid.NewGuid().ToString("N"), name, kind, scopes, Hash(token), null);
        Change(list => list.Add(device));
        return (device, token);
    }

    public PairedDevice? FindByToken(string token)
    {
        var hash = Hash(token);
        lock (_gate) return _all.FirstOrDefault(d => d.TokenHash == hash);
    }

    public bool Remove(string id)
    {
        var removed = false;
        Change(list => removed = list.RemoveAll(d => d.Id == id) > 0);
        return removed;
    }

    public void Seen(string id) => Change(list =>
    {
        var i = list.FindIndex(d => d.Id == id);
        if (i >= 0) list[i] = list[i] with { LastSeen = DateTimeOffset.Now };
    });

    static string Hash(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    void Change(Action<List<PairedDevice>> change)
    {
        lock (_gate)
        {
            change(_all);
            File.WriteAllText(_path, JsonSerializer.Serialize(_all));
        }
        Changed?.Invoke();
    }
}

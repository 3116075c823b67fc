using System.Text.Json.Nodes;

namespace LorreRa.Core.Platform.Mac;

// SKELETON: to be written.
public sealed class MacBridge : IDisposable
{
    public static MacBridge Shared(Action<string> log) => new();

    public JsonObject? Call(string method, JsonObject args, int timeoutMs) => null;

    public void Dispose() { }
}

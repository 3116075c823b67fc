using LorreRa.Core.Filer;
using LorreRa.Core.Share;

namespace LorreRa.Core.Server;

public sealed class HubIdentity
{
    public string DisplayName { get; } = Environment.MachineName;
}

// SKELETON: to be written.
public sealed class HubServer
{
    public IReadOnlyList<object> Sessions => [];
    public event EventHandler? SessionsChanged;
}

// SKELETON: to be written.
public sealed class HubHost
{
    public HubServer Server { get; } = new();
    public PublishedFolders Folders { get; } = new("");
    public FileTransfers Files { get; } = new();
    public ShareService Share { get; }
    public HubIdentity Identity { get; } = new();

    public HubHost() => Share = new ShareService(() => "", Files, Identity.DisplayName);
}

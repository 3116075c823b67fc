namespace LorreRa.Core.Filer;

public sealed record PublishedFolder(string Id, string Name, string Path);

public enum PublishResult { Added, NotAllowed, NotFound }

// SKELETON: to be written.
public sealed class PublishedFolders
{
    public PublishedFolders(string dataFolder) { }

    public IReadOnlyList<PublishedFolder> All => [];

    public event Action? Changed;

    public PublishResult Add(string path, out PublishedFolder? folder) { folder = null; return PublishResult.NotFound; }

    public bool Remove(string id) => false;

    /// <summary>The full path of <paramref name="relative"/> inside published folder <paramref name="id"/>,
    /// or <c>null</c> when the id is not published or the path leaves the folder.</summary>
    public string? Resolve(string id, string relative) => null;
}

using System.Text.Json;

namespace LorreRa.Core.Filer;

public sealed record PublishedFolder(string Id, string Name, string Path);

public enum PublishResult { Added, NotAllowed, NotFound }

/// <summary>The folders phones may read, kept as published.json in the data folder.</summary>
public sealed class PublishedFolders
{
    static readonly StringComparison Cmp = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    // Reading these gives a phone the machine's workings, not the user's files.
    static readonly string[] SystemFolders =
    [
        .. new[]
        {
            Environment.SpecialFolder.Windows, Environment.SpecialFolder.System, Environment.SpecialFolder.SystemX86,
            Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
        }.Select(Environment.GetFolderPath)
        .Concat(OperatingSystem.IsWindows() ? [] : ["/bin", "/sbin", "/usr", "/etc", "/boot", "/System", "/Library", "/Applications"])
        .Where(p => p.Length > 0).Select(Full),
    ];

    readonly string _dataFolder;
    readonly string _file;
    readonly object _gate = new();
    readonly List<PublishedFolder> _folders;

    public PublishedFolders(string dataFolder)
    {
        _dataFolder = Full(dataFolder);
        _file = Path.Combine(dataFolder, "published.json");
        try { _folders = JsonSerializer.Deserialize<List<PublishedFolder>>(File.ReadAllText(_file)) ?? []; }
        // No file yet, or one broken by hand: nothing is published.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { _folders = []; }
    }

    public IReadOnlyList<PublishedFolder> All { get { lock (_gate) return _folders.ToArray(); } }

    public event Action? Changed;

    public PublishResult Add(string path, out PublishedFolder? folder)
    {
        folder = null;
        if (!Directory.Exists(path)) return PublishResult.NotFound;
        var full = Full(path);
        if (string.Equals(Path.GetPathRoot(full), full, Cmp)
            || SystemFolders.Any(s => IsSameOrInside(full, s))
            || IsSameOrInside(_dataFolder, full)) // the data folder holds the devices' tokens
            return PublishResult.NotAllowed;
        lock (_gate)
        {
            folder = _folders.Find(f => string.Equals(f.Path, full, Cmp));
            if (folder is not null) return PublishResult.Added;
            folder = new PublishedFolder(Guid.NewGuid().ToString("N")[..8], Path.GetFileName(full), full);
            _folders.Add(folder);
            Save();
        }
        Changed?.Invoke();
        return PublishResult.Added;
    }

    public bool Remove(string id)
    {
        lock (_gate)
        {
            if (_folders.RemoveAll(f => f.Id == id) == 0) return false;
            Save();
        }
        Changed?.Invoke();
        return true;
    }

    /// <summary>The full path of <paramref name="relative"/> inside published folder <paramref name="id"/>,
    /// or <c>null</c> when the id is not published or the path leaves the folder.</summary>
    public string? Resolve(string id, string relative)
    {
        PublishedFolder? folder;
        lock (_gate) folder = _folders.Find(f => f.Id == id);
        if (folder is null || Path.IsPathRooted(relative) || relative.Contains('\0')) return null;
        var full = Full(Path.Combine(folder.Path, relative));
        return IsSameOrInside(full, folder.Path) ? full : null;
    }

    void Save()
    {
        Directory.CreateDirectory(_dataFolder);
        File.WriteAllText(_file, JsonSerializer.Serialize(_folders));
    }

    static string Full(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    static bool IsSameOrInside(string path, string folder)
        => string.Equals(path, folder, Cmp)
           || path.StartsWith(Path.EndsInDirectorySeparator(folder) ? folder : folder + Path.DirectorySeparatorChar, Cmp);
}

using System.Text.Json;

namespace LorreRa.Core;

/// <summary>
/// The user's choices, kept as settings.json in the data folder. Every setter saves at once
/// and raises <see cref="Changed"/>, so a crash never loses what was just chosen.
/// </summary>
public sealed class HubSettings
{
    sealed class Data
    {
        public string Language { get; set; } = "system";
        public string Theme { get; set; } = "system";
        public List<string> Disabled { get; set; } = [];
        public string? ReceiveDirectory { get; set; }
    }

    readonly string _path;
    readonly object _gate = new();
    Data _data;

    public HubSettings(string dataFolder)
    {
        _path = Path.Combine(dataFolder, "settings.json");
        _data = Load(_path);
    }

    public event Action? Changed;

    public string Language => _data.Language;
    public string Theme => _data.Theme;

    public void SetLanguage(string code) => Update(d => d.Language = code);
    public void SetTheme(string id) => Update(d => d.Theme = id);

    /// <summary>Every feature is on until the user turns it off.</summary>
    public bool IsEnabled(string scope)
    {
        lock (_gate) return !_data.Disabled.Contains(scope);
    }

    public void SetEnabled(string scope, bool on) => Update(d =>
    {
        d.Disabled.Remove(scope);
        if (!on) d.Disabled.Add(scope);
    });

    // A Linux desktop without a Documents folder of its own answers "" for MyDocuments.
    public static string DefaultReceiveDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) is [_, ..] documents ? documents
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents"), "OBRITIX");

    public string ReceiveDirectory => _data.ReceiveDirectory ?? DefaultReceiveDirectory;
    public bool IsDefaultReceiveDirectory => _data.ReceiveDirectory is null;

    /// <summary><c>null</c> goes back to the default folder.</summary>
    public void SetReceiveDirectory(string? folder) => Update(d => d.ReceiveDirectory = folder);

    /// <summary>A folder inside OneDrive uploads whatever lands in it.</summary>
    public static bool IsCloudSynced(string path)
        => Path.GetFullPath(path).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Any(part => part.StartsWith("OneDrive", StringComparison.OrdinalIgnoreCase));

    void Update(Action<Data> change)
    {
        lock (_gate)
        {
            change(_data);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_data));
        }
        Changed?.Invoke();
    }

    static Data Load(string path)
    {
        try { return JsonSerializer.Deserialize<Data>(File.ReadAllText(path)) ?? new Data(); }
        // No file yet, or one the user broke by hand: start from the defaults.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new Data(); }
    }
}

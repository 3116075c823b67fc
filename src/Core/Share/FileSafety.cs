namespace LorreRa.Core.Share;

public static class FileSafety
{
    // Programs, scripts and archives (which may hide either): opening one can run code.
    static readonly HashSet<string> Risky = new(StringComparer.OrdinalIgnoreCase)
    {
        "exe", "msi", "msix", "bat", "cmd", "com", "scr", "pif", "cpl", "hta", "ps1", "vbs", "vbe", "wsf", "js", "jse",
        "jar", "py", "app", "dmg", "pkg", "sh", "command", "apk", "deb", "rpm", "appimage",
        "zip", "rar", "7z", "tar", "gz", "tgz", "bz2", "xz", "iso", "img", "lnk", "url", "reg",
    };

    // Windows drops trailing dots and spaces, so "a.exe." still runs as a program.
    public static bool RequiresWarning(string? fileName)
        => Risky.Contains(Path.GetExtension(fileName?.TrimEnd('.', ' ') ?? "").TrimStart('.'));

    /// <summary>A plain file name from whatever a phone sent: no folders, no characters Windows refuses.</summary>
    public static string SafeName(string fileName)
    {
        var name = fileName[(fileName.LastIndexOfAny(['/', '\\']) + 1)..];
        name = new string(name.Where(c => !char.IsControl(c) && !"<>:\"|?*".Contains(c)).ToArray()).Trim().TrimEnd('.');
        return name.Length == 0 ? "file" : name;
    }

    /// <summary>A path for <paramref name="fileName"/> in <paramref name="folder"/> that nothing uses yet:
    /// "name.ext", then "name (2).ext", "name (3).ext", ...</summary>
    public static string UniquePath(string folder, string fileName)
    {
        var path = Path.Combine(folder, fileName);
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        for (int i = 2; File.Exists(path) || Directory.Exists(path); i++)
            path = Path.Combine(folder, $"{stem} ({i}){ext}");
        return path;
    }
}

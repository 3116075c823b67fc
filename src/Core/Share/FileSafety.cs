namespace LorreRa.Core.Share;

// SKELETON: to be written.
public static class FileSafety
{
    public static bool RequiresWarning(string? fileName) => false;
}

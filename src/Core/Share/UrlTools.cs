namespace LorreRa.Core.Share;

// SKELETON: to be written.
public static class UrlTools
{
    public static string? FindFirst(string? text) => null;
}

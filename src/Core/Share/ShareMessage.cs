namespace LorreRa.Core.Share;

/// <summary>One entry of the share history. <paramref name="FromKind"/> is "pc" or "phone";
/// <paramref name="Ts"/> is Unix milliseconds.</summary>
public sealed record ShareMessage(
    string Id, string FromKind, string FromName, long Ts, string Text,
    bool IsFile = false, string? FileName = null, long? Size = null);

namespace LorreRa.Core;

/// <summary>The features a phone or app can be granted (the <c>Feature.*</c> and <c>Scope.*</c> keys).
/// Each can be switched off in Settings, and an off feature is refused to every device.</summary>
public static class HubFeatures
{
    public static readonly IReadOnlyList<string> All = ["share", "input", "window", "launch", "lan", "files.read"];
}

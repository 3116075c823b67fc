namespace LorreRa.Core.Diagnostics;

public enum FirewallState { Unknown, Allowed, Blocked }

// SKELETON: to be written.
public static class FirewallCheck
{
    public static FirewallState Check(string exePath) => FirewallState.Unknown;

    public static Task RepairAsync(string exePath) => Task.CompletedTask;
}

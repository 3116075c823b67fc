using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace LorreRa.Core.Diagnostics;

public enum FirewallState { Unknown, Allowed, Blocked }

/// <summary>A firewall rule as the firewall's own API reports it; <paramref name="Profiles"/> is its
/// profile bits (Domain 1, Private 2, Public 4).</summary>
internal sealed record FirewallRule(string? Program, bool Inbound, bool Block, bool Enabled, int Profiles);

/// <summary>Whether the system firewall keeps phones from reaching the hub, and the elevated fix.</summary>
public static class FirewallCheck
{
    const string MacFirewall = "/usr/libexec/ApplicationFirewall/socketfilterfw";

    public static FirewallState Check(string exePath)
    {
        if (exePath.Length == 0) return FirewallState.Unknown;
        if (OperatingSystem.IsWindows()) return FromPolicy(exePath);
        if (OperatingSystem.IsMacOS())
            return FromSocketFilter(Run(MacFirewall, "--getglobalstate"), Run(MacFirewall, "--getappblocked", exePath));
        return FirewallState.Unknown; // Linux has no one firewall to ask.
    }

    public static async Task RepairAsync(string exePath)
    {
        if (exePath.Length == 0) return;
        ProcessStartInfo fix;
        if (OperatingSystem.IsWindows())
        {
            // Dropping every inbound rule for the program clears the block rules Windows adds when
            // its prompt is cancelled; one allow rule on every profile replaces them.
            var program = $"program=\"{exePath}\"";
            fix = new("cmd.exe", $"/c netsh advfirewall firewall delete rule name=all dir=in {program} & " +
                $"netsh advfirewall firewall add rule name=OBRITIX dir=in action=allow enable=yes profile=any {program}")
            { Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden };
        }
        else if (OperatingSystem.IsMacOS())
        {
            var app = "'" + exePath.Replace("'", @"'\''") + "'";
            var shell = $"{MacFirewall} --add {app} && {MacFirewall} --unblockapp {app}";
            fix = new("osascript") { ArgumentList = { "-e",
                $"do shell script \"{shell.Replace(@"\", @"\\").Replace("\"", "\\\"")}\" with administrator privileges" } };
        }
        else return;

        try
        {
            using var process = Process.Start(fix);
            if (process is not null) await process.WaitForExitAsync();
        }
        catch (Win32Exception e) when (e.NativeErrorCode == 1223)
        {
            // The user said no to the elevation prompt.
        }
    }

    static string Run(string file, params string[] args)
    {
        var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start) ?? throw new InvalidOperationException($"{file} did not start");
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    /// <summary>Reads the rules through the firewall's COM object, which answers the same in every
    /// display language.</summary>
    [SupportedOSPlatform("windows")]
    static FirewallState FromPolicy(string exePath)
    {
        if (Type.GetTypeFromProgID("HNetCfg.FwPolicy2") is not { } type) return FirewallState.Unknown;
        var rules = new List<FirewallRule>();
        int current;
        try
        {
            dynamic policy = Activator.CreateInstance(type)!;
            // NET_FW_RULE_DIR_IN is 1, NET_FW_ACTION_BLOCK is 0.
            foreach (var rule in policy.Rules)
                rules.Add(new FirewallRule((string?)rule.ApplicationName, (int)rule.Direction == 1, (int)rule.Action == 0,
                    (bool)rule.Enabled, (int)rule.Profiles));
            current = (int)policy.CurrentProfileTypes;
        }
        catch (COMException)
        {
            return FirewallState.Unknown; // The firewall service is stopped or the policy refuses the query.
        }
        return FromRules(rules, current, exePath);
    }

    /// <summary>Block rules win over allow rules, and only inbound rules on a current profile count:
    /// Windows pairs "allow on Private" with "block on Public".</summary>
    internal static FirewallState FromRules(IEnumerable<FirewallRule> rules, int currentProfiles, string exePath)
    {
        var state = FirewallState.Unknown;
        foreach (var rule in rules)
        {
            if (!rule.Enabled || !rule.Inbound || (rule.Profiles & currentProfiles) == 0
                || !string.Equals(Environment.ExpandEnvironmentVariables(rule.Program ?? ""), exePath, StringComparison.OrdinalIgnoreCase))
                continue;
            if (rule.Block) return FirewallState.Blocked;
            state = FirewallState.Allowed;
        }
        return state;
    }

    /// <summary>socketfilterfw: global state 0 is off, 2 blocks everything but Apple's own services.
    /// <c>--getappblocked</c> says "permitted" even for a program it has never seen.</summary>
    internal static FirewallState FromSocketFilter(string globalState, string appBlocked)
    {
        if (globalState.Contains("State = 0")) return FirewallState.Allowed;
        if (globalState.Contains("State = 2") || appBlocked.Contains("is blocked")) return FirewallState.Blocked;
        return appBlocked.Contains("permitted") ? FirewallState.Allowed : FirewallState.Unknown;
    }
}

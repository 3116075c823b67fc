using System.ComponentModel;
using System.Diagnostics;

namespace LorreRa.Core.Diagnostics;

public enum FirewallState { Unknown, Allowed, Blocked }

/// <summary>Whether the system firewall keeps phones from reaching the hub, and the elevated fix.</summary>
public static class FirewallCheck
{
    const string MacFirewall = "/usr/libexec/ApplicationFirewall/socketfilterfw";

    public static FirewallState Check(string exePath)
    {
        if (exePath.Length == 0) return FirewallState.Unknown;
        if (OperatingSystem.IsWindows())
            return FromNetsh(Run("netsh", "advfirewall", "firewall", "show", "rule", "name=all", "dir=in", "verbose"),
                GuardedProfiles(Run("netsh", "advfirewall", "show", "currentprofile")), exePath);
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

    /// <summary>The current profiles (Domain, Private, Public) whose firewall is on, from
    /// <c>netsh advfirewall show currentprofile</c>.</summary>
    internal static HashSet<string> GuardedProfiles(string netsh)
    {
        var on = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? profile = null;
        foreach (var line in netsh.Split('\n').Select(l => l.Trim()))
        {
            if (line.EndsWith("Profile Settings:")) profile = line.Split(' ')[0];
            else if (profile is not null && line.StartsWith("State ") && line.EndsWith(" ON")) on.Add(profile);
        }
        return on;
    }

    /// <summary>Reads the rule list of <c>netsh advfirewall firewall show rule ... verbose</c>. Block rules
    /// win over allow rules, and only rules on a guarded profile count: Windows pairs "allow on Private"
    /// with "block on Public". netsh speaks the system's language; output other than English finds
    /// no rules and answers Unknown rather than a false alarm.</summary>
    internal static FirewallState FromNetsh(string rules, IReadOnlySet<string> guarded, string exePath)
    {
        var state = FirewallState.Unknown;
        foreach (var rule in rules.Split("Rule Name:").Skip(1).Select(Fields))
        {
            if (rule.GetValueOrDefault("Enabled") != "Yes"
                || !string.Equals(Environment.ExpandEnvironmentVariables(rule.GetValueOrDefault("Program", "")), exePath, StringComparison.OrdinalIgnoreCase)
                || !rule.GetValueOrDefault("Profiles", "").Split(',').Any(p => p == "Any" || guarded.Contains(p)))
                continue;
            if (rule.GetValueOrDefault("Action") == "Block") return FirewallState.Blocked;
            if (rule.GetValueOrDefault("Action") == "Allow") state = FirewallState.Allowed;
        }
        return state;
    }

    static Dictionary<string, string> Fields(string block) => block.Split('\n')
        .Select(line => line.Split(':', 2))
        .Where(kv => kv.Length == 2)
        .DistinctBy(kv => kv[0].Trim())
        .ToDictionary(kv => kv[0].Trim(), kv => kv[1].Trim());

    /// <summary>socketfilterfw: global state 0 is off, 2 blocks everything but Apple's own services.
    /// <c>--getappblocked</c> says "permitted" even for a program it has never seen.</summary>
    internal static FirewallState FromSocketFilter(string globalState, string appBlocked)
    {
        if (globalState.Contains("State = 0")) return FirewallState.Allowed;
        if (globalState.Contains("State = 2") || appBlocked.Contains("is blocked")) return FirewallState.Blocked;
        return appBlocked.Contains("permitted") ? FirewallState.Allowed : FirewallState.Unknown;
    }
}

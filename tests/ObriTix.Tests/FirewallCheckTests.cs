using LorreRa.Core.Diagnostics;
using Xunit;

namespace ObriTix.Tests;

public class FirewallCheckTests
{
    const string Exe = @"C:\Apps\ObriTix.exe";

    const string Profiles = "\r\nPrivate Profile Settings: \r\n-----\r\nState                                 ON\r\n"
        + "Firewall Policy                       BlockInbound,AllowOutbound\r\n\r\nOk.\r\n";

    static string Rule(string action, string profiles, string program = Exe) =>
        $"\r\nRule Name:                            ObriTix\r\n-----\r\nEnabled:                              Yes\r\n"
        + $"Direction:                            In\r\nProfiles:                             {profiles}\r\n"
        + $"Program:                              {program}\r\nAction:                               {action}\r\n";

    static FirewallState Read(string rules) =>
        FirewallCheck.FromNetsh(rules + "\r\nOk.\r\n", FirewallCheck.GuardedProfiles(Profiles), Exe);

    [Fact]
    public void BlockRuleOnTheCurrentProfileBlocks() =>
        Assert.Equal(FirewallState.Blocked, Read(Rule("Allow", "Private") + Rule("Block", "Domain,Private,Public")));

    // Windows answers its prompt with "allow on Private" plus "block on Public".
    [Fact]
    public void BlockRuleOnAnotherProfileDoesNot() =>
        Assert.Equal(FirewallState.Allowed, Read(Rule("Block", "Public") + Rule("Allow", "Private")));

    [Fact]
    public void RulesOfOtherProgramsAreUnknown() =>
        Assert.Equal(FirewallState.Unknown, Read(Rule("Block", "Private", @"C:\Other.exe")));
}

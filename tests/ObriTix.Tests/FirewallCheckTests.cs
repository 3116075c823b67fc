using LorreRa.Core.Diagnostics;
using Xunit;

namespace ObriTix.Tests;

public class FirewallCheckTests
{
    const string Exe = @"C:\Apps\ObriTix.exe";
    const int Domain = 1, Private = 2, Public = 4;

    static FirewallRule Rule(bool block, int profiles, string program = Exe) => new(program, true, block, true, profiles);

    // The PC is on a private network.
    static FirewallState Read(params FirewallRule[] rules) => FirewallCheck.FromRules(rules, Private, Exe);

    [Fact]
    public void BlockRuleOnTheCurrentProfileBlocks() =>
        Assert.Equal(FirewallState.Blocked, Read(Rule(false, Private), Rule(true, Domain | Private | Public)));

    // Windows answers its prompt with "allow on Private" plus "block on Public".
    [Fact]
    public void BlockRuleOnAnotherProfileDoesNot() =>
        Assert.Equal(FirewallState.Allowed, Read(Rule(true, Public), Rule(false, Private)));

    [Fact]
    public void RulesOfOtherProgramsAreUnknown() =>
        Assert.Equal(FirewallState.Unknown, Read(Rule(true, Private, @"C:\Other.exe")));
}

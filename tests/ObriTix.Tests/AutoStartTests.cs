/*
 * On Linux, checks that the login entry is written under XDG_CONFIG_HOME and removed again. It
 * also checks that the hub's data folder follows that variable before the folder exists. On other
 * systems both tests return at once.
 */
using LorreRa.Core;
using ObriTix.Services;
using Xunit;

namespace ObriTix.Tests;

public class AutoStartTests
{
    /// <summary>Runs <paramref name="test"/> in a fresh home, whose config folder doesn't exist yet.</summary>
    static void InFreshConfig(Action<string> test)
    {
        if (!OperatingSystem.IsLinux()) return;
        // The variable applies to the whole process, so the old value is restored in finally.
        var old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var dir = Directory.CreateTempSubdirectory().FullName;
        // Only its parent is created, so the code under test must cope with a missing config
        // folder.
        var config = Path.Combine(dir, "config");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try { test(config); }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void SetWritesAndRemovesTheLoginEntry() => InFreshConfig(config =>
    {
        var entry = Path.Combine(config, "autostart", "obritix.desktop");
        AutoStart.Set(true);
        // The entry starts the running executable with --background.
        Assert.Contains($"Exec=\"{Environment.ProcessPath}\" --background", File.ReadAllText(entry));
        Assert.True(AutoStart.IsEnabled);
        AutoStart.Set(false);
        Assert.False(File.Exists(entry));
        Assert.False(AutoStart.IsEnabled);
    });

    [Fact]
    public void TheDataFolderIsInTheConfigFolderEvenBeforeThatExists() => InFreshConfig(config =>
        Assert.Equal(Path.Combine(config, "OBRITIX"), new HubServices(null, a => a()).DataFolder));
}

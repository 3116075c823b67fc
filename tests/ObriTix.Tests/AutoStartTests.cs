using LorreRa.Core;
using Xunit;

namespace ObriTix.Tests;

public class AutoStartTests
{
    [Fact]
    public void SetWritesAndRemovesTheLoginEntry()
    {
        if (!OperatingSystem.IsLinux()) return;
        var old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var dir = Directory.CreateTempSubdirectory().FullName;
        var entry = Path.Combine(dir, "autostart", "obritix.desktop");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        try
        {
            AutoStart.Set(true);
            Assert.Contains($"Exec=\"{Environment.ProcessPath}\" --background", File.ReadAllText(entry));
            Assert.True(AutoStart.IsEnabled);
            AutoStart.Set(false);
            Assert.False(File.Exists(entry));
            Assert.False(AutoStart.IsEnabled);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old);
            Directory.Delete(dir, true);
        }
    }
}

/*
 * Checks that settings survive a restart by reading them back through a new HubServices on the
 * same folder. It also checks that Arabic loads right to left with every English key, and how
 * system cultures map to languages. It covers the receive folder with its OneDrive warning and
 * reset, and falling back to defaults when settings.json is broken. Loc is a shared instance, so
 * Dispose switches it back to English.
 */
using LorreRa.Core;
using ObriTix.Services;
using ObriTix.ViewModels;
using Xunit;

namespace ObriTix.Tests;

public sealed class SettingsTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose()
    {
        // Later tests expect English texts.
        Loc.Instance.Use("en");
        Directory.Delete(_dir, true);
    }

    SettingsPageVm Page(FakeUi? ui = null, Action<string>? applyTheme = null)
        => new(new HubServices(_dir, a => a()), ui ?? new FakeUi(), applyTheme ?? (_ => { }), false);

    [Fact]
    public void ChoicesAreKeptAcrossARestart()
    {
        string? applied = null;
        var page = Page(applyTheme: id => applied = id);
        page.SelectedLanguage = page.Languages.Single(l => l.Code == "ja");
        page.Features.Single(f => f.Scope == "lan").IsOn = false;
        page.ChooseThemeCommand.Execute("catCalico");

        // A new HubServices reads settings.json from the same folder, which shows the choices were
        // saved.
        var again = new HubServices(_dir, a => a()).Settings;
        Assert.Equal(("ja", "catCalico", "catCalico"), (again.Language, again.Theme, applied));
        Assert.False(again.IsEnabled("lan"));
        // Only "lan" is off. Every other feature stays on.
        Assert.All(HubFeatures.All.Where(f => f != "lan"), f => Assert.True(again.IsEnabled(f)));
        // Choosing a language also switches Loc at once.
        Assert.Equal("設定", Loc.T("Menu.Settings"));
    }

    [Fact]
    public void ArabicReadsRightToLeftFromItsFileWithEveryEnglishKey()
    {
        // The app's builder registers the asset loader that reads Assets/Lang; a test has no window to draw.
        Avalonia.AppBuilder.Configure<Avalonia.Application>().UseStandardRuntimePlatformSubsystem()
            .UseWindowingSubsystem(() => { }, "none").UseRenderingSubsystem(() => { }, "none").SetupWithoutStarting();
        Page().ChooseLanguageCommand.Execute("ar");

        Assert.True(Loc.Instance.IsRightToLeft);
        Assert.Equal("مشاركة", Loc.T("Menu.Share"));
        // Every English key has an Arabic entry.
        Assert.Empty(Loc.EnglishTable.Keys.Except(Loc.Table("ar").Keys));
    }

    [Theory]
    [InlineData("ja-JP", "ja")]
    [InlineData("ar-EG", "ar")]
    [InlineData("de-DE", "en")]
    public void FollowingTheSystemTakesItsLanguageWhenKnown(string culture, string code)
        => Assert.Equal(code, HubLanguages.ForCulture(culture));

    [Fact]
    public async Task TheReceiveFolderChangesWarnsForOneDriveAndGoesBack()
    {
        // A path containing "OneDrive" sets CloudWarning.
        var cloud = Path.Combine(_dir, "OneDrive - Home", "in");
        var page = Page(new FakeUi { Picked = cloud });

        await page.ChangeFolderCommand.ExecuteAsync(null);
        // A custom folder shows no caption.
        Assert.Equal((cloud, false, true, ""), (page.ReceiveDirectory, page.ReceiveIsDefault, page.CloudWarning, page.FolderCaption));
        Assert.Equal(cloud, new HubServices(_dir, a => a()).Settings.ReceiveDirectory);

        page.ResetFolderCommand.Execute(null);
        Assert.Equal((HubSettings.DefaultReceiveDirectory, true, false), (page.ReceiveDirectory, page.ReceiveIsDefault, page.CloudWarning));
        Assert.Equal("Default: the \"OBRITIX\" folder in Documents", page.FolderCaption);
    }

    [Fact]
    public void ABrokenSettingsFileStartsFromTheDefaults()
    {
        // Unreadable JSON gives the defaults instead of an error.
        File.WriteAllText(Path.Combine(_dir, "settings.json"), "{ not json");
        var settings = new HubServices(_dir, a => a()).Settings;
        Assert.Equal(("system", "system", true), (settings.Language, settings.Theme, settings.IsEnabled("share")));
    }
}

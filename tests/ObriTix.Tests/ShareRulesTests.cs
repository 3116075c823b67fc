/*
 * Unit tests for the share rules: which text may be shared, how the first link is cut out of text,
 * which file names need a warning, how a free file name is picked, and that a cancelled receive
 * leaves nothing behind. Each test gets its own temporary folder, which Dispose deletes with its
 * contents.
 */
using LorreRa.Core.Share;
using Xunit;

namespace ObriTix.Tests;

public sealed class ShareRulesTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Three spaces are rejected even though they are short. The length limit is inclusive: 5000
    /// characters pass and 5001 fail.
    /// </summary>
    [Theory]
    [InlineData(' ', 3, false)]
    [InlineData('a', 5000, true)]
    [InlineData('a', 5001, false)]
    public void AcceptsTextUpToTheBoxLength(char c, int length, bool ok)
        => Assert.Equal(ok, ShareService.IsAcceptableText(new string(c, length)));

    /// <summary>
    /// The cases cover a dropped trailing full stop, a link wrapped in parentheses that keeps its
    /// own balanced pair, a link right after non-Latin text that ends at a full-width stop, and a
    /// bare domain with no scheme, which gives null.
    /// </summary>
    [Theory]
    [InlineData("see https://a.example/x.", "https://a.example/x")]
    [InlineData("(https://w.example/A_(b)), ok", "https://w.example/A_(b)")]
    [InlineData("ここhttp://a.example/p。", "http://a.example/p")]
    [InlineData("no link: a.example", null)]
    public void FindsTheFirstLink(string text, string? url) => Assert.Equal(url, UrlTools.FindFirst(text));

    /// <summary>
    /// The extension match ignores case, a compound name such as a.tar.gz counts, a trailing dot
    /// does not hide the extension, and a null name needs no warning.
    /// </summary>
    [Theory]
    [InlineData("setup.EXE", true)]
    [InlineData("a.tar.gz", true)]
    [InlineData("run.bat.", true)]
    [InlineData("photo.jpg", false)]
    [InlineData(null, false)]
    public void WarnsAboutProgramsAndArchives(string? name, bool risky) => Assert.Equal(risky, FileSafety.RequiresWarning(name));

    [Fact]
    public void UniquePathCountsPastTakenNames()
    {
        // With a.txt and a (2).txt both taken, the next free name is a (3).txt.
        File.WriteAllText(Path.Combine(_dir, "a.txt"), "");
        File.WriteAllText(Path.Combine(_dir, "a (2).txt"), "");
        Assert.Equal(Path.Combine(_dir, "a (3).txt"), FileSafety.UniquePath(_dir, "a.txt"));
    }

    [Fact]
    public async Task AFailedReceiveLeavesNoFile()
    {
        // The token is already cancelled, so the receive must fail. ThrowsAnyAsync also accepts
        // derived exceptions such as TaskCanceledException.
        var share = new ShareService(() => _dir, new FileTransfers(), "pc");
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => share.ReceiveFileAsync("phone", "x.bin", new MemoryStream(new byte[9]), 9, new CancellationToken(true)));
        Assert.Empty(Directory.GetFiles(_dir));
        Assert.Empty(share.History);
    }
}

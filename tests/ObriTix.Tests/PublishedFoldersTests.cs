/*
 * Checks PublishedFolders against a temporary tree that holds a data folder and a pub folder with
 * a subfolder. Adding is refused for a drive root, the data folder, the folder that holds it, and
 * a missing path, and nothing is stored. Resolve only returns paths inside the published folder,
 * and returns null for an unknown id.
 */
using LorreRa.Core.Filer;
using Xunit;

namespace ObriTix.Tests;

public sealed class PublishedFoldersTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    string Data => Path.Combine(_dir, "data");
    string Pub => Path.Combine(_dir, "pub");

    public PublishedFoldersTests()
    {
        Directory.CreateDirectory(Data);
        Directory.CreateDirectory(Path.Combine(Pub, "a"));
    }

    public void Dispose() => Directory.Delete(_dir, true);

    [Theory]
    [InlineData("root", PublishResult.NotAllowed)]
    [InlineData("data", PublishResult.NotAllowed)]
    [InlineData("", PublishResult.NotAllowed)]
    [InlineData("missing", PublishResult.NotFound)]
    public void RefusesRootDataFolderAndMissing(string which, PublishResult expected)
    {
        // "" combines to _dir itself, the folder that holds the data folder.
        var path = which == "root" ? Path.GetPathRoot(_dir)! : Path.Combine(_dir, which);
        var folders = new PublishedFolders(Data);
        Assert.Equal(expected, folders.Add(path, out var f));
        Assert.Null(f);
        Assert.Empty(folders.All);
    }

    [Theory]
    [InlineData("a/b.txt", "a/b.txt")]
    [InlineData("", "")]
    [InlineData("a/../../data", null)]
    [InlineData("../pub2", null)]
    [InlineData("/etc", null)]
    public void ResolvesOnlyInsideTheFolder(string relative, string? expected)
    {
        var folders = new PublishedFolders(Data);
        folders.Add(Pub, out var f);
        // A resolved path is a full path with no trailing separator, and "" gives the folder
        // itself.
        var want = expected is null ? null : Path.GetFullPath(Path.Combine(Pub, expected)).TrimEnd(Path.DirectorySeparatorChar);
        Assert.Equal(want, folders.Resolve(f!.Id, relative));
        // An unknown id resolves nothing.
        Assert.Null(folders.Resolve("nope", relative));
    }
}

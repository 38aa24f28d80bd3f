namespace Localka.Tests;

public sealed class ShareStoreTests : IDisposable
{
    private readonly TempFolder temp = new();

    public void Dispose() => temp.Dispose();

    [Fact]
    public void SharesAreKeptAcrossRestartsAndRemovingOneEndsItsUse()
    {
        var file = temp.Combine("data", "shares.json");
        Directory.CreateDirectory(temp.Combine("Фото"));
        var store = new ShareStore(file);
        var added = store.Add(temp.Combine("Фото"));
        Assert.Equal(added, store.Add(temp.Combine("Фото") + Path.DirectorySeparatorChar));

        var reloaded = Assert.Single(new ShareStore(file).All());
        Assert.Equal(("Фото", temp.Combine("Фото")), (reloaded.Name, reloaded.Path));
        Assert.Null(new ShareStore(file).LoadWarning);

        var (root, expires) = store.Resolve(added.Id, "");
        Assert.Equal(temp.Combine("Фото"), root);
        store.Remove(added.Id);
        Assert.True(expires.IsCancellationRequested);
        Assert.Empty(new ShareStore(file).All());
        Assert.Throws<KeyNotFoundException>(() => store.Resolve(added.Id, ""));
        Assert.Throws<DirectoryNotFoundException>(() => store.Add(temp.Combine("нет такой")));

        File.WriteAllText(temp.Combine("file"), ""); // a data folder that can't be made: the share is not kept
        var unsaved = new ShareStore(temp.Combine("file", "shares.json"));
        Assert.ThrowsAny<IOException>(() => unsaved.Add(temp.Combine("Фото")));
        Assert.Empty(unsaved.All());
    }

    [Fact]
    public void ResolveKeepsInsideTheShareAndOffLinksWhileTheListingSkipsLinks()
    {
        Directory.CreateDirectory(temp.Combine("share", "b"));
        Directory.CreateDirectory(temp.Combine("outside"));
        File.WriteAllText(temp.Combine("share", "a.txt"), "a");
        File.WriteAllText(temp.Combine("outside", "secret.txt"), "s");
        Directory.CreateSymbolicLink(temp.Combine("share", "link"), temp.Combine("outside"));
        var store = new ShareStore(temp.Combine("shares.json"));
        var id = store.Add(temp.Combine("share")).Id;

        Assert.Equal(temp.Combine("share", "b", "c.txt"), store.Resolve(id, "b/c.txt").Absolute);
        Assert.Throws<UnauthorizedAccessException>(() => store.Resolve(id, "../outside/secret.txt"));
        Assert.Throws<UnauthorizedAccessException>(() => store.Resolve(id, "b/../.."));
        Assert.Throws<UnauthorizedAccessException>(() => store.Resolve(id, "link/secret.txt"));
        Assert.Throws<UnauthorizedAccessException>(() => store.Resolve(id, temp.Combine("outside")));
        Assert.Equal(["b", "a.txt"], store.List(id, "", default).Select(e => e.Name));
    }

    [Fact]
    public void AnUnreadableFileLeavesTheListEmptyWithAWarning()
    {
        File.WriteAllText(temp.Combine("shares.json"), "{ not json");
        var store = new ShareStore(temp.Combine("shares.json"));
        Assert.Empty(store.All());
        Assert.NotNull(store.LoadWarning);
    }
}

/*
 * Rule tests for the keep list file: the strict read, and KeepListKeeper over a real KeepListFile.
 */
using StorageHub.Adapters;
using StorageHub.Core;
using Xunit;

namespace StorageHub.Tests.Rules;

/// <summary>
/// Tests the keep list's strict JSON read, and KeepListKeeper working on a real file in a fresh
/// temporary folder that Dispose deletes. The keeper gets a fixed clock, which names the copy set
/// aside for an unreadable file, and it collects its log lines. Tests build new keepers over the
/// same path to see what persisted.
/// </summary>
public sealed class KeepListTests : IDisposable
{
    private static readonly DateTime Now = new(2024, 1, 2, 3, 4, 5);

    private readonly string _folder = Directory.CreateTempSubdirectory("keep-tests-").FullName;
    private readonly List<string> _log = new();

    private string PathOf => System.IO.Path.Combine(_folder, "guid.keep.json");

    private KeepListKeeper Keeper() => new(new KeepListFile(PathOf), () => Now, _log.Add);

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// In the second row, the amount of 12000 comes back as 9999.
    /// </summary>
    [Theory]
    [InlineData("{\"keep\":[{\"item\":5,\"amount\":2}]}", 5, 2)]
    [InlineData("{\"version\":1,\"keep\":[{\"item\":5,\"amount\":12000,\"note\":\"x\"}],\"extra\":0}", 5, 9999)]
    public void Json_VersionlessOrUnknownKeysReadWithAmountsClamped(string text, int item, int amount)
    {
        var read = Assert.IsType<KeepListRead.Loaded>(KeepListJson.Read(text));

        Assert.Equal(amount, read.List.AmountOf(item));
        Assert.Single(read.List.Amounts);
    }

    /// <summary>
    /// Any one fault fails the whole file: a wrong version, a version written as a string, no keep
    /// array, an entry without an amount or with a fractional one, a bare number in the array, or
    /// the same item twice.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("[]")]
    [InlineData("{\"version\":2,\"keep\":[]}")]
    [InlineData("{\"version\":\"1\",\"keep\":[]}")]
    [InlineData("{\"version\":1}")]
    [InlineData("{\"keep\":[{\"item\":5}]}")]
    [InlineData("{\"keep\":[{\"item\":5,\"amount\":1.5}]}")]
    [InlineData("{\"keep\":[{\"item\":5,\"amount\":1},7]}")]
    [InlineData("{\"keep\":[{\"item\":114,\"amount\":5},{\"item\":114,\"amount\":9}]}")]
    public void Json_StrictReadRejectsTheWholeFile(string text)
    {
        Assert.IsType<KeepListRead.Unreadable>(KeepListJson.Read(text));
    }

    [Fact]
    public void Keeper_MissingFileIsReadEmptyAndAnEditCreatesTheFile()
    {
        var keeper = Keeper();
        Assert.True(keeper.IsRead);
        Assert.Empty(keeper.List.Amounts);

        // Each Change applies the function to the current list and saves. The second call removes
        // 5 and adds 6, so a new keeper reading the file sees only 6, and no .tmp file is left
        // behind.
        Assert.Equal(KeepEdit.Saved, keeper.Change(list => list.With(5, 3)));
        Assert.Equal(KeepEdit.Saved, keeper.Change(list => list.With(6, 1).Without(5)));

        var again = Keeper();
        Assert.Equal(new Dictionary<int, int> { [6] = 1 }, again.List.Amounts);
        Assert.False(File.Exists(PathOf + ".tmp"));
    }

    [Fact]
    public void Keeper_UnreadableFileIsCopiedAsideAndTheListStartsEmpty()
    {
        const string broken = "{\"version\":1,\"keep\":[{\"item\":5}]}";
        File.WriteAllText(PathOf, broken);

        var keeper = Keeper();

        // The aside name is the path plus .broken- and the clock's stamp. That copy holds the
        // broken text, and a later save writes a fresh file without touching it.
        var aside = PathOf + ".broken-20240102-030405";
        Assert.Equal(broken, File.ReadAllText(aside));
        Assert.True(keeper.IsRead);
        Assert.Empty(keeper.List.Amounts);
        Assert.Equal(KeepEdit.Saved, keeper.Change(list => list.With(9, 4)));
        Assert.Equal(4, Assert.IsType<KeepListRead.Loaded>(KeepListJson.Read(File.ReadAllText(PathOf))).List.AmountOf(9));
        Assert.Equal(broken, File.ReadAllText(aside));
    }

    [Fact]
    public void Keeper_FailedCopyAsideRefusesEditsUntilTheFileIsFixed()
    {
        const string broken = "{ oops";
        File.WriteAllText(PathOf, broken);
        // The earlier copy with the same stamp is never overwritten, so the copy fails.
        File.WriteAllText(PathOf + ".broken-20240102-030405", "earlier");

        // Because the copy could not be made, the keeper reports not read and refuses edits,
        // leaving both files as they were; once the file is valid, TryRead loads it.
        var keeper = Keeper();

        Assert.False(keeper.IsRead);
        Assert.Equal(KeepEdit.NotRead, keeper.Change(list => list.With(5, 1)));
        Assert.Equal(broken, File.ReadAllText(PathOf));
        Assert.Equal("earlier", File.ReadAllText(PathOf + ".broken-20240102-030405"));

        File.WriteAllText(PathOf, "{\"version\":1,\"keep\":[{\"item\":5,\"amount\":2}]}");
        Assert.True(keeper.TryRead());
        Assert.Equal(2, keeper.List.AmountOf(5));
    }

    [Fact]
    public void Keeper_FileThatCannotBeReadIsLeftAloneAndEditsWait()
    {
        // A folder in the file's place makes reading it fail without being missing.
        Directory.CreateDirectory(PathOf);

        // The keeper reports not read, makes no aside copy and logs the failure; once the folder
        // is removed, TryRead succeeds and edits save.
        var keeper = Keeper();

        Assert.False(keeper.IsRead);
        Assert.Equal(KeepEdit.NotRead, keeper.Change(list => list.With(5, 1)));
        Assert.True(Directory.Exists(PathOf));
        Assert.Empty(Directory.GetFiles(_folder));
        Assert.NotEmpty(_log);

        Directory.Delete(PathOf);
        Assert.True(keeper.TryRead());
        Assert.Equal(KeepEdit.Saved, keeper.Change(list => list.With(5, 1)));
    }

    [Fact]
    public void Keeper_FailedWriteLeavesTheListAndTheFileUnchanged()
    {
        const string saved = "{\"version\":1,\"keep\":[{\"item\":5,\"amount\":2}]}";
        File.WriteAllText(PathOf, saved);
        var keeper = Keeper();
        // A folder where the temporary copy goes makes the write fail.
        Directory.CreateDirectory(PathOf + ".tmp");

        // The write fails, so the keeper keeps its old list rather than the edited one, and the
        // file keeps its saved text.
        Assert.Equal(KeepEdit.NotSaved, keeper.Change(list => list.With(5, 7).With(6, 1)));

        Assert.Equal(2, keeper.List.AmountOf(5));
        Assert.False(keeper.List.Has(6));
        Assert.Equal(saved, File.ReadAllText(PathOf));
    }
}

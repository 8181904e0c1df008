/*
 * Rule tests for PageCommand.Parse: each wire line decodes; anything malformed is Unknown.
 */
using StorageHub.Core;
using Xunit;

namespace StorageHub.Tests.Rules;

public class PageCommandTests
{
    private const string P = PageCommand.Prefix;

    /// <summary>Every op of the wire, with its fields, as the page posts it.</summary>
    public static TheoryData<string, PageCommand> WellFormed => new()
    {
        { "take|12|300", new PageCommand.Take(12, 300) },
        { "take|12|-5", new PageCommand.Take(12, -5) },
        { "take|12|+5", new PageCommand.Take(12, 5) },
        { "take|7|-9223372036854775808", new PageCommand.Take(7, long.MinValue) },
        { "takeOne|12|300", new PageCommand.TakeOne(12, 300) },
        { "takeSome|12|300|4", new PageCommand.TakeSome(12, 300, 4) },
        { "takeAll|12", new PageCommand.TakeAll(12) },
        { "putOne|12|300|-301", new PageCommand.PutOne(12, 300, -301) },
        { "putAway|12", new PageCommand.PutAway(12) },
        { "putAwayBag", new PageCommand.PutAwayBag() },
        { "putAwayFloor", new PageCommand.PutAwayFloor() },
        { "keepSet|7|0", new PageCommand.SetKeep(7, 0) },
        { "keepRemove|7", new PageCommand.RemoveKeep(7) },
        { "keepFill", new PageCommand.KeepFill() },
        { "catalog", new PageCommand.SendCatalog() },
        { "station|ratcage", new PageCommand.StationList(StationKind.RatCage) },
        { "station|basket|1", new PageCommand.StationList(StationKind.Basket, HasList: true) },
        { "openStorage|-1", new PageCommand.OpenStorage(-1) },
        { "toggle", new PageCommand.Toggle() },
        { "close", new PageCommand.Close() },
        { "focus|1", new PageCommand.Focus(true) },
        { "menu|1", new PageCommand.Menu(true) },
        { "ready", new PageCommand.Ready() },
        { "noscript", new PageCommand.NoScript() },
    };

    [Theory]
    [MemberData(nameof(WellFormed))]
    public void Parse_DecodesEveryOpOfTheWire(string line, PageCommand expected)
    {
        Assert.Equal(expected, PageCommand.Parse(P + line));
    }

    [Theory]
    // arity is exact: a missing field, an extra one, a trailing pipe, the bare prefix
    [InlineData("take|12")]
    [InlineData("take|12|300|")]
    [InlineData("toggle|")]
    [InlineData("")]
    // ints are digits only: no sign, no space, no overflow, no decimals, not empty
    [InlineData("take|-12|300")]
    [InlineData("take|+12|300")]
    [InlineData("takeAll| 12")]
    [InlineData("takeAll|2147483648")]
    [InlineData("putAway|")]
    [InlineData("keepSet|7|-1")]
    [InlineData("takeSome|3|9|0")]
    // longs may carry a sign but nothing else
    [InlineData("take|12| 300")]
    [InlineData("openStorage|9223372036854775808")]
    [InlineData("putOne|12|300|x")]
    // op names and kinds are case-sensitive; flags are 0/1 only
    [InlineData("Take|12|300")]
    [InlineData("station|Cooking")]
    [InlineData("station|cooking|0")]
    [InlineData("focus|2")]
    [InlineData("explode")]
    public void Parse_MalformedLineIsUnknown(string line)
    {
        var parsed = PageCommand.Parse(P + line);

        Assert.Equal(new PageCommand.Unknown(P + line), parsed);
    }

    [Theory]
    [InlineData("slmod|other|take|1|2")]
    [InlineData("SLMOD|storagehub|toggle")]
    [InlineData("toggle")]
    [InlineData(null)]
    public void Parse_ForeignLineIsUnknownAndNotOurs(string? line)
    {
        Assert.False(PageCommand.IsOurs(line));
        Assert.IsType<PageCommand.Unknown>(PageCommand.Parse(line));
    }

    [Fact]
    public void KeepSet_AmountAboveTheLimitIsClampedWhenKept()
    {
        var command = Assert.IsType<PageCommand.SetKeep>(PageCommand.Parse(P + "keepSet|7|12000"));

        var list = KeepList.Empty.With(command.ConfigId, command.Amount).With(8, -3);

        Assert.Equal(KeepList.MaxAmount, list.AmountOf(7));
        Assert.Equal(0, list.AmountOf(8));
        Assert.True(list.Has(8));
    }
}

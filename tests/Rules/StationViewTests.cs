/*
 * Rule tests for StationView: listed storages, grouped items, optional keys, kind names.
 */
using StorageHub.Core;
using Xunit;

namespace StorageHub.Tests.Rules;

public class StationViewTests
{
    /// <summary>
    /// Five storages of different kinds, with Apple spread over Fridge, Backpack, Drawer and Drone,
    /// so one view shows both which storages are listed and how stacks of one kind merge.
    /// </summary>
    private static readonly Inventory Home = new(
        new[]
        {
            new Storage(100, "Backpack", StorageKind.Bag),
            new Storage(300, "Fridge", StorageKind.Furniture),
            new Storage(302, "Drawer", StorageKind.Drawer),
            new Storage(500, "Drone", StorageKind.Furniture, DroneBay.Drone),
            new Storage(501, "Hub", StorageKind.Furniture, DroneBay.Hub),
        },
        new[]
        {
            new ItemStack(9001, 1203, 20, 300), new ItemStack(9002, 1203, 5, 300), new ItemStack(9003, 77, 2, 300),
            new ItemStack(9004, 88, 1, 300), new ItemStack(9005, 1203, 4, 100), new ItemStack(9006, 1203, 4, 302),
            new ItemStack(9007, 1203, 4, 500),
        },
        new Dictionary<int, string> { [1203] = "Apple", [77] = "rope", [88] = "Bread" });

    [Fact]
    public void Build_ListsFurnitureWithItemsGroupedWishedFirstThenByName()
    {
        var json = StationView.Build(
            Home, StationKind.Cooking, stack => stack.ItemId == 9002, id => id == 1203 ? "apple.png" : null,
            isWished: id => id == 77);

        // Only Fridge and Hub are expected: Backpack, Drawer and Drone are left out, and Hub is
        // listed with no items since Apple stack 9007 lies in Drone. Fridge's two Apple stacks
        // merge into one entry of 20 + 5 = 25. The wished rope leads, then Apple precedes Bread.
        // Ids are quoted strings while cfg and count are numbers, and the wish key is written only
        // for the wished item.
        Assert.Equal(
            "{\"kind\":\"cooking\",\"storages\":[{\"id\":\"300\",\"name\":\"Fridge\",\"items\":[" +
            "{\"item\":\"9003\",\"cfg\":77,\"name\":\"rope\",\"count\":2,\"icon\":null,\"ok\":false,\"wish\":true}," +
            "{\"item\":\"9002\",\"cfg\":1203,\"name\":\"Apple\",\"count\":25,\"icon\":\"apple.png\",\"ok\":true}," +
            "{\"item\":\"9004\",\"cfg\":88,\"name\":\"Bread\",\"count\":1,\"icon\":null,\"ok\":false}]}," +
            "{\"id\":\"501\",\"name\":\"Hub\",\"items\":[]}]}",
            json);
    }

    /// <summary>
    /// The expected endings put tabs, away and take in that order, with tab ids quoted, away
    /// written only when true and take only when false.
    /// </summary>
    [Theory]
    [InlineData(false, false, true, "]}")]
    [InlineData(true, true, true, "],\"tabs\":[\"100\",\"-5\"],\"away\":true}")]
    [InlineData(true, false, false, "],\"tabs\":[\"100\",\"-5\"],\"take\":false}")]
    [InlineData(false, true, false, "],\"away\":true,\"take\":false}")]
    public void Build_OptionalKeysAppearOnlyWhenAsked(bool tabs, bool away, bool canTake, string ending)
    {
        var json = StationView.Build(
            Inventory.Empty, StationKind.Basket, _ => false, _ => null,
            tabs: tabs ? new long[] { 100, -5 } : null, isAway: away, canTake: canTake);

        Assert.Equal("{\"kind\":\"basket\",\"storages\":[" + ending, json);
    }

    [Fact]
    public void KindName_RoundTripsThroughParseForEveryStation()
    {
        var kinds = Enum.GetValues<StationKind>().Where(kind => kind != StationKind.None).ToList();

        Assert.All(kinds, kind => Assert.Equal(kind, StationView.Parse(StationView.KindName(kind))));
        // The names are all lower case, and Parse is case-sensitive, so "Cooking" and the empty
        // string give null, while None has no name and throws.
        Assert.Equal(
            "inventory cooking ratcage brew dye shredder compressor trade workbench basket storage",
            string.Join(" ", kinds.Select(StationView.KindName)));
        Assert.Throws<ArgumentOutOfRangeException>(() => StationView.KindName(StationKind.None));
        Assert.Null(StationView.Parse("Cooking"));
        Assert.Null(StationView.Parse(""));
    }
}

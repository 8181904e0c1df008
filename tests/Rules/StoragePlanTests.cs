/*
 * Rule tests for where stacks go: PutChoice's order, StoragePlan, Delivery.Plan's exclusions.
 */
using StorageHub.Core;
using Xunit;

namespace StorageHub.Tests.Rules;

public class StoragePlanTests
{
    /// <summary>
    /// Each id is both a storage's owner id in Home and an entry expected in target lists.
    /// </summary>
    private const long Bag = 100, Box = 300, Shelf = 301, Rack = 302, RobotRack = 303, Drawer = 304, Basket = 400,
        Drone = 500, Hub = 501;

    private static Inventory Home(params ItemStack[] stacks) => new(
        new[]
        {
            new Storage(Bag, "Backpack", StorageKind.Bag),
            new Storage(Box, "Box", StorageKind.Furniture),
            new Storage(Shelf, "Shelf", StorageKind.Furniture),
            new Storage(Rack, "Rack", StorageKind.Furniture, IsMaterialRack: true),
            new Storage(RobotRack, "Robot rack", StorageKind.Furniture, IsMaterialRack: true, IsRobotPutOff: true),
            new Storage(Drawer, "Drawer", StorageKind.Drawer),
            new Storage(Basket, "Basket", StorageKind.Basket),
            new Storage(Drone, "Drone", StorageKind.Furniture, DroneBay.Drone),
            new Storage(Hub, "Hub", StorageKind.Furniture, DroneBay.Hub),
        },
        stacks,
        new Dictionary<int, string> { [1] = "Apple", [2] = "Rope" });

    /// <summary>Every storage ranks every stack the same, racks through the rack rule only.</summary>
    private static readonly PutFacts AllTake = new(
        (_, storage) => new PutRank(1, 1),
        (_, storage) => new PutRank(1, 1));

    [Fact]
    public void Targets_TagRankFirstThenSpecificThenLowLevelThenSameItem()
    {
        var targets = PutChoice.Targets(new[]
        {
            new PutCandidate(1, new PutRank(2, 1), false),
            new PutCandidate(2, new PutRank(1, 1), false),
            new PutCandidate(3, null, true),
            new PutCandidate(4, null, false),
            new PutCandidate(5, new PutRank(9, 2), false),
            new PutCandidate(6, new PutRank(1, 1), true),
        });

        // Candidate 5 with rank (9, 2) leads the ones ranked (…, 1). Candidate 6 beats 2 on the
        // same rank (1, 1) by holding the item, and 2 beats 1 by its lower first value. Candidate
        // 3 comes last on the same-item flag alone, and 4, with neither rank nor the item, is
        // dropped.
        Assert.Equal(new long[] { 5, 6, 2, 1, 3 }, targets);
    }

    [Fact]
    public void PutAway_OffersFurnitureButNotDronesDrawersBasketsOrTheStacksOwnStorage()
    {
        var apple = new ItemStack(1, 1, 3, Box);
        // Drawer and Basket get the best rank here, so their absence from the targets shows they
        // are left out by kind, not by rank.
        var facts = new PutFacts(
            (_, storage) => storage.OwnerId == Drawer || storage.OwnerId == Basket ? new PutRank(1, 9) : new PutRank(1, 1),
            (_, _) => null);

        var step = Assert.Single(StoragePlan.PutAway(Home(apple), new[] { apple }, facts));

        Assert.Equal(apple, step.Stack);
        // Box is the apple's own storage, the racks get no rack rank, and Drone is a drone bay, so
        // only Shelf and Hub remain.
        Assert.Equal(new long[] { Shelf, Hub }, step.Targets);
    }

    [Fact]
    public void PutAway_RacksAreRankedByTheRackRuleAndHoldingTheItemCounts()
    {
        var rope = new ItemStack(1, 2, 3, Bag);
        var held = new ItemStack(2, 2, 1, Box);
        var facts = new PutFacts(
            (_, storage) => storage.OwnerId switch { Shelf => new PutRank(3, 1), Rack => new PutRank(0, 5), _ => null },
            (_, storage) => storage.OwnerId switch { RobotRack => new PutRank(1, 1), Shelf => new PutRank(0, 9), _ => null });

        var step = Assert.Single(StoragePlan.PutAway(Home(rope, held), new[] { rope }, facts));

        // Rack is absent although the first rule ranks it (0, 5), and Shelf keeps its (3, 1)
        // rather than the rack rule's (0, 9). RobotRack's (1, 1) leads Shelf by its lower first
        // value, and Box comes last only because it holds the other rope stack.
        Assert.Equal(new long[] { RobotRack, Shelf, Box }, step.Targets);
    }

    [Fact]
    public void PutAwayFloor_AddsTheBagAfterEveryRankedTarget()
    {
        var floor = new ItemStack(1, 1, 3, Inventory.FloorOwnerId);
        var facts = new PutFacts((_, storage) => storage.OwnerId == Box ? new PutRank(1, 1) : null, (_, _) => null);

        var step = Assert.Single(StoragePlan.PutAwayFloor(Home(floor), new[] { floor }, facts));

        // Box is the one ranked target, and Bag is appended after it.
        Assert.Equal(new long[] { Box, Bag }, step.Targets);
    }

    [Fact]
    public void Takes_BindStacksForTheBagAndSingleUnitsComeFromTheSmallestStack()
    {
        var home = Home(
            new ItemStack(1, 1, 7, Box), new ItemStack(2, 1, 3, Box), new ItemStack(3, 1, 0, Box),
            new ItemStack(4, 1, 2, Bag));

        var all = StoragePlan.Take(home, home.Stacks);
        // The empty stack 3 is still taken, while stack 4 is already in the bag. Skipping the
        // first storage drops Bag, and with no bag nothing is planned.
        Assert.Equal(new long[] { 1, 2, 3 }, all.Select(step => step.Stack.ItemId));
        Assert.All(all, step => Assert.Equal(new long[] { Bag }, step.Targets));
        Assert.Empty(StoragePlan.Take(home with { Storages = home.Storages.Skip(1).ToList() }, home.Stacks));

        var take = Assert.Single(StoragePlan.TakeOne(home, 1, Box));
        var put = Assert.Single(StoragePlan.PutOne(home, 1, Box, Shelf));

        // Stack 2 with 3 units is chosen as the smallest, passing over stack 3 with 0, and a
        // single unit of it moves.
        Assert.Equal(new ItemStack(2, 1, 1, Box), take.Stack);
        Assert.Equal(new long[] { Bag }, take.Targets);
        Assert.Equal(new ItemStack(2, 1, 1, Box), put.Stack);
        Assert.Equal(new long[] { Shelf }, put.Targets);
        // Taking from the bag itself, or putting into the storage the unit comes from, plans
        // nothing.
        Assert.Empty(StoragePlan.TakeOne(home, 1, Bag));
        Assert.Empty(StoragePlan.PutOne(home, 1, Box, Box));
    }

    [Theory]
    [InlineData(false, new long[] { Box, Shelf, Rack, RobotRack })]
    [InlineData(true, new long[] { Box, Shelf, Rack })]
    public void DeliveryPlan_LeavesOutBaysLandingOwnersAndRobotRacksWhenAsked(bool skipRobotPutOff, long[] expected)
    {
        var cargo = new ItemStack(1, 1, 3, Drone);
        var home = Home(cargo) with
        {
            Storages = Home().Storages.Append(new Storage(600, "Landing box", StorageKind.Furniture)).ToList(),
        };

        // Every storage ranks alike, so the exclusions alone decide. Bag, Drawer, Basket, both
        // bays and landing owner 600 never appear, and RobotRack drops out only when
        // skipRobotPutOff is set.
        var step = Assert.Single(Delivery.Plan(home, new[] { cargo }, new long[] { 600, Drone }, AllTake, skipRobotPutOff));

        Assert.Equal(expected, step.Targets);
    }
}

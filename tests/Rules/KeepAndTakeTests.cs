/*
 * Rule tests for what stays in the bag (BagKeep) and what moves into it (UnitTake).
 */
using StorageHub.Core;
using Xunit;

namespace StorageHub.Tests.Rules;

/// <summary>
/// Tests the two bag rules over one six-storage home: BagKeep splits the bag into stacks to keep
/// and stacks to put away and builds keep rows, while UnitTake plans, fills and runs unit moves
/// from storage into the bag. Run takes its move operations as delegates, so the tests can record
/// each call it makes. Both Describe methods turn the results into the player's lines.
/// </summary>
public class KeepAndTakeTests
{
    private const long Bag = 100, Box = 300, Shelf = 301, Basket = 400, Drone = 500, Hub = 501;

    private static readonly Dictionary<long, float> NoDays = new();

    private static Inventory Home(params ItemStack[] stacks) => new(
        new[]
        {
            new Storage(Bag, "Backpack", StorageKind.Bag),
            new Storage(Box, "Box", StorageKind.Furniture),
            new Storage(Shelf, "Shelf", StorageKind.Drawer),
            new Storage(Basket, "Basket", StorageKind.Basket),
            new Storage(Drone, "Drone", StorageKind.Furniture, DroneBay.Drone),
            new Storage(Hub, "Hub", StorageKind.Furniture, DroneBay.Hub),
        },
        stacks,
        new Dictionary<int, string> { [1] = "Apple", [2] = "Rope", [3] = "Nail" });

    private static ItemStack S(long id, int cfg, int count, long owner = Bag) => new(id, cfg, count, owner);

    [Theory]
    // Target 6 with 4, 3, 2: the 4, then the smallest covering the 2 still owed.
    [InlineData(6, new[] { 4, 3, 2 }, new[] { 1, 3 })]
    // The smallest stack covering the whole target is kept alone.
    [InlineData(5, new[] { 10, 6, 3 }, new[] { 2 })]
    // Fewer than the target held: everything stays.
    [InlineData(20, new[] { 4, 3 }, new[] { 1, 2 })]
    // Nothing to keep: everything goes.
    [InlineData(0, new[] { 4, 3 }, new int[0])]
    public void Split_KeepsWholeStacksUntilTheAmountIsMet(int amount, int[] counts, int[] keptIds)
    {
        // Item ids are the positions in counts starting from 1, so keptIds name those positions.
        var bag = counts.Select((count, i) => S(i + 1, 1, count)).ToList();

        var split = BagKeep.Split(bag, KeepList.Empty.With(1, amount), NoDays);

        Assert.Equal(keptIds, split.Kept.Select(stack => (int)stack.ItemId));
        Assert.Equal(bag.Where(stack => !keptIds.Contains((int)stack.ItemId)), split.PutAway);
    }

    [Fact]
    public void Split_AmongEqualStacksKeepsTheLongestLastingAndLeavesUnlistedKinds()
    {
        var bag = new[] { S(1, 1, 3), S(2, 1, 3), S(3, 1, 3), S(4, 2, 9) };
        // Item 3 has no reading, which lasts longest; item 2 outlasts item 1.
        var days = new Dictionary<long, float> { [1] = 1f, [2] = 5f };

        // For 3, one stack is enough and item 3 wins because it has no reading; for 6, the two
        // longest lasting, 3 and 2, stay, and the unlisted Rope stack goes.
        var one = BagKeep.Split(bag, KeepList.Empty.With(1, 3), days);
        var two = BagKeep.Split(bag, KeepList.Empty.With(1, 6), days);

        Assert.Equal(new[] { 3L }, one.Kept.Select(stack => stack.ItemId));
        Assert.Equal(new[] { 2L, 3L }, two.Kept.Select(stack => stack.ItemId));
        Assert.Contains(bag[3], two.PutAway);
    }

    [Fact]
    public void Rows_ListEveryKeptKindByNameWithWhatTheBagHolds()
    {
        var home = Home(S(1, 1, 4), S(2, 1, 2), S(3, 1, 50, Box), S(4, 2, 1, Box));
        var keep = KeepList.Empty.With(2, 5).With(1, 3).With(9, 1);

        // Apple shows 6, the bag's 4 and 2 but not the 50 in Box; unnamed kind 9 shows as Item 9,
        // and sorting by name puts it between Apple and Rope.
        var rows = BagKeep.Rows(home, keep);

        Assert.Equal(
            new[] { new KeepRow(1, "Apple", 3, 6), new KeepRow(9, "Item 9", 1, 0), new KeepRow(2, "Rope", 5, 0) },
            rows);
    }

    [Fact]
    public void Plan_TakesUnitsFromTheSmallestStoredStacksFirst()
    {
        var box2 = S(10, 1, 2, Box);
        var shelf4 = S(11, 1, 4, Shelf);
        var candidates = new[] { shelf4, S(12, 1, 9, Bag), S(13, 1, 1, Inventory.FloorOwnerId), S(14, 1, 0, Box), box2 };
        var home = Home(candidates);

        // Only the Box and Shelf stacks qualify, since the bag, floor and empty stacks are
        // skipped: for 5 units the 2-stack goes whole and 3 of the 4 follow, and asking for 50
        // stops at the 6 stored.
        var steps = UnitTake.Plan(home, candidates, 5);

        Assert.Equal(new[] { new UnitStep(box2, 2, Bag), new UnitStep(shelf4, 3, Bag) }, steps);
        Assert.True(steps[0].IsWhole);
        Assert.False(steps[1].IsWhole);
        Assert.Equal(6, UnitTake.Plan(home, candidates, 50).Sum(step => step.Units));
        Assert.Empty(UnitTake.Plan(home, candidates, 0));
        // Skipping the first storage drops the backpack, which leaves nowhere to move to, so
        // nothing is planned.
        Assert.Empty(UnitTake.Plan(home with { Storages = home.Storages.Skip(1).ToList() }, candidates, 3));
    }

    [Fact]
    public void Fill_TopsUpToTheAmountNeverFromDronesOrTheBasket()
    {
        var home = Home(
            S(1, 1, 2), S(2, 1, 9, Drone), S(3, 1, 9, Basket), S(4, 1, 5, Hub), S(5, 1, 1, Box),
            S(6, 2, 9, Basket), S(7, 3, 5, Box), S(8, 3, 4));

        // Apple wants 6 and the bag holds 2, so 4 are owed: Drone and Basket are passed over, the
        // Box single comes first, then 3 of the Hub's 5. Rope lies only in the Basket and Nail's
        // target is already met, so neither moves.
        var steps = UnitTake.Fill(home, KeepList.Empty.With(1, 6).With(2, 1).With(3, 4));

        Assert.Equal(new[] { (5L, 1), (4L, 3) }, steps.Select(step => (step.Stack.ItemId, step.Units)));
        // NoneStored names kind 2, found only in the Basket, and kind 4, found nowhere; Nail is
        // stored in Box, so it is not named.
        Assert.Equal(new[] { 2, 4 }, UnitTake.NoneStored(home, KeepList.Empty.With(2, 1).With(3, 4).With(4, 1)));
    }

    [Fact]
    public void Run_MovesUnitsOneByOneAndWholeStacksAtOnce()
    {
        var whole = S(1, 1, 3, Box);
        var part = S(2, 2, 5, Box);
        var steps = new[] { new UnitStep(whole, 3, Bag), new UnitStep(part, 3, Bag) };
        var singles = 0;
        var wholes = new List<ItemStack>();

        // The whole step calls the first delegate once; the partial step calls the single-unit
        // delegate three times, using the last delegate to find what is left of the stack.
        var taken = UnitTake.Run(
            steps,
            (stack, _) => { wholes.Add(stack); return true; },
            (_, _) => { singles++; return 1; },
            stack => stack with { Count = stack.Count - 1 });

        Assert.Equal(new Dictionary<int, int> { [1] = 3, [2] = 3 }, taken);
        Assert.Equal(new[] { whole }, wholes);
        Assert.Equal(3, singles);
    }

    [Theory]
    // Without Stacking the game moves the whole stack: the count it reports ends the step.
    [InlineData(new[] { 5 }, true, 5)]
    // A refused unit ends the step; one unit had moved.
    [InlineData(new[] { 1, 0 }, true, 1)]
    // The rest of the stack is gone after one unit.
    [InlineData(new[] { 1, 1 }, false, 1)]
    // Nothing moved at all: no entry.
    [InlineData(new[] { 0 }, true, 0)]
    public void Run_UnitStepStopsWhereTheGameStops(int[] answers, bool restFound, int moved)
    {
        var calls = 0;
        // The whole-move delegate throws, so a step of 3 from 9 must go unit by unit, each call
        // reporting the next answer.
        var taken = UnitTake.Run(
            new[] { new UnitStep(S(1, 2, 9, Box), 3, Bag) },
            (_, _) => throw new InvalidOperationException("not a whole step"),
            (_, _) => answers[calls++],
            stack => restFound ? stack : null);

        Assert.Equal(moved, taken.TryGetValue(2, out var units) ? units : 0);
        Assert.Equal(moved > 0, taken.ContainsKey(2));
    }

    [Fact]
    public void Describe_SaysWhatWasKeptTakenAndNotStored()
    {
        var home = Home();
        // KeepSplit takes the put-away list first and the kept list second. The line sums kept
        // stacks per kind, with Rope's 2 and 1 making 3, and an empty kept list gives an empty
        // line.
        var split = new KeepSplit(new[] { S(9, 2, 1) }, new[] { S(1, 2, 2), S(2, 1, 3), S(3, 2, 1) });
        Assert.Equal("Kept in your bag: 3 Apple, 3 Rope.", BagKeep.Describe(split, home));
        Assert.Equal("", BagKeep.Describe(new KeepSplit(split.PutAway, Array.Empty<ItemStack>()), home));

        // Apple is listed before Rope even though Rope was added first, and kinds with none stored
        // follow by name.
        var line = UnitTake.Describe(new UnitReport(new Dictionary<int, int> { [2] = 1, [1] = 3 }, new[] { 3 }), home);
        var none = UnitTake.Describe(new UnitReport(new Dictionary<int, int>(), Array.Empty<int>()), home);

        Assert.Equal("Took 3 Apple, 1 Rope into your bag. None in storage: Nail.", line);
        Assert.Equal("Nothing to move.", none);
    }
}

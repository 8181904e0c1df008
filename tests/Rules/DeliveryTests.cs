/*
 * Rule tests for drone deliveries: absorb, what arrived, the check, placing, retrieves, the report.
 */
using StorageHub.Core;
using Xunit;

namespace StorageHub.Tests.Rules;

/// <summary>
/// Tests Delivery's steps for drone loads: growing a landing group, finding what arrived, deciding
/// when two looks agree, choosing targets, settling retrieves and wording the report. Inputs are
/// built in place, and Home only supplies the storage and item names the report uses.
/// </summary>
public class DeliveryTests
{
    private const long Box = 300, Shelf = 301, Hub = 400, Drone = 500;

    private static readonly Inventory Home = new(
        new[]
        {
            new Storage(Box, "Box", StorageKind.Furniture),
            new Storage(Shelf, "Shelf", StorageKind.Furniture),
            new Storage(Hub, "Hub", StorageKind.Furniture, DroneBay.Hub),
            new Storage(Drone, "Drone", StorageKind.Furniture, DroneBay.Drone),
        },
        Array.Empty<ItemStack>(),
        new Dictionary<int, string> { [1] = "Apple", [2] = "Rope" });

    private static Landing Land(long drone, long? hub) => new(drone, hub, 1, Array.Empty<ItemStack>());

    [Fact]
    public void Absorb_FoldsEveryLandingThatSharesAStorageEvenThroughALaterOne()
    {
        var group = new LandingGroup(new[] { Land(2, null) });
        var a = Land(5, null);
        var b = Land(5, 2);
        var c = Land(9, 7);
        // Group owns 2; a (5) shares nothing at first, c (9 and 7) never does, and b (5 and 2)
        // joins; then a shares 5 with b and joins too, hence the order b, a, while waiting keeps
        // its three entries.
        var waiting = new List<Landing> { a, c, b };

        var (grown, rest) = Delivery.Absorb(group, waiting);

        Assert.Equal(new[] { group.Landings[0], b, a }, grown.Landings);
        Assert.Equal(new[] { c }, rest);
        Assert.Equal(new long[] { 2, 5 }, grown.Owners);
        Assert.Equal(3, waiting.Count);
    }

    [Fact]
    public void Delivered_IsWhatIsNewOrGrewWhole()
    {
        // Stack 1 grew from 3 to 5 and stack 4 is new, so both come back whole; stack 2 is
        // unchanged and stack 3 shrank, so neither is delivered.
        var before = new[] { new ItemStack(1, 1, 3, Hub), new ItemStack(2, 1, 4, Hub), new ItemStack(3, 2, 1, Hub) };
        var after = new[] { new ItemStack(1, 1, 5, Hub), new ItemStack(2, 1, 4, Hub), new ItemStack(3, 2, 0, Hub), new ItemStack(4, 2, 2, Drone) };

        Assert.Equal(new[] { after[0], after[3] }, Delivery.Delivered(before, after));
    }

    [Theory]
    // Two looks that agree, in any order, land.
    [InlineData(new long[] { 1, 2 }, new long[] { 2, 1 }, 1f, "landed")]
    // Looks that differ, or nothing seen yet, wait.
    [InlineData(new long[] { 1 }, new long[] { 1, 2 }, 1f, "wait")]
    [InlineData(new long[0], new long[0], 1f, "wait")]
    // At the limit whatever is seen counts, and nothing seen means nothing landed.
    [InlineData(new long[] { 1 }, new long[] { 1, 2 }, 5f, "landed")]
    [InlineData(new long[] { 1 }, new long[0], 6f, "nothing")]
    public void Check_WaitsUntilTwoLooksAgreeAndGivesUpAtTheLimit(long[] last, long[] now, float waited, string expected)
    {
        static IReadOnlyList<ItemStack> Seen(long[] ids) => ids.Select(id => new ItemStack(id, 1, (int)id, Box)).ToList();

        // The limit here is 5, and a wait of exactly 5 already counts as reaching it.
        var check = Delivery.Check(Seen(last), Seen(now), waited, 5f);

        switch (expected)
        {
            case "landed":
                Assert.Equal(now.Order(), Assert.IsType<DeliveryCheck.Landed>(check).Stacks.Select(stack => stack.ItemId).Order());
                break;
            case "wait":
                Assert.IsType<DeliveryCheck.Wait>(check);
                break;
            default:
                Assert.IsType<DeliveryCheck.NothingLanded>(check);
                break;
        }
    }

    [Fact]
    public void Place_UsesTheFirstTargetThatTakesTheStackOrNone()
    {
        var apple = new ItemStack(1, 1, 3, Drone);
        var rope = new ItemStack(2, 2, 1, Drone);
        var tried = new List<(long, long)>();
        var steps = new[] { new MoveStep(apple, new long[] { Box, Shelf, Hub }), new MoveStep(rope, new long[] { Box }) };

        // Only Shelf accepts, so apple stops at its second target and Hub is never tried, while
        // rope's one target refuses and gives a null placement.
        var placed = Delivery.Place(steps, (stack, target) => { tried.Add((stack.ItemId, target)); return target == Shelf; });

        Assert.Equal(new[] { new Placement(apple, Shelf), new Placement(rope, null) }, placed);
        Assert.Equal(new[] { (1L, Box), (1L, Shelf), (2L, Box) }, tried);
    }

    [Fact]
    public void Retrieves_FinishEmptyAwaitingDronesAndCountSurelyRetrievedOnes()
    {
        var group = new LandingGroup(new[] { Land(7, 3), Land(8, 3), Land(7, null), Land(9, 3) });
        var held = new[] { new ItemStack(1, 1, 1, 8) };

        // Hub 3 links drones 7, 8 and 9; 7 comes back once though it lands twice, 8 still holds a
        // stack and 9 fails the predicate.
        Assert.Equal(new long[] { 7 }, Delivery.RetrievesToFinish(group, held, drone => drone != 9));
        // No held stacks are passed here, so the predicate alone picks 8 and 9.
        Assert.Equal(new long[] { 8, 9 }, Delivery.RetrievesDone(group, drone => drone > 7));
    }

    [Theory]
    [InlineData(0, "Drone delivery: nothing new arrived.")]
    [InlineData(4, "Drone delivery: 5 Apple to Box, 2 Rope to Shelf. Stayed in Drone: 1 Apple.")]
    [InlineData(2, "Drone delivery: no storage takes any of it. Stayed: 3 Apple in Drone, 2 Rope in Hub.")]
    public void Describe_SaysWhatMovedWhereAndWhatStayed(int count, string expected)
    {
        // In case 4 the two Apple stacks sent to Box add up to 5, Rope goes to Shelf and the
        // unplaced Apple stays in Drone; case 2 places nothing, which switches to the other
        // wording and names where each stack stayed.
        var placements = count switch
        {
            0 => Array.Empty<Placement>(),
            2 => new[] { new Placement(new ItemStack(1, 1, 3, Drone), null), new Placement(new ItemStack(2, 2, 2, Hub), null) },
            _ => new[]
            {
                new Placement(new ItemStack(1, 1, 3, Drone), Box), new Placement(new ItemStack(2, 1, 2, Hub), Box),
                new Placement(new ItemStack(3, 2, 2, Drone), Shelf), new Placement(new ItemStack(4, 1, 1, Drone), null),
            },
        };

        Assert.Equal(expected, Delivery.Describe(placements, Home));
    }
}

/*
 * Runs every command shape, fingerprint, view builder and delivery step once over a tiny made-up
 * inventory, and returns the composed texts joined by newlines. Run parses each message behind the
 * prefix the parser is given and throws if any comes back unknown. It then builds the roster
 * print, the rotting and keep rows, the hub view, and each station kind's print and view.
 * Delivered walks a drone landing through absorption, delivery detection, the landing check,
 * placement and its description.
 */
using System.Globalization;

namespace StorageHub.Core;

/// <summary>
/// Everything the mod composes on a frame, run once before it is needed,
/// against sample values, so that the first real use does not pay for the
/// JIT work.
/// </summary>
public static class WarmUp
{
    /// Window messages, in the shapes `PageCommand.Parse` parses — every
    /// command there is.
    private static readonly string[] Messages =
    {
        "take|1|300", "takeOne|1|300", "takeSome|1|300|2", "keepFill",
        "toggle", "putOne|1|300|100", "takeAll|1", "putAway|1", "putAwayBag",
        "putAwayFloor", "keepSet|1|2", "keepRemove|1", "catalog", "station|cooking",
        "station|basket|1", "openStorage|300", "focus|1", "menu|0", "ready",
        "noscript", "close",
    };

    /// <summary>
    /// Owner ids for the sample storages; Drone + 1 below serves as a second drone's id.
    /// </summary>
    private const long Bag = 100, Box = 300, Hub = 400, Drone = 500;

    public static string Run()
    {
        var commands = new List<PageCommand>();
        foreach (var message in Messages) commands.Add(PageCommand.Parse(PageCommand.Prefix + message));
        // Throwing here means a listed message no longer parses into a known command.
        if (commands.Any(command => command is PageCommand.Unknown)) throw new InvalidOperationException("a warm-up message did not parse");
        var distinct = CommandBatch.WithoutRepeatedMoves(commands);

        var inventory = new Inventory(
            new[] { new Storage(Bag, "Bag", StorageKind.Bag, DroneBay.None, false, false), new Storage(Box, "Box", StorageKind.Furniture, DroneBay.None, false, false) },
            new[] { new ItemStack(1, 1, 3, Bag), new ItemStack(2, 1, 2, Box), new ItemStack(3, 2, 1, Box) },
            new Dictionary<int, string> { [1] = "Apple", [2] = "Rope" },
            false);
        // FloorOwnerId matches no storage owner, so this stack lies outside every store.
        var floor = new[] { new ItemStack(4, 1, 1, Inventory.FloorOwnerId) };
        // The positive, negative and small days-left values send different inputs through the hour
        // rounding.
        var daysLeft = new Dictionary<long, float> { [1] = 2.5f, [2] = -1f, [4] = 0.2f };

        var keep = KeepList.Empty.With(1, 2);
        ViewPrint.Of(inventory, floor, daysLeft, keep, true, true, false);

        var reuse = new StackReuse();
        // Begin, Get and End are called in that order as one reuse pass.
        reuse.Begin();
        reuse.Get(1, 1, 3, Bag);
        reuse.End();

        var rows = RottingSoon.Rows(inventory, floor, daysLeft);
        var hub = HubView.Build(inventory, _ => null, rows, new KeepView(true, BagKeep.Rows(inventory, keep)), true);

        var lines = new List<string> { hub, distinct.Count.ToString(CultureInfo.InvariantCulture), Delivered() };
        var wish = new BasketWish(true, false, false, false, new List<int> { 1 }, null);
        // Each station kind gets its print, which is null for kinds not taken by kind alone, and
        // its built view. None has no wire name, so it has no view either.
        foreach (StationKind kind in Enum.GetValues(typeof(StationKind)))
        {
            if (kind == StationKind.None) continue;
            ViewPrint.OfStation(inventory, kind, 1, new List<long> { Bag, Box }, wish, false, false);
            lines.Add(StationView.Build(inventory, kind, StationView.UsableByKind(configId => configId == 1), _ => null, configId => configId == 1, new List<long> { Box }, false));
        }
        return string.Join("\n", lines);
    }

    /// A delivery from landing to placement: the absorbed group, the
    /// delivered stacks, the landing check, the plan and its description.
    private static string Delivered()
    {
        var hubFront = new[] { new ItemStack(5, 2, 1, Hub) };
        var group = new LandingGroup(new[] { new Landing(Drone, Hub, 1, hubFront) });
        // A second landing on the same hub with the same front stacks is absorbed into the first
        // group. Only the group of the returned pair is used.
        var absorbed = Delivery.Absorb(group, new[] { new Landing(Drone + 1, Hub, 1, hubFront) }).Group;
        var boxed = new ItemStack(6, 1, 2, Hub);
        var pitched = new ItemStack(7, 2, 1, Drone);
        var after = new[] { new ItemStack(5, 2, 1, Hub), boxed, pitched };
        var delivered = Delivery.Delivered(absorbed.Before, after);
        // The first check, against no earlier stacks, is run only for its path. The second
        // compares the delivered stacks with themselves and must report Landed, or the warm-up
        // throws.
        Delivery.Check(Array.Empty<ItemStack>(), delivered, 0.5f, 5);
        if (Delivery.Check(delivered, delivered, 1, 5) is not DeliveryCheck.Landed) throw new InvalidOperationException("the warm-up delivery did not land");

        var warmInventory = new Inventory(
            new[] { new Storage(Bag, "Bag", StorageKind.Bag, DroneBay.None, false, false), new Storage(Box, "Box", StorageKind.Furniture, DroneBay.None, false, false), new Storage(Hub, "Drone Hub", StorageKind.Furniture, DroneBay.Hub, false, false), new Storage(Drone, "Drone", StorageKind.Furniture, DroneBay.Drone, false, false) },
            after,
            new Dictionary<int, string> { [1] = "Apple", [2] = "Rope" },
            false);
        // Only config id 1 in the box gets a rank, and placement accepts only the box as a target.
        var facts = new PutFacts(
            (stack, storage) => storage.OwnerId == Box && stack.ConfigId == 1 ? new PutRank(1, 1) : null,
            (_, _) => null);
        var placements = Delivery.Place(Delivery.Plan(warmInventory, delivered, absorbed.Owners, facts, true), (_, target) => target == Box);
        Delivery.RetrievesToFinish(absorbed, after, _ => true);
        Delivery.RetrievesDone(absorbed, _ => true);
        return Delivery.Describe(placements, warmInventory);
    }
}

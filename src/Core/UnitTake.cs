/*
 * Plans how to move a chosen number of units of an item from storage stacks into the bag, with
 * each step taking units from one stack. It also plans top-ups for a keep list. Fill and
 * NoneStored build on Plan, Stored and Held. Run carries the steps out through move functions the
 * caller supplies and tallies the units moved per config id. Describe turns that tally into text.
 * Nothing here changes the inventory itself.
 */
namespace StorageHub.Core;

/// <summary>
/// What it takes to give a minion a certain number of one thing. This may
/// touch several stacks: the units are taken from as many stored stacks of the
/// item as it takes to reach the count.
///
/// The planning and the showing are pure. Carrying a step out is the caller's,
/// and `Run` folds the hand-back in.
/// </summary>
public static class UnitTake
{
    /// Steps that take `count` units of the planned item from the stored
    /// stacks, the smallest stacks first.
    public static IReadOnlyList<UnitStep> Plan(Inventory inventory, IEnumerable<ItemStack> candidates, int count)
    {
        // No bag means no owner to move units to, so nothing is planned. A zero or negative count,
        // which Fill produces for items already at their amount, also yields no steps.
        if (inventory.Bag is not { } bag || count <= 0)
            return Array.Empty<UnitStep>();

        var steps = new List<UnitStep>();
        var remaining = count;

        // Only stacks that sit in a store count.
        foreach (var stack in Stored(inventory, candidates).OrderBy(stack => stack.Count).ThenBy(stack => stack.ItemId))
        {
            if (remaining <= 0) break;
            // For 5 units from stacks of 2 and 4, the steps take 2 and then 3. Equal counts fall
            // back to item id, so the same inventory always gives the same plan.
            var units = Math.Min(remaining, stack.Count);
            steps.Add(new UnitStep(stack, units, bag.OwnerId));
            remaining -= units;
        }
        // If the stores hold fewer units than asked, the steps take everything they hold and the
        // shortfall is left unplanned.
        return steps;
    }

    /// Steps that bring every kept item in the bag up to its amount.
    public static IReadOnlyList<UnitStep> Fill(Inventory inventory, KeepList keep)
    {
        long? bagOwner = inventory.Bag?.OwnerId;
        return keep.Amounts
            .OrderBy(entry => entry.Key)
            .SelectMany(entry => Plan(inventory, FillSources(inventory, entry.Key), entry.Value - Held(inventory, entry.Key, bagOwner)))
            .ToList();
    }

    /// The kept items the bag is short of that no store holds: the minion
    /// cannot fetch them.
    public static IReadOnlyList<int> NoneStored(Inventory inventory, KeepList keep)
    {
        long? bagOwner = inventory.Bag?.OwnerId;
        return keep.Amounts
            .Where(entry => entry.Value > Held(inventory, entry.Key, bagOwner))
            .Where(entry => !Stored(inventory, FillSources(inventory, entry.Key)).Any())
            .Select(entry => entry.Key)
            .OrderBy(configId => configId)
            .ToList();
    }

    /// `moveWhole(stack, target)` moves the whole stack and tells whether it
    /// did. `moveOne(stack, target)` moves units and returns how many it
    /// moved. `rest(stack)` finds the rest of the stack after a move, or
    /// `null` to stop. Returns the units moved by this call, per item id.
    public static IReadOnlyDictionary<int, int> Run(
        IEnumerable<UnitStep> steps,
        Func<ItemStack, long, bool> moveWhole,
        Func<ItemStack, long, int> moveOne,
        Func<ItemStack, ItemStack?> rest)
    {
        var taken = new Dictionary<int, int>();
        foreach (var step in steps)
        {
            var moved = step.IsWhole
                ? (moveWhole(step.Stack, step.Target) ? step.Stack.Count : 0)
                : MoveUnits(step, moveOne, rest);
            // A step that moved nothing leaves no entry, so an item missing from the result was
            // not moved at all. Steps for the same config id add up.
            if (moved <= 0) continue;
            taken[step.Stack.ConfigId] = (taken.TryGetValue(step.Stack.ConfigId, out var units) ? units : 0) + moved;
        }
        return taken;
    }

    /// What was taken, by name, followed by the kept items no store holds.
    public static string Describe(UnitReport report, Inventory inventory)
    {
        var chinese = inventory.IsChinese;
        var took = report.Taken
            .Select(entry => new { Name = inventory.ItemName(entry.Key), entry.Value })
            .OrderBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
            .Select(entry => Texts.Units.Say(chinese, entry.Value, entry.Name))
            .ToList();

        var line = took.Count == 0 ? Texts.NothingToMove.Pick(chinese) : Texts.Took.Say(chinese, Texts.List(chinese, took, 5));
        if (report.NoneStored.Count == 0) return line;

        // Kept items that no store holds are sorted the same case-insensitive way and then added
        // as a second sentence after the line about what was taken.
        var names = report.NoneStored.Select(inventory.ItemName).OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();
        return Texts.Sentences(chinese, line, Texts.NoneStored.Say(chinese, Texts.List(chinese, names, 5)));
    }

    private static int MoveUnits(UnitStep step, Func<ItemStack, long, int> moveOne, Func<ItemStack, ItemStack?> rest)
    {
        var moved = 0;
        ItemStack? stack = step.Stack;
        // Units move one at a time. After each single unit, rest finds what remains of the stack
        // for the next move. This goes on until the step's count is reached, a move fails or rest
        // returns null.
        while (moved < step.Units)
        {
            var amount = moveOne(stack, step.Target);
            if (amount <= 0) break;
            // A move that reports more than one unit ends the step at once, adding that count to
            // what has moved so far.
            if (amount > 1) return moved + amount;
            moved += amount;
            if (moved >= step.Units) break;
            stack = rest(stack);
            if (stack == null) break;
        }
        return moved;
    }

    /// The stacks of the item that sit outside drones and baskets.
    private static IEnumerable<ItemStack> FillSources(Inventory inventory, int configId)
    {
        var dronesAndBaskets = inventory.Storages
            .Where(storage => storage.Bay == DroneBay.Drone || storage.Kind == StorageKind.Basket)
            .Select(storage => storage.OwnerId)
            .ToHashSet();
        return inventory.Stacks.Where(stack => stack.ConfigId == configId && !dronesAndBaskets.Contains(stack.OwnerId));
    }

    /// The stacks with units in them that sit in a store other than a bag.
    private static IEnumerable<ItemStack> Stored(Inventory inventory, IEnumerable<ItemStack> stacks)
    {
        var stores = inventory.Storages.Where(storage => storage.Kind != StorageKind.Bag)
            .Select(storage => storage.OwnerId)
            .ToHashSet();
        // A stack whose owner is a bag, or matches no listed storage, is never counted as stored.
        return stacks.Where(stack => stack.Count > 0 && stores.Contains(stack.OwnerId));
    }

    /// <summary>
    /// With no bag, the bag holds nothing, so Fill asks for the full amount.
    /// </summary>
    private static int Held(Inventory inventory, int configId, long? bagOwner)
        => bagOwner is not { } owner ? 0
            : inventory.Stacks.Where(stack => stack.OwnerId == owner && stack.ConfigId == configId).Sum(stack => stack.Count);
}

/*
 * Splits a bag's stacks into those it keeps and those sent to overflow, using a target for each
 * kind, and builds the rows and the summary line the keep-list shows. Split groups the stacks by
 * ConfigId and asks KeepOf for each kind, which picks whole stacks by size and then by how long
 * they last. Rows and Describe only read the inventory and the split, so none of these methods
 * changes any state.
 */
namespace StorageHub.Core;

using System.Linq;

/// <summary>
/// The keep-N planner, pure. For each kind in the bag with a target N, whole stacks are kept
/// until at least N units of that kind are kept, and the rest go to the overflow. Nothing
/// moves if the bag has fewer than N — keep-N does not pull from overflow or buy; it only
/// stops the bag filling up with a kind.
/// </summary>
public static class BagKeep
{
    public static KeepSplit Split(
        IEnumerable<ItemStack> bagStacks,
        KeepList keep,
        IReadOnlyDictionary<long, float> daysLeft)
    {
        // The input is read into a list once, so the grouping and both filters below see the same
        // stacks.
        var bag = bagStacks.ToList();
        var kept = new HashSet<ItemStack>();

        foreach (var kind in bag.GroupBy(stack => stack.ConfigId))
        {
            // A target of zero or less keeps nothing, so every stack of that kind goes to the
            // overflow.
            kept.UnionWith(KeepOf(kind, keep.AmountOf(kind.Key), daysLeft));
        }

        // Both lists keep the bag's order. The overflow comes first and the kept stacks second.
        return new KeepSplit(
            bag.Where(stack => !kept.Contains(stack)).ToList(),
            bag.Where(kept.Contains).ToList());
    }

    /// <summary>
    /// Builds the keep-list's rows: one row per configured kind, in the names the backpack
    /// shows, with what is already in the bag. Every kind comes even when none is held, so a
    /// target set before the kind ever arrives still shows.
    /// </summary>
    public static IReadOnlyList<KeepRow> Rows(Inventory inventory, KeepList keep)
    {
        var bagOwner = inventory.Bag?.OwnerId;
        // Only stacks owned by the bag count as held, and a kind with none of them reads 0 below.
        var held = inventory.Stacks
            .Where(stack => stack.OwnerId == bagOwner)
            .GroupBy(stack => stack.ConfigId)
            .ToDictionary(kind => kind.Key, kind => kind.Sum(stack => stack.Count));

        return keep.Amounts
            .Select(entry => new KeepRow(
                entry.Key,
                inventory.ItemName(entry.Key),
                entry.Value,
                held.TryGetValue(entry.Key, out var count) ? count : 0))
            .OrderBy(row => row.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(row => row.ConfigId)
            .ToList();
    }

    /// <summary>
    /// The line saying what the bag keeps. Empty when there is nothing to say.
    /// </summary>
    public static string Describe(KeepSplit split, Inventory inventory)
    {
        if (split.Kept.Count == 0)
        {
            return "";
        }

        var kinds = split.Kept
            .GroupBy(stack => stack.ConfigId)
            .Select(kind => (
                Name: inventory.ItemName(kind.Key),
                Count: kind.Sum(stack => stack.Count)))
            .OrderBy(kind => kind.Name, StringComparer.OrdinalIgnoreCase)
            .Select(kind => Texts.Units.Say(inventory.IsChinese, kind.Count, kind.Name))
            .ToList();

        return Texts.KeptInBag.Say(
            inventory.IsChinese,
            Texts.List(inventory.IsChinese, kinds, kinds.Count));
    }

    /// <summary>
    /// Whole stacks of one kind until the target is met: the smallest stack that covers what is
    /// still owed, or else the largest stack left. Stacks are ranked by size, then by how long
    /// they last, then by item id.
    /// </summary>
    static IEnumerable<ItemStack> KeepOf(
        IEnumerable<ItemStack> kind,
        int amount,
        IReadOnlyDictionary<long, float> daysLeft)
    {
        var left = kind
            .OrderByDescending(stack => stack.Count)
            .ThenByDescending(stack => DaysLeftOf(stack, daysLeft))
            .ThenBy(stack => stack.ItemId)
            .ToList();
        // Example with target 6 and stacks of 4, 3 and 2: no stack covers 6, so the 4 is taken and
        // 2 is still owed. The 2 is the smallest stack that covers that, so 6 units are kept and
        // the 3 goes to overflow.
        var owed = amount;

        while (owed > 0 && left.Count > 0)
        {
            // OrderBy is stable, so among stacks of equal size the ranking above decides: longer
            // lasting first, then lower item id.
            var whole = left
                .Where(stack => stack.Count >= owed)
                .OrderBy(stack => stack.Count)
                .FirstOrDefault();
            var next = whole ?? left[0];

            yield return next;
            left.Remove(next);
            // owed goes negative when a stack overshoots, and that ends the loop.
            owed -= next.Count;
        }
    }

    /// <summary>
    /// No reading of how long the item lasts is the same as not spoiling at all.
    /// </summary>
    static float DaysLeftOf(ItemStack stack, IReadOnlyDictionary<long, float> daysLeft) =>
        daysLeft.TryGetValue(stack.ItemId, out var days) && days >= 0
            ? days
            : Freshness.NeverSpoils;
}

/*
 * Folds storages, stacks, floor stacks, days left, keep amounts, names and flags into one 64-bit
 * value. Each piece goes through Add, which multiplies the running value by 31, adds the piece and
 * scrambles the sum. Lists are folded in order and closed with their length. Dictionaries are
 * summed first, so their enumeration order cannot change the result. Of covers the roster page and
 * OfStation covers the station page, and both share the storage and name folding.
 */
namespace StorageHub.Core;

/// <summary>
/// Everything the roster view is composed from, folded into one number: the
/// poll keeps the page on screen while it is unchanged, and composes the new
/// one when it is not. A collision is a changed view kept on screen, caught by
/// the next change. Order-sensitive, because both lists are in the order they
/// are shown.
/// </summary>
public static class ViewPrint
{
    /// The storages, the stacks in them and on the floor, the kept amounts,
    /// the item names and the settings.
    public static long Of(Inventory inventory, IReadOnlyList<ItemStack> floor, IReadOnlyDictionary<long, float> daysLeft, KeepList keep, bool isKeepOn, bool canSplit, bool hasIcons)
    {
        var print = AddStorages(0, inventory.Storages);
        print = AddStacks(print, inventory.Stacks, daysLeft);
        print = AddStacks(print, floor, daysLeft);
        ulong kept = 0;
        foreach (var entry in keep.Amounts)
            kept += Scramble((ulong)(uint)entry.Key << 32 | (uint)entry.Value);
        print = AddNames(print, inventory.ItemNames);
        print = Add(print, kept);
        print = Add(print, (ulong)keep.Amounts.Count);

        // There is one bit per setting: Chinese 8, keep on 4, split 2, icons 1. So keep on with
        // icons gives 5.
        var settings = (inventory.IsChinese ? 8 : 0) | (isKeepOn ? 4 : 0) | (canSplit ? 2 : 0) | (hasIcons ? 1 : 0);
        return (long)Add(print, (ulong)settings);
    }

    /// `null` for a kind the station view does not take by kind alone.
    public static long? OfStation(Inventory inventory, StationKind kind, long table, IReadOnlyList<long> tabs, BasketWish? wish, bool isAway, bool hasIcons)
    {
        if (!StationView.TakesByKindOnly(kind)) return null;
        ulong print = Add(0, (ulong)kind);
        print = Add(print, (ulong)table);
        print = AddStorages(print, inventory.Storages);
        // Unlike the roster print, station stacks fold in no days left.
        for (var step = 0; step < inventory.Stacks.Count; step++)
        {
            var stack = inventory.Stacks[step];
            print = Add(print, (ulong)stack.ItemId);
            print = Add(print, (ulong)(uint)stack.ConfigId << 32 | (uint)stack.Count);
            print = Add(print, (ulong)stack.OwnerId);
        }
        print = Add(print, (ulong)inventory.Stacks.Count);
        print = AddNames(print, inventory.ItemNames);
        // A missing tab list or wish folds in ulong.MaxValue. An empty one ends with a count of 0
        // instead, so the two stay apart.
        if (tabs == null)
            print = Add(print, ulong.MaxValue);
        else
        {
            for (var step = 0; step < tabs.Count; step++) print = Add(print, (ulong)tabs[step]);
            print = Add(print, (ulong)tabs.Count);
        }

        if (wish == null)
            print = Add(print, ulong.MaxValue);
        else
        {
            ulong wanted = 0;
            foreach (var category in wish.Categories) wanted += Scramble((uint)category);
            print = Add(print, wanted);
            print = Add(print, (ulong)wish.Categories.Count);
            print = Add(print, wish.CrisisCategory is { } crisis ? (uint)crisis : ulong.MaxValue);
            print = Add(print, (ulong)((wish.IsActive ? 8 : 0) | (wish.IsPending ? 4 : 0) | (wish.IsAway ? 2 : 0) | (wish.IsDying ? 1 : 0)));
        }
        return (long)Add(print, (ulong)((inventory.IsChinese ? 4 : 0) | (isAway ? 2 : 0) | (hasIcons ? 1 : 0)));
    }

    private static ulong AddStorages(ulong print, IReadOnlyList<Storage> storages)
    {
        for (var step = 0; step < storages.Count; step++)
        {
            var storage = storages[step];
            print = Add(print, (ulong)storage.OwnerId);
            print = Add(print, Text(storage.Name));
            // The kind is shifted up 8 bits and the bay up 4, with the two flags in the lowest
            // bits.
            print = Add(print, (ulong)((int)storage.Kind << 8 | (int)storage.Bay << 4 | (storage.IsMaterialRack ? 2 : 0) | (storage.IsRobotPutOff ? 1 : 0)));
        }
        return Add(print, (ulong)storages.Count);
    }

    /// Order is not counted: the pairs are summed first.
    private static ulong AddNames(ulong print, IReadOnlyDictionary<int, string> itemNames)
    {
        ulong names = 0;
        foreach (var entry in itemNames)
            names += Scramble((ulong)(uint)entry.Key << 32 ^ Text(entry.Value));
        print = Add(print, names);
        return Add(print, (ulong)itemNames.Count);
    }

    private static ulong AddStacks(ulong print, IReadOnlyList<ItemStack> stacks, IReadOnlyDictionary<long, float> daysLeft)
    {
        for (var step = 0; step < stacks.Count; step++)
        {
            var stack = stacks[step];
            print = Add(print, (ulong)stack.ItemId);
            print = Add(print, (ulong)(uint)stack.ConfigId << 32 | (uint)stack.Count);
            print = Add(print, (ulong)stack.OwnerId);
            // The days left, in the view's own hour rounding.
            var hourKey = daysLeft.TryGetValue(stack.ItemId, out var value) ? RottingSoon.HourKey(value) : RottingSoon.HourKey(float.NaN);
            print = Add(print, (uint)hourKey);
        }
        return Add(print, (ulong)stacks.Count);
    }

    private static ulong Add(ulong print, ulong value) => Scramble((print * 31) + value);

    /// <summary>
    /// A null name hashes like an empty one. String hashes stay the same within one process run,
    /// and prints are only compared within a run.
    /// </summary>
    private static ulong Text(string? text) => (uint)(text ?? "").GetHashCode();

    /// Spreads low bits across the word, so that the small differences of
    /// food's hour-rounded days and of kept amounts reach the low ones.
    /// The mixing finalizer of SplitMix64.
    private static ulong Scramble(ulong value)
    {
        value ^= value >> 30;
        value *= 13787848793156543929;
        value ^= value >> 27;
        value *= 10723151780598845931;
        value ^= value >> 31;
        return value;
    }
}

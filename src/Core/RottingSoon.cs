/*
 * Lists stacks about to spoil, from the inventory and the floor, and words how long each has. Rows
 * keeps stacks whose days left are in the spoiling range and buckets them by whole hours. It sums
 * counts per item, Storage and hour, then sorts nearest first, then by name, place and owner id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace StorageHub.Core;

/// <summary>One group of stacks about to spoil, and where it is.</summary>
public sealed record RotRow(int ConfigId, string Name, int Count, long OwnerId, string Where, int HoursLeft,
    bool IsChinese = false)
{
    public string Label => RottingSoon.Label(HoursLeft, IsChinese);

    /// <summary>
    /// Both the zero bucket (under an hour) and the -1 bucket (spoiled) are urgent.
    /// </summary>
    public bool IsUrgent => HoursLeft < 1;
}

/// <summary>
/// The stacks about to spoil and where they are.
/// </summary>
public static class RottingSoon
{
    /// <summary>
    /// About to spoil, nearest first.
    ///
    /// Stacks are grouped by item, Storage and hours left. <paramref name="daysLeft" /> is keyed by
    /// ItemId, and a stack without an entry is left out.
    /// </summary>
    public static IReadOnlyList<RotRow> Rows(
        Inventory inventory, IEnumerable<ItemStack> floor,
        IReadOnlyDictionary<long, float> daysLeft) =>
        inventory.Stacks.Concat(floor)
            .Where(stack => daysLeft.TryGetValue(stack.ItemId, out var left) && Spoils(left))
            .GroupBy(stack => (stack.ConfigId, stack.OwnerId, HoursLeft:
                HoursLeft(daysLeft[stack.ItemId])))
            .Select(group => new RotRow(group.Key.ConfigId, inventory.ItemName(group.Key.ConfigId),
                group.Sum(stack => stack.Count), group.Key.OwnerId, inventory.StorageName(group.Key.OwnerId),
                group.Key.HoursLeft, inventory.IsChinese))
            .OrderBy(row => row.HoursLeft).ThenBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(row => row.Where, StringComparer.CurrentCultureIgnoreCase).ThenBy(row => row.OwnerId)
            .ToList();

    /// <summary>What <see cref="RotRow.Label" /> says.</summary>
    public static string Label(int hoursLeft, bool isChinese = false)
    {
        // -1 is the bucket HoursLeft gives for exactly zero days left.
        if (hoursLeft < 0)
        {
            return Texts.Spoiled.Pick(isChinese);
        }
        if (hoursLeft == 0)
        {
            return Texts.UnderAnHour.Pick(isChinese);
        }
        // For 50 hours this gives 2 days and 2 hours, and for 5 hours days is 0, so only the hours
        // are said.
        var days = hoursLeft / 24;
        var hours = hoursLeft % 24;
        return days != 0 ? Texts.DaysLeft.Say(isChinese, days, hours)
                         : Texts.HoursLeft.Say(isChinese, hours);
    }

    /// <summary>
    /// The hour bucket of a freshness, or <see cref="int.MinValue" /> when it does not spoil.
    /// </summary>
    public static int HourKey(float daysLeft) => Spoils(daysLeft) ? HoursLeft(daysLeft) : int.MinValue;

    /// <remarks>NeverSpoils is the no-spoil marker, not a number of days.</remarks>
    private static bool Spoils(float daysLeft) => daysLeft is >= 0 and < Freshness.NeverSpoils && !float.IsNaN(daysLeft);

    /// <summary>
    /// Floors to whole hours, so 1.5 days gives 36 and 0.01 days gives 0. Zero gives -1, and since
    /// Spoils drops negatives first, -1 comes only from exactly zero.
    /// </summary>
    private static int HoursLeft(float daysLeft) => daysLeft <= 0 ? -1 : (int)Math.Floor(daysLeft * 24);
}

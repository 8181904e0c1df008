/*
 * Rule tests for ItemSearch.Find: every word must match; rows list storages in order.
 */
using StorageHub.Core;
using Xunit;

namespace StorageHub.Tests.Rules;

/// <summary>
/// Checks ItemSearch.Find over a small home where several item names contain apple. Words match
/// without case and all of them must appear, rows come sorted by name, and a kind stored only on
/// the floor yields no row.
/// </summary>
public class ItemSearchTests
{
    private static readonly Storage Bag = new(100, "Backpack", StorageKind.Bag);
    private static readonly Storage Box = new(300, "Box", StorageKind.Furniture);

    private static readonly Inventory Home = new(
        new[] { Bag, Box },
        new[]
        {
            new ItemStack(1, 1, 3, Box.OwnerId), new ItemStack(2, 1, 2, Bag.OwnerId), new ItemStack(3, 1, 4, Box.OwnerId),
            new ItemStack(4, 2, 1, Box.OwnerId), new ItemStack(5, 3, 7, Inventory.FloorOwnerId),
            new ItemStack(6, 4, 1, Bag.OwnerId),
        },
        new Dictionary<int, string> { [1] = "Red apple", [2] = "rope", [3] = "Apple core", [4] = "Green Apple" });

    /// <summary>
    /// An empty query matches all three kinds held in the bag or box, in the name order Green
    /// Apple, Red apple, rope.
    /// </summary>
    [Theory]
    [InlineData("", new[] { 4, 1, 2 })]
    [InlineData("  apple ", new[] { 4, 1 })]
    [InlineData("APPLE red", new[] { 1 })]
    [InlineData("core", new int[0])]
    public void Find_MatchesEveryWordAndSortsByName(string query, int[] configIds)
    {
        Assert.Equal(configIds, ItemSearch.Find(Home, query).Select(row => row.ConfigId));
    }
}

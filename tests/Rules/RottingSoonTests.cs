/*
 * Rule tests for Freshness and RottingSoon: days left, hour buckets, labels.
 */
using StorageHub.Core;
using Xunit;

namespace StorageHub.Tests.Rules;

public class RottingSoonTests
{
    /// <summary>
    /// Each case starts at hour 100 with 48 hours left. At hour 124 the expected answer is 2 days
    /// at a scale of 2 and 1 day at a scale of 0. At hour 200 the 48 hours are used up, so the
    /// answer floors to 0, and a life of 0 gives NeverSpoils.
    /// </summary>
    [Theory]
    [InlineData(1, 100f, 48f, 2f, 124f, 2f)]
    [InlineData(1, 100f, 48f, 0f, 124f, 1f)]
    [InlineData(1, 100f, 48f, 1f, 200f, 0f)]
    [InlineData(0, 100f, 48f, 1f, 124f, Freshness.NeverSpoils)]
    public void DaysLeft_ScalesHoursLeftAndFloorsAtZero(int life, float start, float left, float scale, float now, float days)
    {
        Assert.Equal(days, Freshness.DaysLeft(life, start, left, scale, now));
    }

    [Fact]
    public void Rows_BucketSpoilingStacksByWholeHoursSoonestFirst()
    {
        var home = new Inventory(
            new[] { new Storage(100, "Backpack", StorageKind.Bag), new Storage(300, "Fridge", StorageKind.Furniture) },
            new[]
            {
                new ItemStack(1, 1, 20, 300), new ItemStack(2, 1, 5, 300), new ItemStack(3, 1, 3, 100),
                new ItemStack(4, 2, 1, 300), new ItemStack(5, 2, 1, 300), new ItemStack(6, 2, 1, 300),
                new ItemStack(7, 2, 1, 300), new ItemStack(8, 1, 9, 300),
            },
            new Dictionary<int, string> { [1] = "Apple", [2] = "Bread" });
        var floor = new[] { new ItemStack(9, 1, 1, Inventory.FloorOwnerId) };
        // Stacks 1 and 2 hold 2.17 and 2.18 days, that is 52.08 and 52.32 hours, so both fall in
        // hour 52 and share one Fridge row of 20 + 5 = 25. 1.5 days gives hour 36, 0.01 days gives
        // hour 0, and the floor stack's 0 days gives -1.
        var days = new Dictionary<long, float>
        {
            [1] = 2.17f, [2] = 2.18f, [3] = 0.01f, [4] = Freshness.NeverSpoils, [5] = -0.5f, [6] = float.NaN,
            [8] = 1.5f, [9] = 0f,
        };

        var rows = RottingSoon.Rows(home, floor, days);

        // No Bread row is expected, because its stacks are NeverSpoils, negative, NaN or missing
        // from the days map.
        Assert.Equal(
            new[]
            {
                new RotRow(1, "Apple", 1, Inventory.FloorOwnerId, "Floor", -1),
                new RotRow(1, "Apple", 3, 100, "Backpack", 0),
                new RotRow(1, "Apple", 9, 300, "Fridge", 36),
                new RotRow(1, "Apple", 25, 300, "Fridge", 52),
            },
            rows);
        // Only the rows at -1 and 0 hours are expected to be urgent.
        Assert.Equal(new[] { true, true, false, false }, rows.Select(row => row.IsUrgent));
    }

    /// <summary>
    /// 52 hours reads as 2d 4h because 52 = 2 × 24 + 4.
    /// </summary>
    [Theory]
    [InlineData(-1, false, "spoiled")]
    [InlineData(0, false, "under 1h")]
    [InlineData(5, false, "5h")]
    [InlineData(52, false, "2d 4h")]
    [InlineData(52, true, "2 天 4 小时")]
    public void Label_WordsTheHoursLeft(int hours, bool chinese, string label)
    {
        Assert.Equal(label, RottingSoon.Label(hours, chinese));
    }
}

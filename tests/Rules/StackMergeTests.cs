/*
 * Rule tests for StackMerge: who takes part, pour order, the one-hour window, the run's knobs.
 */
using StorageHub.Core;
using Xunit;

namespace StorageHub.Tests.Rules;

public class StackMergeTests
{
    private const string Plain = "burn=5|weight=2";

    private static readonly StackFreshness Lasting = new(0, 0, 0f, 1f, 0, 0);

    private static StackFreshness Spoils(int start, int left, float scale = 1f, int uses = 0, int maxUses = 0)
        => new(start, left, 0f, scale, uses, maxUses);

    private static MergeStack Food(long id, int count, int cap = 10, StackFreshness? fresh = null, string traits = Plain,
        bool mould = false, int cfg = 1)
        => new(id, cfg, count, cap, fresh ?? Lasting, traits, fresh is null, mould);

    [Fact]
    public void Plan_PoursTheEmptiestIntoTheFullestAndNeverBack()
    {
        var steps = StackMerge.Plan(new[] { Food(1, 5), Food(2, 3), Food(3, 8) }, 100f);

        Assert.Equal(
            new[] { new MergeStep(2, 3, 1, 2, 3, 8, 10), new MergeStep(2, 1, 1, 1, 1, 5, 10) },
            steps);
        // Room is measured against the smaller cap.
        Assert.Equal(
            new MergeStep(2, 1, 1, 1, 3, 4, 5),
            StackMerge.Plan(new[] { Food(1, 4, cap: 5), Food(2, 3, cap: 20) }, 100f).Single());
    }

    [Fact]
    public void Plan_LeavesOutMouldFullSingleAndEmptyStacksAndOtherKinds()
    {
        var stacks = new[]
        {
            Food(1, 4, mould: true), Food(2, 10), Food(3, 1, cap: 1), Food(4, 0), Food(5, 3),
            Food(6, 2, traits: "burn=5|weight=3"), Food(7, 2, cfg: 2),
        };

        Assert.Empty(StackMerge.Plan(stacks, 100f));
        Assert.Equal(new MergeStep(5, 8, 1, 3, 3, 4, 10), StackMerge.Plan(stacks.Append(Food(8, 4)).ToList(), 100f).Single());
    }

    [Theory]
    // Shelf hours within the hour merge, further apart they do not.
    [InlineData(100, 24, 1f, 100, 25, 1f, true)]
    [InlineData(100, 24, 1f, 100, 26, 1f, false)]
    // Hours left times the decay rate: 10 * 0.5 against 4 * 1 is a gap of one.
    [InlineData(100, 10, 0.5f, 100, 4, 1f, true)]
    // A rate of zero or below compares the rates and the absolute expiries.
    [InlineData(100, 24, 0f, 101, 24, 0f, true)]
    [InlineData(100, 24, 0f, 100, 24, 1f, false)]
    [InlineData(100, 24, 0f, 102, 24, 0f, false)]
    public void Plan_MergesOnlyFreshnessWithinAnHour(int startA, int leftA, float scaleA, int startB, int leftB, float scaleB,
        bool merges)
    {
        var stacks = new[] { Food(1, 5, fresh: Spoils(startA, leftA, scaleA)), Food(2, 3, fresh: Spoils(startB, leftB, scaleB)) };

        Assert.Equal(merges, StackMerge.Plan(stacks, 100f).Count == 1);
    }

    [Fact]
    public void Plan_SpoilingStacksNeedAClockAndAllNeedMatchingUses()
    {
        var spoiling = new[] { Food(1, 5, fresh: Spoils(100, 24)), Food(2, 3, fresh: Spoils(100, 24)) };

        Assert.Empty(StackMerge.Plan(spoiling, null));
        Assert.False(MergeRule.CanMerge(Spoils(100, 24), Lasting, 90f, neverSpoils: false));
        Assert.True(MergeRule.CanMerge(Spoils(0, 0, uses: 1, maxUses: 1), Spoils(0, 0), null, neverSpoils: true));
        Assert.False(MergeRule.CanMerge(Spoils(0, 0, uses: 3, maxUses: 5), Spoils(0, 0, uses: 2, maxUses: 5), null, neverSpoils: true));
    }

    [Fact]
    public void Run_MergesThroughTheKnobsAndRemovesAnEmptiedSource()
    {
        var counts = new Counts { [1] = 5, [2] = 3, [3] = 8 };
        var steps = StackMerge.Plan(new[] { Food(1, 5), Food(2, 3), Food(3, 8) }, 100f);

        var report = StackMerge.Run(steps, counts);

        Assert.Equal(2, report.Merged);
        Assert.Null(report.Failure);
        Assert.Equal(new Dictionary<long, int> { [1] = 6, [3] = 10 }, counts.Units);
        Assert.Equal("merged 2 stacks", StackMerge.Describe(report));
    }

    [Fact]
    public void Run_SkipsStaleOrOverfullStepsAndGoesOn()
    {
        var counts = new Counts { [1] = 5, [2] = 4, [3] = 8, [4] = 2, [5] = 6 };
        // The first no longer matches the bag, the second would pass the cap.
        var steps = new[]
        {
            new MergeStep(2, 3, 1, 2, 3, 8, 10), new MergeStep(1, 3, 1, 3, 5, 8, 10), new MergeStep(4, 5, 1, 2, 2, 6, 10),
        };

        var report = StackMerge.Run(steps, counts);

        Assert.Equal(
            new[] { typeof(MergeOutcome.Skipped), typeof(MergeOutcome.Skipped), typeof(MergeOutcome.Merged) },
            report.Outcomes.Select(outcome => outcome.GetType()));
        Assert.Equal(new Dictionary<long, int> { [1] = 5, [2] = 4, [3] = 8, [5] = 8 }, counts.Units);
        Assert.Equal("merged 1 stack, skipped 2 the bag no longer matched", StackMerge.Describe(report));
    }

    [Theory]
    // The raise reports success but does not land.
    [InlineData("increase")]
    // The lowering of a source that keeps units does not land.
    [InlineData("decrease")]
    // The removal of an emptied source does not land.
    [InlineData("remove")]
    public void Run_KnobThatDoesNotLandIsPutBackAndStopsThePass(string lying)
    {
        var counts = new Counts { [1] = 5, [2] = 3, [3] = 4, [4] = 2 };
        counts.Lying = lying;
        var units = lying == "decrease" ? 2 : 3;
        var steps = new[] { new MergeStep(2, 1, 1, units, 3, 5, 10), new MergeStep(4, 3, 1, 2, 2, 4, 10) };

        var report = StackMerge.Run(steps, counts);

        Assert.IsType<MergeOutcome.RolledBack>(Assert.Single(report.Outcomes));
        Assert.Equal(new Dictionary<long, int> { [1] = 5, [2] = 3, [3] = 4, [4] = 2 }, counts.Units);
        Assert.EndsWith(", both stacks put back", StackMerge.Describe(report));
    }

    [Theory]
    // The source turns unreadable: nothing is put back, so the raised target stays raised.
    [InlineData("remove-unreadable", 1, 8)]
    // The raise loses the target: the source is put back, the target cannot be.
    [InlineData("increase-vanish", 2, 3)]
    public void Run_StacksThatCannotBePutBackAreReportedBroken(string lying, long stackId, int after)
    {
        var counts = new Counts { [1] = 5, [2] = 3 };
        counts.Lying = lying;

        var report = StackMerge.Run(new[] { new MergeStep(2, 1, 1, 3, 3, 5, 10) }, counts);

        Assert.IsType<MergeOutcome.Broken>(report.Failure);
        Assert.Equal(after, counts.Units[stackId]);
        Assert.EndsWith(", and putting them back failed", StackMerge.Describe(report));
    }

    /// <summary>
    /// An in-memory IStackCounts. <c>Lying</c> names one knob that answers true without landing
    /// as asked: it does nothing, lands one short, loses the stack or leaves it unreadable.
    /// </summary>
    private sealed class Counts : Dictionary<long, int>, IStackCounts
    {
        public string Lying { get; set; } = "";

        private readonly HashSet<long> _unreadable = new();

        public Dictionary<long, int> Units => new(this);

        public StackRead CountOf(long stackId) =>
            _unreadable.Contains(stackId) ? new StackRead.Unreadable("torn")
            : TryGetValue(stackId, out var units) ? new StackRead.Count(units)
            : new StackRead.Gone();

        public bool TryIncrease(long stackId, int units)
        {
            if (Lying == "increase-vanish")
            {
                Remove(stackId);
            }
            else if (Lying != "increase" && ContainsKey(stackId))
            {
                this[stackId] += units;
            }
            return true;
        }

        public bool TryDecrease(long stackId, int units)
        {
            if (Lying == "decrease" && this[stackId] > units)
            {
                // Lands one short once, then behaves.
                Lying = "";
                this[stackId] -= units - 1;
                return true;
            }
            this[stackId] -= units;
            return true;
        }

        public bool TryRemove(long stackId)
        {
            if (Lying == "remove-unreadable")
            {
                _unreadable.Add(stackId);
            }
            else if (Lying != "remove")
            {
                Remove(stackId);
            }
            return true;
        }
    }
}

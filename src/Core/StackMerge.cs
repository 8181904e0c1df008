/*
 * Plans and performs merges of partly full stacks of the same food, working only through the
 * IStackCounts seam so it can run away from the game. Plan groups stacks into kinds and packs each
 * kind into a list of steps, and each step carries the counts it expects to find. WhyKeptApart
 * replays those steps on plain numbers to explain what stays split. Run then applies the steps in
 * order through RunStep, which rereads the bag, raises the target, lowers or removes the source,
 * and calls Undo on any knob that misses. Describe turns the resulting report into the toast
 * sentence.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace StorageHub.Core;

/// <summary>
/// Merging partial food stacks together.
///
/// <para>
/// Everything in here is a pure plan or a small read-modify-write loop
/// over an <see cref="IStackCounts"/>, so it runs without the game.
/// The seam to the game is one interface: read a stack's size, lower
/// it, raise it, remove it.
/// </para>
/// </summary>
public static class StackMerge
{
    /// <summary>
    /// The merges worth making, in the order to make them.
    ///
    /// <para>
    /// Stacks that touch mold, hold one unit at most, are empty or are
    /// already full take no part. The rest are grouped by (config id,
    /// traits) kind; within a kind the emptiest stacks are poured into
    /// the fullest ones, each up to the smaller of the two caps, as long
    /// as <see cref="MergeRule.CanMerge"/> lets the two freshnesses mix.
    /// </para>
    /// </summary>
    /// <param name="nowHours">
    /// The game's clock now in hours; <c>null</c> when it cannot be
    /// read.
    /// </param>
    public static IReadOnlyList<MergeStep> Plan(
        IReadOnlyList<MergeStack> stacks,
        float? nowHours)
    {
        var steps = new List<MergeStep>();
        // Stacks of one config id with different traits land in different groups and are never
        // planned together; WhyKeptApart groups by config id alone to catch exactly those.
        var kinds = stacks
            .Where(CanTakePart)
            .GroupBy(stack => (stack.ConfigId, stack.Traits));
        foreach (var kind in kinds)
        {
            // Id breaks ties, so two stacks of equal count always sort the same way and the same
            // input always gives the same plan.
            var fullestFirst = kind
                .OrderByDescending(stack => stack.Count)
                .ThenBy(stack => stack.Id)
                .ToList();
            // PlanKind yields lazily, but AddRange drains it at once, so each kind's steps are
            // complete before the next kind starts.
            steps.AddRange(PlanKind(fullestFirst, nowHours));
        }
        return steps;
    }

    /// <summary>
    /// Food kinds whose part stacks stay apart even after the plan, with
    /// why.
    ///
    /// <para>
    /// Stacks are grouped by config id alone; a kind where two or more
    /// stacks are still neither empty nor full once the plan has run is
    /// listed, naming the traits that differ between them.
    /// </para>
    /// </summary>
    public static IReadOnlyList<(int ConfigId, string Traits)> WhyKeptApart(
        IReadOnlyList<MergeStack> stacks,
        IReadOnlyList<MergeStep> steps)
    {
        // Simulate the plan so stacks it fills or empties are not
        // flagged.
        var count = stacks.ToDictionary(
            stack => stack.Id, stack => stack.Count);
        // Every step id must be a key from stacks, and stack ids must be unique, or ToDictionary
        // and these lookups throw.
        foreach (var step in steps)
        {
            count[step.SourceId] -= step.Units;
            count[step.TargetId] += step.Units;
        }
        var flagged = new List<(int, string)>();
        foreach (var kind in stacks.Where(CanTakePart)
                     .GroupBy(stack => stack.ConfigId))
        {
            // Stacks the plan fills to their cap or empties drop out here, so only leftovers that
            // are still partly full count as kept apart.
            var shrinkable = kind
                .Where(stack => count[stack.Id] > 0 &&
                    count[stack.Id] < stack.Cap)
                .ToList();
            if (shrinkable.Count < 2)
            {
                continue;
            }
            var differing = ItemTraits.Differing(
                shrinkable.Select(stack => stack.Traits));
            // When no trait differs, the stacks were kept apart by the freshness rule or by
            // something else, and the fallback wording covers that.
            var what = differing.Count > 0
                ? string.Join(", ", differing) + " differ"
                : "freshness or uses differ";
            // The second item holds the whole sentence, for example "3 part stacks stay apart: "
            // followed by the names of the differing traits.
            flagged.Add(
                (kind.Key,
                 shrinkable.Count + " part stacks stay apart: " + what));
        }
        return flagged;
    }

    /// <summary>
    /// Carry the plan out: both separate knobs, unit counts only.
    ///
    /// <para>
    /// Each step reads both stacks again first and does nothing if
    /// either has moved, then raises the target to its new count and
    /// lowers the source by the same. Only after the target holds its
    /// new count does the source give: a source that would reach zero
    /// is removed through <see cref="IStackCounts.TryRemove"/>, never
    /// turned into a zero-count stack, and whatever the knobs refuse is
    /// read back and put back. The merge stops at the first step that
    /// had to be put back.
    /// </para>
    /// </summary>
    public static MergeReport Run(
        IReadOnlyList<MergeStep> steps,
        IStackCounts counts)
    {
        var outcomes = new List<MergeOutcome>();
        foreach (var step in steps)
        {
            var outcome = RunStep(step, counts);
            outcomes.Add(outcome);
            // A skipped step touched nothing, so the pass goes on; a rolled-back or broken step
            // ends it and is always the last outcome in the report.
            if (outcome is MergeOutcome.RolledBack or
                MergeOutcome.Broken)
            {
                break;
            }
        }
        return new MergeReport(outcomes);
    }

    /// <summary>One sentence about the pass for the player's toast.</summary>
    public static string Describe(MergeReport report)
    {
        // Example: two merges and one skip give "merged 2 stacks, skipped 1 the bag no longer
        // matched".
        string merged = report.Merged == 1
            ? "merged 1 stack"
            : $"merged {report.Merged} stacks";
        int skipped =
            report.Outcomes.Count(o => o is MergeOutcome.Skipped);
        string head = skipped == 0
            ? merged
            : $"{merged}, skipped {skipped} " +
                "the bag no longer matched";
        // Run stops at the first RolledBack or Broken outcome, so at most one exists and Failure
        // finds the one that ended the pass.
        return report.Failure switch
        {
            MergeOutcome.RolledBack rb =>
                head + "; stopped: " + rb.Why +
                ", both stacks put back",
            MergeOutcome.Broken broken =>
                head + "; stopped: " + broken.Why +
                ", and putting them back failed",
            _ => head
        };
    }

    // -- the plan -----------------------------------------------------

    private static bool CanTakePart(MergeStack stack) =>
        !stack.TouchesMold &&
            stack.Cap > 1 &&
            stack.Count > 0 &&
            stack.Count < stack.Cap;

    /// <summary>
    /// One kind's merges, packing until nothing moves.
    ///
    /// <para>
    /// A stack that has taken anything is never a source, and a stack
    /// that has given anything is never a target. Sources are walked
    /// emptiest first, each poured into the fullest targets that still
    /// have room until it is empty or no target is left.
    /// </para>
    /// </summary>
    private static IEnumerable<MergeStep> PlanKind(
        IReadOnlyList<MergeStack> fullestFirst,
        float? nowHours)
    {
        // Counts as this plan leaves them, so a walked source's
        // remainder can fill the next target and the packing runs to
        // its end in one call.
        var count = fullestFirst.ToDictionary(
            stack => stack.Id, stack => stack.Count);
        // gave and took keep each stack to one role within a kind, either source or target and
        // never both, so units are never poured back and forth.
        var gave = new HashSet<long>();
        var took = new HashSet<long>();
        // Reversing the fullest-first list walks sources emptiest first, so the smallest stacks
        // are the ones that disappear.
        foreach (var source in fullestFirst.AsEnumerable().Reverse())
        {
            // A stack that has already received units stays a target and is not poured out.
            if (took.Contains(source.Id))
            {
                continue;
            }
            foreach (var target in fullestFirst)
            {
                // Once the source is fully poured out, the remaining targets are not considered.
                if (count[source.Id] == 0)
                {
                    break;
                }
                // Freshness is checked pair by pair, so one target may refuse a source that the
                // next target accepts.
                if (target.Id == source.Id ||
                    gave.Contains(target.Id) ||
                    !MergeRule.CanMerge(
                        source.Freshness, target.Freshness, nowHours,
                        source.NeverSpoils))
                {
                    continue;
                }
                // Room is measured against the smaller cap of the two stacks, using the target's
                // count as this plan has already left it.
                int want = Math.Min(target.Cap, source.Cap) -
                    count[target.Id];
                if (want <= 0)
                {
                    continue;
                }
                // Example with cap 10 and counts 8, 5 and 3: the 3 gives 2 to the 8 (now 10) and
                // its last 1 to the 5 (now 6); the 8 and the 5 have both taken, so they are
                // skipped as sources and the plan has two steps.
                int units = Math.Min(want, count[source.Id]);
                // The step records the source and target counts from just before this pour, and
                // Run later compares the bag against them to notice changes.
                yield return new MergeStep(
                    source.Id, target.Id, source.ConfigId,
                    units, count[source.Id], count[target.Id], target.Cap);
                // Updating the running counts lets the source's remainder go to the next target
                // and shows later sources how much room each target has left.
                count[source.Id] -= units;
                count[target.Id] += units;
                gave.Add(source.Id);
                took.Add(target.Id);
            }
        }
    }

    // -- the merge ----------------------------------------------------

    private static MergeOutcome RunStep(MergeStep step, IStackCounts counts)
    {
        // Nothing is written when the stacks no longer read as the plan expected or the step is
        // out of range.
        string? stale = WhyStale(step, counts);
        if (stale is not null)
        {
            return new MergeOutcome.Skipped(step, stale);
        }
        // The target is raised before the source gives, so a failure between the two knobs leaves
        // extra units in the bag rather than lost ones. The knob's return value alone is not
        // trusted: the new count is read back.
        if (!counts.TryIncrease(step.TargetId, step.Units) ||
            !Holds(
                counts, step.TargetId, step.TargetBefore + step.Units))
        {
            return Undo(step, counts,
                $"raising stack {step.TargetId} by {step.Units} " +
                "did not land");
        }
        // A source that keeps some units is lowered; a source the step empties is removed, so no
        // zero-count stack is left behind.
        if (!step.EmptiesSource)
        {
            return LowerSource(step, counts);
        }
        return RemoveSource(step, counts);
    }

    /// <summary>Why the step no longer describes the bag, if it does not.</summary>
    private static string? WhyStale(
        MergeStep step, IStackCounts counts)
    {
        var source = counts.CountOf(step.SourceId);
        var target = counts.CountOf(step.TargetId);
        // A Gone or Unreadable read never matches an expected count, so a vanished or unreadable
        // stack also makes the step stale.
        if (!IsCount(source, step.SourceBefore) ||
            !IsCount(target, step.TargetBefore))
        {
            return $"stack {step.SourceId} holds {Show(source)} and " +
                $"{step.TargetId} holds {Show(target)}, the plan " +
                $"expected {step.SourceBefore} and {step.TargetBefore}";
        }
        // Units must be at least one, no more than the source held, and must not push the target
        // past the step's cap; for example, a target at 8 with cap 10 cannot take 3.
        if (step.Units <= 0 ||
            step.Units > step.SourceBefore ||
            step.TargetBefore + step.Units > step.Cap)
        {
            return $"pouring {step.Units} would break a stack limit " +
                $"of {step.Cap}";
        }
        return null;
    }

    private static MergeOutcome RemoveSource(
        MergeStep step, IStackCounts counts)
    {
        // The return value of TryRemove is not used; the read that follows decides whether the
        // removal happened.
        counts.TryRemove(step.SourceId);
        // Anything but Gone, including a zero count or an unreadable read, counts as a removal
        // that did not land.
        if (counts.CountOf(step.SourceId) is not StackRead.Gone)
        {
            return Undo(step, counts,
                $"removing stack {step.SourceId} did not land");
        }
        return new MergeOutcome.Merged(step);
    }

    /// <summary>
    /// The knob that keeps the source around, at exactly what is
    /// left of it.
    /// </summary>
    private static MergeOutcome LowerSource(
        MergeStep step, IStackCounts counts)
    {
        // Example: a source at 5 giving 2 must read exactly 3 afterward.
        int want = step.SourceBefore - step.Units;
        if (!counts.TryDecrease(step.SourceId, step.Units) ||
            !Holds(counts, step.SourceId, want))
        {
            return Undo(step, counts,
                $"lowering stack {step.SourceId} by {step.Units} did " +
                "not land");
        }
        return new MergeOutcome.Merged(step);
    }

    /// <summary>
    /// Put whatever the step moved back the way it was.
    ///
    /// <para>
    /// A source that cannot be read is not touched at all. Otherwise
    /// both stacks are set back to their counts from before the step;
    /// a stack that no longer reads as a count cannot be put back, and
    /// the step is then reported broken. A failed undo is reported,
    /// never retried.
    /// </para>
    /// </summary>
    private static MergeOutcome Undo(
        MergeStep step, IStackCounts counts, string why)
    {
        // When the source is unreadable nothing is reset, so an already raised target stays raised
        // and the report shows both current reads.
        if (counts.CountOf(step.SourceId) is StackRead.Unreadable)
        {
            return Broken(step, counts,
                $"{why}, and stack {step.SourceId} could not be read " +
                "so nothing was put back");
        }
        // The source is reset first. A source that was already removed reads Gone, RestoreTo
        // refuses it, and the outcome is Broken even if the target is reset.
        bool fixedSource = RestoreTo(
            step.SourceId, step.SourceBefore, counts);
        bool fixedTarget = RestoreTo(
            step.TargetId, step.TargetBefore, counts);
        if (fixedSource && fixedTarget)
        {
            return new MergeOutcome.RolledBack(step, why);
        }
        return Broken(step, counts, why);
    }

    /// <summary>
    /// Both stacks are read again so the message shows what the bag actually holds next to the
    /// counts from before the step.
    /// </summary>
    private static MergeOutcome.Broken Broken(
        MergeStep step, IStackCounts counts, string why)
    {
        return new MergeOutcome.Broken(step,
            $"{why}; stack {step.SourceId} now holds " +
            $"{Show(counts.CountOf(step.SourceId))} (was " +
            $"{step.SourceBefore}), stack {step.TargetId} holds " +
            $"{Show(counts.CountOf(step.TargetId))} (was " +
            $"{step.TargetBefore})");
    }

    /// <summary>Move one knob until the stack is at <paramref name="wanted"/>.</summary>
    private static bool RestoreTo(
        long stackId, int wanted, IStackCounts counts)
    {
        // Only a stack that reads as a count can be moved; Gone and Unreadable stacks cannot be
        // brought back through a knob.
        if (counts.CountOf(stackId) is not StackRead.Count now)
        {
            return false;
        }
        // Example: reading 10 when 8 is wanted lowers by 2, reading 6 raises by 2, and reading 8
        // touches nothing.
        int have = now.Units;
        if (have < wanted)
        {
            counts.TryIncrease(stackId, wanted - have);
        }
        else if (have > wanted)
        {
            counts.TryDecrease(stackId, have - wanted);
        }
        // Success is judged by reading the stack again, not by the knob's return value.
        return Holds(counts, stackId, wanted);
    }

    private static bool Holds(
        IStackCounts counts, long stackId, int units) =>
        IsCount(counts.CountOf(stackId), units);

    /// <summary>
    /// Gone never equals zero here; only a Count read with exactly these units matches.
    /// </summary>
    private static bool IsCount(StackRead read, int units) =>
        read is StackRead.Count count && count.Units == units;

    /// <summary>
    /// Counts are shown in invariant culture so the text is the same in every locale; a StackRead
    /// kind other than these three throws.
    /// </summary>
    private static string Show(StackRead read) => read switch
    {
        StackRead.Count count =>
            count.Units.ToString(CultureInfo.InvariantCulture),
        StackRead.Gone => "nothing",
        StackRead.Unreadable unreadable =>
            "unreadable (" + unreadable.Why + ")",
        _ => throw new InvalidOperationException(
            "unknown stack read"),
    };
}

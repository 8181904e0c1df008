/*
 * Decides whether two stacks of one item may be merged. Use counts must match, unless neither
 * stack holds more than one use. Both stacks must spoil or neither. For spoiling stacks, hours to
 * expiry times decay rate must agree within ToleranceHours. If either decay rate is zero or below,
 * the rates must be equal and absolute expiries within the tolerance instead. CanMerge is the
 * entry point.
 */
namespace StorageHub.Core;

/// <summary>
/// When two slots of the same item may be folded into one.
/// <para/>
/// Spoilage is not freshness: what has to match is the <b>shelf life</b> -- the hours a stack
/// has left, scaled by how fast that stack decays.
/// </summary>
public static class MergeRule
{
    /// <summary>
    /// The largest gap, in hours, at which two shelf lives still count as the same.
    /// </summary>
    public const float ToleranceHours = 1.0f;

    /// <summary>Whether an expiry reads as "keeps for ever".</summary>
    public static bool IsNeverSpoiling(int life) => life <= 0;

    /// <summary>
    /// Decides whether two stacks may be folded into one, given the current time in hours.
    /// </summary>
    public static bool CanShareStack(StackFreshness incoming, StackFreshness stack, float nowHours) =>
        HaveSameUses(incoming, stack)
        && incoming.Spoils == stack.Spoils
        && (!incoming.Spoils
            || (incoming.TimeScale <= 0f || stack.TimeScale <= 0f
                ? incoming.TimeScale == stack.TimeScale
                  && Math.Abs(incoming.ExpiresAt - stack.ExpiresAt) <= ToleranceHours
                : Math.Abs(ShelfHoursLeft(incoming, nowHours) - ShelfHoursLeft(stack, nowHours)) <= ToleranceHours));

    /// <summary>
    /// Decides whether two stacks may be folded into one.
    /// <para/>
    /// Stacks that never spoil only need matching uses; all others need a known current time.
    /// </summary>
    public static bool CanMerge(
        StackFreshness source,
        StackFreshness target,
        float? nowHours,
        bool neverSpoils)
    {
        // The caller's flag skips every freshness check, even when TimeLeft is nonzero.
        if (neverSpoils)
        {
            // UseTimes 1/Max 1 merges with 0/0, but 3/5 does not merge with 2/5.
            return HaveSameUses(source, target);
        }

        // With no clock, stacks are never merged. Example: expiry 110, now 100, rate 0.5 gives 5
        // shelf hours; expiry 104 at rate 1 gives 4; the gap of 1 passes.
        return nowHours.HasValue
            && CanShareStack(source, target, nowHours.Value);
    }

    // Stacks holding at most one use are interchangeable. Anything holding several must
    // match the other stack's uses exactly.
    private static bool HaveSameUses(StackFreshness a, StackFreshness b) =>
        !a.HoldsSeveralUses && !b.HoldsSeveralUses
            || (a.UseTimes == b.UseTimes && a.MaxUseTimes == b.MaxUseTimes);

    // In shelf hours: hours left on this stack's own clock, times this stack's decay rate.
    private static float ShelfHoursLeft(StackFreshness item, float nowHours) =>
        (item.ExpiresAt - nowHours) * item.TimeScale;
}

using System.Collections.Generic;
using System.Linq;

namespace StorageHub.Core;

/// <summary>What one step of the plan came to when the merge tried it.</summary>
public abstract record MergeOutcome(MergeStep Step)
{
    /// <summary>
    /// Both knobs went through: the food now sits in one stack.
    /// </summary>
    public sealed record Merged(MergeStep Step) : MergeOutcome(Step);

    /// <summary>
    /// Nothing was touched: the bag had moved on since the plan was
    /// taken, so the step no longer described it.
    /// </summary>
    public sealed record Skipped(MergeStep Step, string Why)
        : MergeOutcome(Step);

    /// <summary>
    /// A knob would not take, so both stacks went back to their
    /// original size and the merge stopped there.
    /// </summary>
    public sealed record RolledBack(MergeStep Step, string Why)
        : MergeOutcome(Step);

    /// <summary>
    /// A knob would not take and the stacks could not be put back
    /// either: the bag now holds neither of the sizes it had.
    /// </summary>
    public sealed record Broken(MergeStep Step, string Why)
        : MergeOutcome(Step);
}

/// <summary>What a whole merge pass came to.</summary>
/// <param name="Outcomes">In the order the merge tried them.</param>
public sealed record MergeReport(
    IReadOnlyList<MergeOutcome> Outcomes)
{
    /// <summary>How many stacks this pass merged away.</summary>
    public int Merged =>
        Outcomes.Count(outcome => outcome is MergeOutcome.Merged);

    /// <summary>True when the pass put food in the bag at all.</summary>
    public bool WroteAnything =>
        Outcomes.Any(
            outcome => outcome is not MergeOutcome.Skipped);

    /// <summary>The outcome that stopped the merge, if one did.</summary>
    public MergeOutcome? Failure => Outcomes.FirstOrDefault(
        outcome => outcome is MergeOutcome.RolledBack
            or MergeOutcome.Broken);
}

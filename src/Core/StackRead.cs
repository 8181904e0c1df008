namespace StorageHub.Core;

/// <summary>
/// The seam to the game: read a stack's size, lower it, raise it, remove it. Callers never trust a
/// knob's answer; they read the stack back with CountOf.
/// </summary>
public interface IStackCounts
{
    StackRead CountOf(long stackId);

    bool TryIncrease(long stackId, int units);

    bool TryDecrease(long stackId, int units);

    bool TryRemove(long stackId);
}

/// <summary>
/// What a container claims about a stack id, as opposed to what the cell actually holds.
/// <para/>
/// These states have to stay separate. A claimed stack whose cell no longer holds a stack is
/// a hole to repair, not a stack with a count nobody wants.
/// </summary>
public abstract record StackRead
{
    /// <summary>The cell holds an item stack, read as this many units.</summary>
    public sealed record Count(int Units) : StackRead;

    /// <summary>The cell holds an item stack, but it cannot be read.</summary>
    public sealed record Unreadable(string Why) : StackRead;

    /// <summary>The cell holds no item stack. A claim over it is stale.</summary>
    public sealed record Gone : StackRead;
}

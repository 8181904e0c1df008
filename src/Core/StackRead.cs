namespace StorageHub.Core;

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

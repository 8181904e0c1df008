/*
 * Keeps the same ItemStack object for an item id from one pass to the next as long as its config
 * id, count and owner are unchanged, and makes a new one otherwise. Get fills the next set while
 * reading the last one, and End swaps the two, so only stacks asked for in the pass just ended
 * survive.
 */
using System.Collections.Generic;
using System.Linq;

namespace StorageHub.Core;

/// <summary>
/// Tracks item stacks across a mutation pass and reuses old instances
/// whenever the requested count is unchanged.
///
/// Call <see cref="Get"/> for every stack reachable from one pass, then
/// <see cref="End"/> when the pass is over.  Stacks not requested in the
/// pass are forgotten.
/// </summary>
public sealed class StackReuse
{
    /// <summary>
    /// _last holds the stacks of the last finished pass and is only read during a pass, while _next
    /// collects this pass's stacks.
    /// </summary>
    private Dictionary<long, ItemStack> _last = new();
    private Dictionary<long, ItemStack> _next = new();

    /// <summary>How many stacks are currently tracked for reuse.</summary>
    public int LastCount => _last.Count;

    /// <summary>Start a new pass.</summary>
    public void Begin() => _next.Clear();

    /// <summary>
    /// Return the existing stack for this item id when its config,
    /// count, and owner all match the previous pass.  Otherwise allocate
    /// a fresh stack and start tracking it for the next pass.
    /// </summary>
    public ItemStack Get(long itemId, int configId, int count, long ownerId)
    {
        // Any difference in config id, count or owner gives a fresh instance, so a reused object
        // always matches what was asked for.
        if (!_last.TryGetValue(itemId, out var previous) ||
            previous.ConfigId != configId ||
            previous.Count != count ||
            previous.OwnerId != ownerId)
        {
            previous = new ItemStack(itemId, configId, count, ownerId);
        }
        // If the same id is asked for twice in one pass, the instance from the last call is the
        // one kept.
        _next[itemId] = previous;
        return previous;
    }

    /// <summary>
    /// Finish the pass: everything seen since <see cref="Begin"/> becomes
    /// the comparison set for the next pass and stale entries are dropped.
    /// </summary>
    public void End()
    {
        // Swapping the two dictionaries reuses their storage instead of allocating new ones, and
        // clearing the old last set drops every stack not asked for in this pass.
        var previous = _next;
        _next = _last;
        _last = previous;
        _next.Clear();
    }
}

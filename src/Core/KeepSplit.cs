namespace StorageHub.Core;

/// <summary>
/// How a bag splits under the keep list: what goes into storage and what
/// stays in the bag.
/// </summary>
/// <param name="PutAway">The stacks to put away.</param>
/// <param name="Kept">The stacks the keep list leaves in the bag.</param>
public sealed record KeepSplit(
    IReadOnlyList<ItemStack> PutAway,
    IReadOnlyList<ItemStack> Kept);

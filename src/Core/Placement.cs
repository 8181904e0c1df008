namespace StorageHub.Core;

/// <summary>A game stack chosen to be moved, optionally aimed at a known slot.</summary>
/// <param name="Stack">
/// The exact stack instance to move, so stacks of the same kind are told apart.
/// </param>
/// <param name="Target">The slot to aim at, if one is known.</param>
public sealed record Placement(ItemStack Stack, long? Target);

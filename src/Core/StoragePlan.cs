/*
 * Plans moves into the bag and single-item moves between storages. Take bound every stack that is
 * not already in the bag for the bag. TakeOne and PutOne pick the owner's smallest non-empty stack
 * of one item and copy it with a count of one, which leaves the inventory's own stack record
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace StorageHub.Core;

public static partial class StoragePlan
{
	/// <summary>Every given stack not already in the bag, each bound for the bag.
	/// Empty when there is no bag.</summary>
	public static IReadOnlyList<MoveStep> Take(Inventory inventory, IEnumerable<ItemStack> stacks)
	{
		var bag = inventory.Bag;
		// Without a bag there is nowhere to take to, so the plan is empty rather than null.
		if (bag == null) return Array.Empty<MoveStep>();
		return stacks.Where(stack => stack.OwnerId != bag.OwnerId)
			.Select(stack => new MoveStep(stack, new long[] { bag.OwnerId })).ToList();
	}

	/// <summary>One item out of the player's own stack: the smallest first so a half-used
	/// bushel surfaces before a fresh one. Empty when no such stack exists or the bag
	/// is the source - items there are already a click away.</summary>
	public static IReadOnlyList<MoveStep> TakeOne(Inventory inventory, int configId, long ownerId)
	{
		var bag = inventory.Bag;
		var stack = Smallest(inventory, configId, ownerId);
		if (bag == null || stack == null || ownerId == bag.OwnerId) return Array.Empty<MoveStep>();
		// Example: with stacks of 7 and 3, the step carries the 3-stack's ids with a count of 1.
		return new[] { new MoveStep(stack with { Count = 1 }, new[] { bag.OwnerId }) };
	}

	/// <summary>One item back into a storage, the smallest own stack of its kind - the
	/// reverse of TakeOne. Empty when no such stack exists or it is already there.</summary>
	public static IReadOnlyList<MoveStep> PutOne(Inventory inventory, int configId, long ownerId, long targetOwnerId)
	{
		var stack = Smallest(inventory, configId, ownerId);
		// The same storage as source and target would be a no-op, so no step is planned.
		if (stack == null || ownerId == targetOwnerId) return Array.Empty<MoveStep>();
		return new[] { new MoveStep(stack with { Count = 1 }, new[] { targetOwnerId }) };
	}

	/// <summary>
	/// Empty stacks are skipped, and ties keep inventory order because OrderBy is stable.
	/// </summary>
	private static ItemStack? Smallest(Inventory inventory, int configId, long ownerId) =>
		inventory.Stacks.Where(stack => stack.ConfigId == configId && stack.OwnerId == ownerId && stack.Count > 0)
			.OrderBy(stack => stack.Count).FirstOrDefault();
}

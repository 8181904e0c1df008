/*
 * Plans put-away moves: each stack gets a MoveStep whose targets PutChoice orders from ranked
 * candidates. PutAway scores every furniture storage other than the stack's own through
 * facts.RankOf and notes whether that storage already holds the same item. The basket and floor
 * variants reuse PutAway, and the floor variant appends the bag as the final target.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace StorageHub.Core;

/// <summary>One batch move: its stacks land among its targets, nearest rank first.</summary>
public sealed record MoveStep(ItemStack Stack, IReadOnlyList<long> Targets);

/// <summary>Where a sweep takes things from: the player's own rows, fully classified.</summary>
public static partial class StoragePlan
{
	/// <summary>Where the player's own things go: classified against the furniture and
	/// her hands, ranked to the best storage with room and a same-item stack.</summary>
	public static IReadOnlyList<MoveStep> PutAway(Inventory inventory, IEnumerable<ItemStack> stacks, PutFacts facts)
	{
		var homes = inventory.Storages
			.Where(storage => storage.Kind == StorageKind.Furniture && storage.Bay != DroneBay.Drone)
			.ToList();
		// The (owner, config) pairs are built once, so the same-item test for each candidate is a
		// set lookup rather than a scan.
		var held = inventory.Stacks.Select(stack => (stack.OwnerId, stack.ConfigId)).ToHashSet();
		// A stack is never offered its own storage as a target.
		return stacks.Select(stack => new MoveStep(stack, PutChoice.Targets(
			from home in homes where home.OwnerId != stack.OwnerId
			select new PutCandidate(home.OwnerId, facts.RankOf(stack, home),
				held.Contains((home.OwnerId, stack.ConfigId)))))).ToList();
	}

	/// <summary>Where the basket's stacks go: the same classification and ranking as the
	/// bag's put-away. Null when the placement has no basket yet.</summary>
	public static IReadOnlyList<MoveStep>? PutAwayBasket(Inventory inventory, PutFacts facts)
	{
		// Only the first basket storage found is used.
		var basket = inventory.Storages.FirstOrDefault(storage => storage.Kind == StorageKind.Basket);
		return basket == null ? null : PutAway(inventory,
			inventory.Stacks.Where(stack => stack.OwnerId == basket.OwnerId), facts);
	}

	/// <summary>Where the floor's stacks go: the same classification and ranking as the
	/// bag's, with the bag offered as a stay-there fallback - the hands are the last shelf
	/// and a swept stack found no better home. The caller clears the bag first, so the
	/// freed rows take the stacks no shelf wanted and the bag drains to empty.</summary>
	public static IReadOnlyList<MoveStep> PutAwayFloor(
		Inventory inventory, IEnumerable<ItemStack> floorStacks, PutFacts facts)
	{
		var steps = PutAway(inventory, floorStacks, facts);
		var bag = inventory.Bag;
		if (bag == null) return steps;
		// The bag goes after every ranked target, so it always ranks last among them.
		return steps.Select(step => step with { Targets = step.Targets.Append(bag.OwnerId).ToList() }).ToList();
	}

}

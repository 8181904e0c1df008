/*
 * Ranks Storages as places to send a stack. PutFacts gives a Storage's rank for a stack, and
 * PutChoice orders candidates into owner ids, best first. For example, A ranked specificity 1
 * level 2, B specificity 1 level 1, C unranked but holding the item, and D unranked and not
 * holding it give B, A, C, and D is dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace StorageHub.Core;

/// <summary>
/// How well a Storage's asking matches an item: its level and how specific it is.
/// </summary>
public readonly record struct PutRank(int Level, int Specificity);

/// <summary>
/// How a Storage ranks a stack: by its Tag, or, for a material rack, by the rack.
/// </summary>
public sealed record PutFacts(
    Func<ItemStack, Storage, PutRank?> TagRank,
    Func<ItemStack, Storage, PutRank?> RackRank)
{
    /// <summary>
    /// A material rack is ranked only by RackRank and every other Storage only by TagRank, and null
    /// means that rule gives no rank.
    /// </summary>
    public PutRank? RankOf(ItemStack stack, Storage storage) =>
        storage.IsMaterialRack ? RackRank(stack, storage) : TagRank(stack, storage);
}

/// <summary>
/// Chooses where to send an item.
/// </summary>
public static class PutChoice
{
    /// <summary>
    /// Where to send an item, best first. Only Storages with a Tag rank or already holding the same
    /// item are offered. A Tag rank comes first, then the more specific asking, then the lower level,
    /// then a Storage that already holds the same item.
    /// </summary>
    public static IReadOnlyList<long> Targets(IEnumerable<PutCandidate> candidates) =>
        candidates
            .Where(candidate => candidate.TagRank is not null || candidate.HoldsSameItem)
            .OrderByDescending(candidate => candidate.TagRank is not null)
            .ThenByDescending(candidate => candidate.TagRank?.Specificity ?? 0)
            .ThenBy(candidate => candidate.TagRank?.Level ?? 0)
            .ThenByDescending(candidate => candidate.HoldsSameItem)
            .Select(candidate => candidate.OwnerId)
            .ToList();
}

/// <summary>One Storage's answer about one stack, from <see cref="PutChoice" />.</summary>
public sealed record PutCandidate(long OwnerId, PutRank? TagRank, bool HoldsSameItem);

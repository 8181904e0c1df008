/*
 * Records for stack takes: UnitStep plans one take toward a target, and UnitReport holds taken
 * amounts and unheld keys.
 */
using System.Collections.Generic;
using System.Linq;

namespace StorageHub.Core;

/// <summary>
/// How many units to take from one stack, and the target they go toward. The step is
/// whole when it takes at least the stack's count.
/// </summary>
public sealed record UnitStep(ItemStack Stack, int Units, long Target)
{
    /// <summary>
    /// Units 7 from a stack of 5 is whole.
    /// </summary>
    public bool IsWhole => Units >= Stack.Count;
}

/// <summary>
/// How a single-unit move went: one unit moved, the whole stack moved instead, or nothing moved.
/// Refused is the default, so an unset value reads as a failure.
/// </summary>
public enum UnitMove
{
    Refused,
    One,
    WholeStack,
}

/// <summary>
/// What was taken, by key, and the keys no storage held.
/// </summary>
public sealed record UnitReport(IReadOnlyDictionary<int, int> Taken, IReadOnlyList<int> NoneStored);

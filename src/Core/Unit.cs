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
/// What was taken, by key, and the keys no storage held.
/// </summary>
public sealed record UnitReport(IReadOnlyDictionary<int, int> Taken, IReadOnlyList<int> NoneStored);

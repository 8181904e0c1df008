/*
 * Carries one tidy request from OrganizeRequests to the organizer: the owner, partner, grid and
 * reason, plus any trade stack ids to skip.
 */
using System.Collections.Generic;

namespace StorageHub.Core;

/// <summary>Why a bag is to be tidied: it was opened, or its Sort button was pressed.</summary>
public enum OrganizeReason
{
    Opened,
    Sorted,
}

/// <summary>
/// One bag's wish to be tidied, as far as it is known at that moment: whose bag it is, the grid it is shown in,
/// and why it was asked for.
/// </summary>
/// <param name="Reason">Why the ask exists. See <see cref="OrganizeRequests"/>.</param>
/// <param name="OnOffer">
/// Stack ids currently on offer in a trade; those are not tidied. Absent outside a trade.
/// </param>
public sealed record OrganizeRequest(
    long OwnerId,
    long PartnerId,
    GridSize ShownGrid,
    OrganizeReason Reason,
    IReadOnlySet<long>? OnOffer = null)
{
    /// <summary>
    /// Gives false whenever OnOffer is null, so outside a trade no stack is skipped.
    /// </summary>
    public bool IsOnOffer(long stackId) => OnOffer?.Contains(stackId) ?? false;
}

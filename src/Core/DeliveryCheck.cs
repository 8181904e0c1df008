/*
 * Outcomes of a delivery step as nested records; only Landed carries data, namely the stacks that
 * arrived.
 */
using System.Collections.Generic;

namespace StorageHub.Core;

/// <summary>
/// How one delivery step turned out: still waiting, landed with the given stacks, or nothing landed.
/// </summary>
public abstract record DeliveryCheck
{
    public sealed record Wait : DeliveryCheck;
    public sealed record Landed(IReadOnlyList<ItemStack> Stacks) : DeliveryCheck;
    public sealed record NothingLanded : DeliveryCheck;
}

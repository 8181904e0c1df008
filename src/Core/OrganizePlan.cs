/*
 * Defines an item paired with its cell, and the three organize outcomes: move to new positions
 * with a style, already tidy, or no room.
 */
using System.Collections.Generic;

namespace StorageHub.Core;

public record BagItem(PackItem Item, Cell At);

public abstract record OrganizePlan
{
    public sealed record Move(IReadOnlyDictionary<long, Cell> Positions, PackStyle Style) : OrganizePlan;
    public sealed record AlreadyTidy : OrganizePlan;
    public sealed record NoRoom : OrganizePlan;
}

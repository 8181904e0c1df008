/*
 * Defines an item paired with its cell, and the three organize outcomes: move to new positions
 * with a style, already tidy, or no room.
 */
using System.Collections.Generic;

namespace StorageHub.Core;

/// <summary>How a layout is packed: the mod's compact way, or the order the game's Sort uses.</summary>
public enum PackStyle
{
    Compact,
    GameOrder,
}

public record BagItem(PackItem Item, Cell At);

public abstract record OrganizePlan
{
    public sealed record Move(IReadOnlyDictionary<long, Cell> Positions, PackStyle Style) : OrganizePlan;
    public sealed record AlreadyTidy : OrganizePlan;
    public sealed record NoRoom : OrganizePlan;
}

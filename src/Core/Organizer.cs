/*
 * Works out where a bag's items should sit, both for tidying and for restoring a saved layout.
 * Plan strips the bag down to its PackItems and tries each style in order through Layout, which
 * hands the work to Packing. It takes the first result that both fits and passes Packing.IsValid,
 * then compares it with the current cells. PutBack runs two passes over one shared Occupancy, and
 * Resettle works on that same Occupancy. Because of that, the order of the saved items and then
 * the set-asides decides which item claims a contested cell. No state outlives a call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace StorageHub.Core;

/// <summary>
/// The bag-organizer logic. Stateless; operates only on simple value records.
///
/// Two jobs:
///   Plan    — compute the tidy layout for a bag (given its size/occupancy), as an
///             <see cref="OrganizePlan"/>.
///   PutBack — given a bag's saved contents and where each item is now, work out the cell each item
///             belongs at.
/// </summary>
public static class Organizer
{
    /// <summary>
    /// The tidy plan for a bag. <c>Move</c> with every item's next cell when the first style that yields a valid
    /// layout moves something; <c>AlreadyTidy</c> when that layout matches the bag as it is; <c>NoRoom</c> when no
    /// style yields a valid layout.
    /// </summary>
    public static OrganizePlan Plan(BagSpace space, IReadOnlyList<BagItem> bag, PackOptions options)
    {
        // Only the PackItems go to the packers; the current cells stay in bag for the tidy check
        // below.
        var items = bag.Select(placed => placed.Item).ToList();

        foreach (var style in StylesToTry(options))
        {
            // A Fits result that fails IsValid does not end the search: with SmallCluster on, a
            // rejected Compact layout falls through to GameOrder.
            if (Layout(style, space, items, options) is PackResult.Fits fits && Packing.IsValid(space, items, fits.Positions))
            {
                // A single item whose planned cell differs from its current cell makes the whole
                // plan a Move, and that Move carries the style that produced it.
                return bag.All(placed => fits.Positions[placed.Item.Id] == placed.At)
                    ? new OrganizePlan.AlreadyTidy()
                    : new OrganizePlan.Move(fits.Positions, style);
            }
        }

        // Reached only when every style either did not fit or produced positions that IsValid
        // rejected.
        return new OrganizePlan.NoRoom();
    }

    /// <summary>
    /// The styles to attempt, in order: just the game's own order unless the small-cluster setting asks for the
    /// compact pass first, with the game's order as the fallback.
    /// </summary>
    private static IEnumerable<PackStyle> StylesToTry(PackOptions options)
    {
        // For example, SmallCluster false yields just GameOrder, and true yields Compact and then
        // GameOrder.
        if (!options.SmallCluster)
        {
            return new[] { PackStyle.GameOrder };
        }

        return new[] { PackStyle.Compact, PackStyle.GameOrder };
    }

    /// <summary>
    /// Compute each item's landing cell for <paramref name="items"/> by <paramref name="style"/>.
    /// The styles share the <see cref="PackResult"/> contract and differ only in where items land, so this
    /// holds no rule of its own.
    /// </summary>
    private static PackResult Layout(PackStyle style, BagSpace space, IReadOnlyList<PackItem> items, PackOptions options)
    {
        // The throw is reached only for a PackStyle value other than the two named here.
        return style switch
        {
            PackStyle.Compact => Packing.Pack(space, items, options),
            PackStyle.GameOrder => Packing.PackLikeGame(space, items),
            _ => throw new ArgumentOutOfRangeException(nameof(style), style, "unknown pack style"),
        };
    }

    /// <summary>
    /// The cell items of a bag should be restored to, keyed by stack id.
    ///
    /// Every saved item whose footprint still fits the grid keeps its saved cell. The rest are set aside and
    /// resettled from where they are now (see <see cref="Resettle"/>); one that is no longer in the bag at all
    /// keeps its saved cell.
    /// </summary>
    public static IReadOnlyDictionary<long, Cell> PutBack(
        BagSpace space,
        IReadOnlyList<BagItem> saved,
        IReadOnlyDictionary<long, Cell> now)
    {
        // The saved items are placed first, in their saved order, so each gets the first claim on its saved cell.
        var taken = new Occupancy(space);
        // Holds the result; an id left out of it means the item stays where it currently is.
        var placed = new Dictionary<long, Cell>();
        var refused = new List<BagItem>();

        foreach (var item in saved)
        {
            // This pass checks only the grid bounds, not blocked cells or overlap, so on a 4×3
            // grid a 2×1 item saved at (3,0) is set aside because 3+2 exceeds 4.
            if (!space.Grid.Holds(item.At, item.Item.W, item.Item.H))
            {
                // A footprint no longer inside the grid waits for the second pass.
                refused.Add(item);
                continue;
            }

            // The cells are claimed here so that no set-aside can later land on top of an item
            // placed on this pass.
            taken.Take(item.At, item.Item.W, item.Item.H);
            placed[item.Item.Id] = item.At;
        }

        // Then the set-asides try for a cell, starting from where they stand in the bag now.
        foreach (var item in refused)
        {
            // An item missing from now has left the bag and keeps its saved cell without anything
            // being claimed for it.
            var resettled = now.TryGetValue(item.Item.Id, out var current)
                ? Resettle(space.Grid, taken, item, current)
                : item.At;
            // A null from Resettle means the item is left out of the result, so it stays where it
            // stands.
            if (resettled is { } landed)
            {
                placed[item.Item.Id] = landed;
            }
        }

        return placed;
    }

    /// <summary>
    /// Where a set-aside belongs, or <c>null</c> when it is left where it is.
    ///
    /// <c>null</c> when its current footprint is outside the grid. When its current cell is free it claims that
    /// cell and stays (<c>null</c>). Otherwise it goes to the first free fit, and failing that keeps the cell it
    /// was saved at.
    /// </summary>
    private static Cell? Resettle(GridSize grid, Occupancy taken, BagItem placed, Cell current)
    {
        var item = placed.Item;
        // If the current footprint is also out of bounds, the item is left alone and nothing is
        // claimed.
        if (!grid.Holds(current, item.W, item.H))
        {
            return null;
        }

        // The item claims its current cell so that later set-asides cannot be placed over it.
        if (taken.IsFree(current, item.W, item.H))
        {
            taken.Take(current, item.W, item.H);
            return null;
        }

        // The first fit is claimed before it is returned, so the next set-aside searches around
        // it.
        if (taken.FirstFit(item.W, item.H, grid.Cols, grid.Rows) is { } fresh)
        {
            taken.Take(fresh, item.W, item.H);
            return fresh;
        }

        // Nothing is claimed for this fallback, so a later set-aside may be sent to the same cell.
        return placed.At;
    }
}

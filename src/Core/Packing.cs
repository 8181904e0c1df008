/*
 * Chooses positions for items in a bag grid. Pack rejects any item with a non-positive width or
 * height. It then lazily gathers candidate layouts, first the corner layout from PackCorners and
 * then the layouts from ContactPacking, scores each through LayoutScoring and keeps the highest.
 * Occupancy tracks taken cells, and each placement must Take its cells before the next search so
 * later items avoid them. IsValid replays a layout against a fresh Occupancy to check it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace StorageHub.Core;

public sealed record PackOptions(int SmallMaxArea = 2, bool SmallCluster = true);

public abstract record PackResult
{
    public sealed record Fits(IReadOnlyDictionary<long, Cell> Positions) : PackResult;
    public sealed record DoesNotFit : PackResult;
}

public static class Packing
{
    /// <summary>
    /// Best returns null when there are no candidate layouts, and that case becomes DoesNotFit.
    /// </summary>
    public static PackResult Pack(BagSpace space, IReadOnlyList<PackItem> items, PackOptions options) =>
        items.Any(item => item.W <= 0 || item.H <= 0)
            ? new PackResult.DoesNotFit()
            : Best(space, items, options, Candidates(space, items, options)) is { } best
                ? new PackResult.Fits(best)
                : new PackResult.DoesNotFit();

    public static LayoutScore Score(BagSpace space, IReadOnlyList<PackItem> items, IReadOnlyDictionary<long, Cell> positions, PackOptions options) =>
        LayoutScoring.Score(space, items, positions, options);

    internal static PackResult PackCorners(BagSpace space, IReadOnlyList<PackItem> items, PackOptions options)
    {
        var grid = space.Grid;
        // With the default SmallMaxArea of 2, a 1x2 item counts as small and a 2x2 item as large.
        var large = GameOrder(items.Where(item => item.Area > options.SmallMaxArea));
        var small = GameOrder(items.Where(item => item.Area <= options.SmallMaxArea));
        var taken = new Occupancy(space);
        var positions = new Dictionary<long, Cell>();
        foreach (var item in large)
        {
            // Large items go in game order, each at the spot LastFit returns, so they gather at
            // the far end; one failure rejects the whole layout.
            var spot = taken.LastFit(item.W, item.H);
            if (spot is not { } placed)
                return new PackResult.DoesNotFit();
            taken.Take(placed, item.W, item.H);
            positions[item.Id] = placed;
        }
        // The square side starts from the small items' total area, so a total area of 5 gives
        // ceil(sqrt 5) = 3 and a first try at 3x3, clamped to the grid. The side then grows by one
        // each try. Each attempt works on a copy of the occupancy, so a failed attempt leaves no
        // marks.
        for (var n = SquareSide(small); n <= Math.Max(grid.Cols, grid.Rows); n++)
        {
            var region = FillFromTopLeft(small, taken.Copy(), Math.Min(n, grid.Cols), Math.Min(n, grid.Rows));
            if (region is null)
                continue;
            foreach (var (id, cell) in region)
                positions[id] = cell;
            return new PackResult.Fits(positions);
        }
        return new PackResult.DoesNotFit();
    }

    public static PackResult PackLikeGame(BagSpace space, IReadOnlyList<PackItem> items) =>
        FillFromTopLeft(GameOrder(items), new Occupancy(space), space.Grid.Cols, space.Grid.Rows) is { } positions
            ? new PackResult.Fits(positions)
            : new PackResult.DoesNotFit();

    public static bool IsValid(BagSpace space, IReadOnlyList<PackItem> items, IReadOnlyDictionary<long, Cell> positions)
    {
        // Together with the lookup below, this rejects layouts that lack a position for some item.
        if (positions.Count != items.Count)
            return false;
        var taken = new Occupancy(space);
        foreach (var item in items)
        {
            // IsFree fails where this item would overlap cells already taken by earlier items.
            if (!positions.TryGetValue(item.Id, out var cell) || !taken.IsFree(cell, item.W, item.H))
                return false;
            taken.Take(cell, item.W, item.H);
        }
        return true;
    }

    private static IEnumerable<IReadOnlyDictionary<long, Cell>> Candidates(BagSpace space, IReadOnlyList<PackItem> items, PackOptions options)
    {
        if (PackCorners(space, items, options) is PackResult.Fits corners)
            yield return corners.Positions;
        foreach (var layout in ContactPacking.Layouts(space, items, options))
            yield return layout;
    }

    private static IReadOnlyDictionary<long, Cell>? Best(
        BagSpace space,
        IReadOnlyList<PackItem> items,
        PackOptions options,
        IEnumerable<IReadOnlyDictionary<long, Cell>> layouts)
    {
        IReadOnlyDictionary<long, Cell>? best = null;
        LayoutScore bestScore = default;
        foreach (var positions in layouts)
        {
            var score = Score(space, items, positions, options);
            // Only a strictly higher score replaces the current best, so on a tie the earlier
            // layout wins, and the corner layout comes first.
            if (best is null || score.CompareTo(bestScore) > 0)
            {
                best = positions;
                bestScore = score;
            }
        }
        return best;
    }

    /// <summary>
    /// Largest area comes first, and Category, ConfigId and Id break ties, so the order is the same
    /// on every run.
    /// </summary>
    internal static List<PackItem> GameOrder(IEnumerable<PackItem> items) =>
        items.OrderByDescending(item => item.Area).ThenBy(item => item.Category).ThenBy(item => item.ConfigId).ThenBy(item => item.Id).ToList();

    private static int SquareSide(IEnumerable<PackItem> items) =>
        (int)Math.Ceiling(Math.Sqrt(items.Sum(item => item.Area)));

    /// <summary>
    /// Each item goes to the first free spot within the cols by rows region. The method returns
    /// null as soon as one item has no spot, and it marks cells in the occupancy it is given.
    /// </summary>
    private static Dictionary<long, Cell>? FillFromTopLeft(IEnumerable<PackItem> items, Occupancy taken, int cols, int rows)
    {
        var positions = new Dictionary<long, Cell>();
        foreach (var item in items)
        {
            var spot = taken.FirstFit(item.W, item.H, cols, rows);
            if (spot is not { } cell)
                return null;
            taken.Take(cell, item.W, item.H);
            positions[item.Id] = cell;
        }
        return positions;
    }
}

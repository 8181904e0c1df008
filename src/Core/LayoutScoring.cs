/*
 * Scores a bag layout by marking every placed item and blocked cell on an Occupancy grid, then
 * measuring that grid several ways. Score builds the grid once through TakenCells and passes it to
 * each measure: free cells stranded outside any free 2x2 square, total area of the big shapes that
 * still fit, the largest free rectangle, and the number of separate free regions. Only
 * SameItemEdges reads the item positions directly rather than the grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace StorageHub.Core;

internal static class LayoutScoring
{
    private static readonly Footprint[] CommonBigShapes =
    {
        new(2, 2), new(2, 3), new(3, 2), new(3, 3), new(2, 4), new(4, 2), new(3, 4), new(4, 3), new(4, 4),
    };

    public static LayoutScore Score(
        BagSpace space,
        IReadOnlyList<PackItem> items,
        IReadOnlyDictionary<long, Cell> positions,
        PackOptions options)
    {
        var grid = space.Grid;
        // The taken grid is built once here and only read by every measure below, so they all
        // score the same layout.
        var taken = TakenCells(space, items, positions);
        return new LayoutScore(
            StrandedCells(taken, grid),
            RoomLeft(taken, grid, BigShapes(items, options)),
            LargestFreeRectangle(taken, grid),
            FreeRegions(taken, grid),
            SameItemEdges(items, positions));
    }

    private static IEnumerable<Footprint> BigShapes(IReadOnlyList<PackItem> items, PackOptions options) =>
        CommonBigShapes.Concat(items.Where(item => item.Area > options.SmallMaxArea).Select(item => new Footprint(item.W, item.H)))
            .Distinct();

    private static Occupancy TakenCells(
        BagSpace space,
        IReadOnlyList<PackItem> items,
        IReadOnlyDictionary<long, Cell> positions)
    {
        var taken = new Occupancy(space);
        foreach (var item in items)
        {
            // Items with no position, or whose footprint the grid does not hold, are skipped and
            // leave their cells free.
            if (!positions.TryGetValue(item.Id, out var at) || !space.Grid.Holds(at, item.W, item.H)) continue;
            taken.Take(at, item.W, item.H);
        }

        return taken;
    }

    private static int RoomLeft(Occupancy taken, GridSize grid, IEnumerable<Footprint> shapes)
    {
        var sums = TakenCounts(taken, grid);
        // Each shape is tested on its own against the same grid, so shapes may overlap. With a
        // single free 3x3 area, the shapes 2x2, 2x3, 3x2 and 3x3 fit, giving 4+6+6+9 = 25.
        return shapes.Where(shape => FitsSomewhere(sums, shape)).Sum(shape => shape.Area);
    }

    /// <summary>
    /// Builds a summed-area table: sums[x+1, y+1] holds the number of taken cells in columns 0..x
    /// and rows 0..y. Row 0 and column 0 stay zero, which removes edge checks in FitsSomewhere.
    /// </summary>
    private static int[,] TakenCounts(Occupancy taken, GridSize grid)
    {
        var sums = new int[Math.Max(0, grid.Cols) + 1, Math.Max(0, grid.Rows) + 1];
        for (var y = 0; y < grid.Rows; y++)
            for (var x = 0; x < grid.Cols; x++)
            {
                var takenHere = taken.IsTaken(x, y) ? 1 : 0;
                sums[x + 1, y + 1] = takenHere + sums[x, y + 1] + sums[x + 1, y] - sums[x, y];
            }

        return sums;
    }

    private static bool FitsSomewhere(int[,] takenCounts, Footprint shape)
    {
        var cols = takenCounts.GetLength(0) - 1;
        var rows = takenCounts.GetLength(1) - 1;
        if (shape.W <= 0 || shape.H <= 0) return false;
        for (var y = 0; y + shape.H <= rows; y++)
            for (var x = 0; x + shape.W <= cols; x++)
            {
                // Counts the taken cells in the shape's window by inclusion-exclusion. For a 2x2
                // window at (0,0) this is sums[2,2] - sums[0,2] - sums[2,0] + sums[0,0].
                var takenIn = takenCounts[x + shape.W, y + shape.H] - takenCounts[x, y + shape.H] -
                               takenCounts[x + shape.W, y] + takenCounts[x, y];
                if (takenIn == 0) return true;
            }

        return false;
    }

    /// <summary>
    /// Treats each row as the base of a histogram. heights[x] is the run of free cells in column x
    /// ending at row y, and a taken cell resets it to 0.
    /// </summary>
    private static int LargestFreeRectangle(Occupancy taken, GridSize grid)
    {
        var heights = new int[Math.Max(0, grid.Cols)];
        var best = 0;
        for (var y = 0; y < grid.Rows; y++)
        {
            for (var x = 0; x < grid.Cols; x++)
                heights[x] = taken.IsTaken(x, y) ? 0 : heights[x] + 1;
            best = Math.Max(best, LargestUnder(heights));
        }

        return best;
    }

    /// <summary>
    /// Tries every run of nonzero bars from each left edge, keeping the lowest bar seen so far. For
    /// heights [2,3,1] the best is 4, two columns at height 2. A zero bar ends the run.
    /// </summary>
    private static int LargestUnder(int[] heights)
    {
        var best = 0;
        for (var left = 0; left < heights.Length; left++)
        {
            var low = int.MaxValue;
            for (var right = left; right < heights.Length && heights[right] > 0; right++)
            {
                low = Math.Min(low, heights[right]);
                best = Math.Max(best, low * (right - left + 1));
            }
        }

        return best;
    }

    /// <summary>
    /// A free cell counts as stranded when none of the four 2x2 squares that contain it is fully
    /// free. IsFree reports squares outside the grid as not free, so edge cells have fewer chances.
    /// </summary>
    private static int StrandedCells(Occupancy taken, GridSize grid)
    {
        var count = 0;
        for (var y = 0; y < grid.Rows; y++)
            for (var x = 0; x < grid.Cols; x++)
                if (!taken.IsTaken(x, y) && !InFreeSquare(taken, x, y))
                    count++;

        return count;
    }

    private static bool InFreeSquare(Occupancy taken, int x, int y) =>
        taken.IsFree(new Cell(x, y), 2, 2) ||
        taken.IsFree(new Cell(x - 1, y), 2, 2) ||
        taken.IsFree(new Cell(x, y - 1), 2, 2) ||
        taken.IsFree(new Cell(x - 1, y - 1), 2, 2);

    /// <summary>
    /// Counts the 4-connected groups of free cells. Each unseen free cell starts a new group, and
    /// MarkRegion marks that whole group so its other cells are skipped later.
    /// </summary>
    private static int FreeRegions(Occupancy taken, GridSize grid)
    {
        var seen = new bool[Math.Max(0, grid.Cols), Math.Max(0, grid.Rows)];
        var regions = 0;
        for (var y = 0; y < grid.Rows; y++)
            for (var x = 0; x < grid.Cols; x++)
            {
                if (taken.IsTaken(x, y) || seen[x, y]) continue;
                regions++;
                MarkRegion(taken, grid, new Cell(x, y), seen);
            }

        return regions;
    }

    /// <summary>
    /// Runs an iterative flood fill with an explicit stack. A cell is marked seen when it is
    /// pushed, so it is never pushed twice and large regions cannot overflow the call stack.
    /// </summary>
    private static void MarkRegion(Occupancy taken, GridSize grid, Cell start, bool[,] seen)
    {
        var open = new Stack<Cell>();
        void Visit(int x, int y)
        {
            if (x < 0 || y < 0 || x >= grid.Cols || y >= grid.Rows ||
                taken.IsTaken(x, y) || seen[x, y]) return;
            seen[x, y] = true;
            open.Push(new Cell(x, y));
        }

        Visit(start.X, start.Y);
        while (open.Count > 0)
        {
            var at = open.Pop();
            Visit(at.X + 1, at.Y);
            Visit(at.X - 1, at.Y);
            Visit(at.X, at.Y + 1);
            Visit(at.X, at.Y - 1);
        }
    }

    /// <summary>
    /// Compares every pair of positioned items with the same ConfigId, which takes quadratic time.
    /// Unlike TakenCells, positions are not checked against the grid here.
    /// </summary>
    private static int SameItemEdges(IReadOnlyList<PackItem> items, IReadOnlyDictionary<long, Cell> positions)
    {
        var placed = items.Where(item => positions.ContainsKey(item.Id))
            .Select(item => (item, at: positions[item.Id])).ToList();

        var edges = 0;
        for (var i = 0; i < placed.Count; i++)
            for (var j = i + 1; j < placed.Count; j++)
            {
                if (placed[i].item.ConfigId != placed[j].item.ConfigId) continue;
                edges += SharedEdge(placed[i].item, placed[i].at, placed[j].item, placed[j].at);
            }

        return edges;
    }

    /// <summary>
    /// Adds the length of the shared vertical border when one item's right side meets the other's
    /// left side, and the same for horizontal borders. For a 2x2 item at (0,0) and a 1x3 item at
    /// (2,1), 0+2 == 2, and Overlap(0,2,1,3) = min(2,4) - max(0,1) = 1.
    /// </summary>
    private static int SharedEdge(PackItem a, Cell aAt, PackItem b, Cell bAt)
    {
        var sideBySide = aAt.X + a.W == bAt.X || bAt.X + b.W == aAt.X
            ? Overlap(aAt.Y, a.H, bAt.Y, b.H) : 0;
        var aboveBelow = aAt.Y + a.H == bAt.Y || bAt.Y + b.H == aAt.Y
            ? Overlap(aAt.X, a.W, bAt.X, b.W) : 0;
        return sideBySide + aboveBelow;
    }

    private static int Overlap(int start, int length, int otherStart, int otherLength) =>
        Math.Max(0, Math.Min(start + length, otherStart + otherLength) - Math.Max(start, otherStart));
}

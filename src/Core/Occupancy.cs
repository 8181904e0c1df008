/*
 * Tracks which cells of a bag grid are taken, starting from the space's blocked cells. Placement
 * code marks item footprints with Take and asks for free spots with IsFree, FirstFit or LastFit.
 * Copy gives an independent grid for trying layouts.
 */
using System;

namespace StorageHub.Core;

internal sealed class Occupancy
{
    private readonly GridSize _grid;
    private readonly bool[,] _taken;

    public Occupancy(BagSpace space) : this(space.Grid, new bool[Math.Max(0, space.Grid.Cols), Math.Max(0, space.Grid.Rows)])
    {
        foreach (var cell in space.Blocked)
        {
            // Blocked cells that fall outside the grid are ignored.
            if (_grid.Holds(cell, 1, 1)) _taken[cell.X, cell.Y] = true;
        }
    }

    private Occupancy(GridSize grid, bool[,] taken)
    {
        _grid = grid;
        _taken = taken;
    }

    /// <summary>
    /// Clones the array, so marks made on the copy do not change this grid.
    /// </summary>
    public Occupancy Copy() => new(_grid, (bool[,])_taken.Clone());

    public bool IsFree(Cell at, int w, int h)
    {
        if (!_grid.Holds(at, w, h)) return false;
        for (var y = at.Y; y < at.Y + h; y++)
            for (var x = at.X; x < at.X + w; x++)
                if (_taken[x, y]) return false;
        return true;
    }

    /// <summary>
    /// Does no bounds check, so coordinates outside the grid throw IndexOutOfRangeException. IsFree
    /// is the checked alternative.
    /// </summary>
    public bool IsTaken(int x, int y) => _taken[x, y];

    /// <summary>
    /// Does no bounds or overlap check, so callers test with IsFree first.
    /// </summary>
    public void Take(Cell at, int w, int h)
    {
        for (var y = at.Y; y < at.Y + h; y++)
            for (var x = at.X; x < at.X + w; x++)
                _taken[x, y] = true;
    }

    /// <summary>
    /// Scans row by row from the top-left corner, within the cols and rows passed in rather than
    /// the grid's own size.
    /// </summary>
    public Cell? FirstFit(int w, int h, int cols, int rows)
    {
        for (var y = 0; y + h <= rows; y++)
            for (var x = 0; x + w <= cols; x++)
                if (IsFree(new Cell(x, y), w, h)) return new Cell(x, y);
        return null;
    }

    /// <summary>
    /// Scans backward from the bottom-right corner and returns the last free spot in row-major
    /// order.
    /// </summary>
    public Cell? LastFit(int w, int h)
    {
        for (var y = _grid.Rows - h; y >= 0; y--)
            for (var x = _grid.Cols - w; x >= 0; x--)
                if (IsFree(new Cell(x, y), w, h)) return new Cell(x, y);
        return null;
    }
}

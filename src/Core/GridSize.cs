/*
 * Grid dimensions with the bounds check that the organizer runs before keeping or resettling a
 * footprint.
 */
namespace StorageHub.Core;

/// <summary>A grid's dimensions in cells: columns × rows.</summary>
public readonly record struct GridSize(int Cols, int Rows)
{
    /// <summary>
    /// Whether a footprint of W × H, anchored at <paramref name="at"/>, fits inside a grid of this size.
    /// Cells blocked out of the grid are the caller's business — this is the arithmetic half.
    /// </summary>
    public bool Holds(Cell at, int w, int h)
    {
        // On a 4×3 grid a 2×1 item fits at (2,0) because 2+2=4, but not at (3,0); a zero or
        // negative size never fits.
        return w > 0 && h > 0 && at.X >= 0 && at.Y >= 0 && at.X + w <= Cols && at.Y + h <= Rows;
    }
}

/*
 * Holds an item's size in cells for crate layout planning.
 */
namespace StorageHub.Core;

/// <summary>
/// An item's size in cells, width by height.
/// </summary>
internal readonly record struct Footprint(int W, int H)
{
  public int Area => W * H;
}

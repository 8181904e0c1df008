/*
 * Ranks crate layouts by five integer counts compared strictly in priority order; LayoutScore
 * holds the counts and its CompareTo decides which of two layouts is better, with a greater result
 * meaning better.
 */
namespace StorageHub.Core;

/// <summary>
/// How good a crate's layout is.
///
/// Nothing is weighted into one number: <see cref="CompareTo"/> is the whole of the
/// ranking, fixed and in order of priority: stranded cells, then the room kept for
/// large items, then the largest free rectangle, the free regions and the grouping
/// of same items. The first difference is the answer, so one criterion doesn't
/// trade against another whatever their units are.
/// </summary>
public readonly record struct LayoutScore(
  /// <summary>
  /// Free cells boxed in on all sides; lower is better.
  /// </summary>
  int StrandedCells,

  /// <summary>
  /// Room kept for large items. Higher is better.
  /// </summary>
  int BigItemRoom,

  /// <summary>
  /// The area of the biggest free rectangle. Higher is better.
  /// </summary>
  int LargestFreeRectangle,

  /// <summary>
  /// The number of connected free areas. Lower is better.
  /// </summary>
  int FreeRegions,

  /// <summary>
  /// Neighbouring cells holding the same item type. Higher is better.
  /// </summary>
  int SameItemEdges)
  : IComparable<LayoutScore>
{
  /// <summary>
  /// For example, StrandedCells 2 against 3 gives Rank heads -2 and -3, so the first compares
  /// greater and wins whatever the later fields hold; equal heads pass on to the next field.
  /// </summary>
  public int CompareTo(LayoutScore other) => Rank.CompareTo(other.Rank);

  /// <summary>
  /// The whole ranking, best first down the tuple (C#'s tuples compare element by
  /// element) - one place, so the order the class comment promises is the order here.
  /// </summary>
  private (int Stranded, int BigRoom, int LargestFree, int Regions, int SameItemEdges) Rank =>
    (-StrandedCells, BigItemRoom, LargestFreeRectangle, -FreeRegions, SameItemEdges);
}

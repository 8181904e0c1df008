/*
 * The item shape handed to the packers, where Id links each packed position back to its stack.
 */
namespace StorageHub.Core;

/// <summary>
/// One item to be packed.
/// </summary>
/// <param name="Id">The item's stable id (the stack id), which ties a packed position back to the real item afterwards.</param>
/// <param name="W">Width in cells.</param>
/// <param name="H">Height in cells.</param>
/// <param name="ConfigId">The item's config id.</param>
/// <param name="Category">The item's category.</param>
public sealed record PackItem(long Id, int W, int H, int ConfigId, int Category)
{
    /// <summary>
    /// The number of cells the footprint covers, so a 2×3 item gives 6.
    /// </summary>
    public int Area => W * H;
}

using System;
using System.Collections.Generic;

namespace StorageHub.Core;

/// <summary>
/// A bag's grid size and any <b>blocked cells</b> inside it that no item may occupy.
/// </summary>
public sealed record BagSpace(GridSize Grid, IReadOnlyCollection<Cell> Blocked)
{
    /// <summary>A space with no blocked cells.</summary>
    public static BagSpace Unblocked(GridSize grid) => new(grid, Array.Empty<Cell>());
}

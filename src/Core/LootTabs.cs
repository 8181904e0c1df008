/*
 * Lists the owner ids that should get a loot tab. Nothing is added outside dual-bag mode or while
 * exploring. Drone places are skipped, and owners already shown are left out.
 */
using System;
using System.Collections.Generic;

namespace StorageHub.Core;

public static class LootTabs
{
    public static IReadOnlyList<long> ToAdd(
        bool isDualBag,
        bool isExploring,
        IEnumerable<Place> homes,
        IEnumerable<long> shown)
    {
        if (!isDualBag || isExploring) return Array.Empty<long>();

        var known = new HashSet<long>(shown);
        var missing = new List<long>();
        foreach (var home in homes)
        {
            if (home.IsDrone) continue;
            // known.Add fails for ids already shown or already collected, so each owner is added
            // once.
            if (known.Add(home.OwnerId)) missing.Add(home.OwnerId);
        }

        return missing;
    }

    public readonly record struct Place(long OwnerId, bool IsDrone);
}

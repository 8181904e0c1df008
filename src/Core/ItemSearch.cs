/*
 * Drops stacks whose owner has no storage, groups the rest by config id into rows, keeps rows
 * whose name holds every query word, and sorts them. Each row splits its stacks by owner, orders
 * those locations like inventory.Storages, and sums counts per storage and overall.
 */
namespace StorageHub.Core;

public static class ItemSearch
{
    /// Kinds are sorted by name (case-insensitive, ties broken by config id);
    /// every word of the query must appear in the name.
    public static IReadOnlyList<ItemRow> Find(Inventory inventory, string query)
    {
        // An empty or all-space query yields no words, so All is true and every kind matches.
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Maps owner id to storage and its position; ToDictionary throws if two storages share an
        // owner id.
        var storageOrder = inventory.Storages.Select((storage, index) => (storage, index)).ToDictionary(entry => entry.storage.OwnerId);

        return inventory.Stacks
            .Where(stack => storageOrder.ContainsKey(stack.OwnerId))
            .GroupBy(stack => stack.ConfigId)
            .Select(kind => ToRow(kind, inventory.ItemName(kind.Key), storageOrder))
            .Where(row => words.All(word => row.Name.Contains(word, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(row => row.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(row => row.ConfigId)
            .ToList();
    }

    private static ItemRow ToRow(IGrouping<int, ItemStack> kind, string name,
                                 IReadOnlyDictionary<long, (Storage storage, int index)> storageOrder)
    {
        var locations = kind.GroupBy(stack => stack.OwnerId)
            .OrderBy(held => storageOrder[held.Key].index)
            .Select(held => new Location(storageOrder[held.Key].storage, held.Sum(stack => stack.Count), held.ToList()))
            .ToList();
        // The row total is the sum of per-storage counts, which equals the sum over all stacks of
        // this kind.
        return new ItemRow(kind.Key, name, locations.Sum(location => location.Count), locations);
    }
}

/*
 * Builds the item catalog as an iterator that the caller steps one element per frame. At the end
 * it hands the ordered items and a JSON array of their rows to a callback.
 */
namespace StorageHub.Core;

/// <summary>
/// The catalog, built across frames. It waits until the icons are in, then gathers the items
/// and their icons one per frame. `done` runs once, with the rows in catalog order and the
/// whole of the JSON to hand the view.
/// </summary>
public static class CatalogBuild
{
    public static IEnumerable<bool> Steps(
        Func<bool> areIconsIn,
        IEnumerable<int> ids,
        Func<int, CatalogItem?> entryOf,
        Func<int, string?> iconOf,
        Action<IReadOnlyList<CatalogItem>, string> done)
    {
        // false means it is still waiting for icons. Every later step yields true.
        while (!areIconsIn())
        {
            yield return false;
        }

        var items = new List<CatalogItem>();

        foreach (var id in ids)
        {
            // Ids with no entry are dropped, but each one still takes a frame.
            var item = entryOf(id);

            if (item is not null)
            {
                items.Add(item);
            }

            yield return true;
        }

        var ordered = HubView.CatalogOrder(items);
        var rows = new List<string>(ordered.Count);

        // One yield separates reading the models from reading what they look like.
        yield return true;

        foreach (var item in ordered)
        {
            rows.Add(HubView.CatalogRow(item, iconOf(item.ConfigId)));

            yield return true;
        }

        // done runs only if the caller steps the iterator to its end. With no items the JSON is
        // "[]".
        done(ordered, "[" + string.Join(",", rows) + "]");
    }
}

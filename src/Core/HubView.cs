/*
 * Builds the panel's JSON by hand with StringBuilder and interpolation instead of a serializer.
 * Every text value therefore goes through Str, and every number is formatted with the invariant
 * culture so a player's locale cannot change digits or signs. Storage ids are written as JSON
 * strings by Id, which keeps 64-bit owner ids exact when JavaScript parses them. Item icons come
 * from the caller's iconOf callback once per row, with a null result written as JSON null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace StorageHub.Core;

/// <summary>
/// Serializes the in-memory <see cref="Inventory"/> into the JSON shape the WebView panel
/// consumes (<c>{storages, items, rot, keep, canSplit}</c>). Pure construction — no game
/// access — so it is unit-testable on its own. <c>items[].at</c> refers to storages by id,
/// so the storage list is referenced, never duplicated.
/// A null <c>rot</c> list is emitted as an empty array.
/// </summary>
public static class HubView
{
    // Valid inside a JSON string, but line terminators in JavaScript source, so they are
    // always Unicode-escaped.
    private const char LineSeparator = '\u2028';
    private const char ParagraphSeparator = '\u2029';

    /// <summary>
    /// Sections are written in a fixed key order. A null keep becomes a view with IsOn true and no
    /// rows, so the panel always receives a keep object with a rows array.
    /// </summary>
    public static string Build(
        Inventory inventory,
        Func<int, string?> iconOf,
        IReadOnlyList<RotRow>? rot = null,
        KeepView? keep = null,
        bool canSplit = true)
    {
        var json = new StringBuilder(4096);
        // Only bays of kind Drone get a "drone":true flag. Other bays and the material-rack and
        // robot flags are not emitted. KindName throws for any kind outside its four cases, so
        // adding a StorageKind means extending it.
        var storages = inventory.Storages.Select(storage =>
            $"{{\"id\":{Id(storage.OwnerId)},\"name\":{Str(storage.Name)},\"kind\":{Str(KindName(storage.Kind))}" +
            $"{(storage.Bay == DroneBay.Drone ? ",\"drone\":true" : "")}}}");
        // The rows ItemSearch.Find returns for an empty query become the items array, in the order
        // Find yields them.
        var items = ItemSearch.Find(inventory, "")
            .Select(row => ItemJson(row, iconOf(row.ConfigId)));
        var rotJson = (rot ?? Array.Empty<RotRow>())
            .Select(row => RotJson(row, iconOf(row.ConfigId)));
        var keepView = keep ?? new KeepView(true, Array.Empty<KeepRow>());
        var keepJson = keepView.Rows.Select(row => KeepJson(row, iconOf(row.ConfigId)));
        // The Select calls above are lazy, so iconOf and the row formatters actually run here,
        // inside AppendJoin, one section after another.
        json.Append("{\"storages\":[")
            .AppendJoin(',', storages)
            .Append("],\"items\":[")
            .AppendJoin(',', items)
            .Append("],\"rot\":[")
            .AppendJoin(',', rotJson)
            .Append("],\"keep\":{\"on\":")
            .Append(keepView.IsOn ? "true" : "false")
            .Append(",\"rows\":[")
            .AppendJoin(',', keepJson)
            .Append("]},\"canSplit\":")
            .Append(canSplit ? "true" : "false")
            .Append('}');
        return json.ToString();
    }

    /// <summary>
    /// Rows are drawn in CatalogOrder's order, so an empty input gives "[]".
    /// </summary>
    public static string Catalog(IEnumerable<CatalogItem> items, Func<int, string?> iconOf)
        => "[" + string.Join(",", CatalogOrder(items)
            .Select(item => CatalogRow(item, iconOf(item.ConfigId)))) + "]";

    /// <summary>Exposed so a caller can match row <c>N</c> of a rendered catalog back to the
    /// same item it was drawn from without re-running this sort itself.</summary>
    public static List<CatalogItem> CatalogOrder(IEnumerable<CatalogItem> items)
        => items.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.ConfigId)
            .ToList();

    public static string CatalogRow(CatalogItem item, string? icon)
        => $"{{\"id\":{Num(item.ConfigId)},\"name\":{Str(item.Name)},\"icon\":{Icon(icon)}}}";

    /// <summary>A quoted JSON string literal, always. Escapes control characters, <c>&lt;</c>
    /// and the line/paragraph separators too, so the result is safe to emit directly into a
    /// JavaScript snippet rather than only into a JSON host. Public so a caller that emits its
    /// own small JSON fragments can escape through the one shared implementation.
    /// </summary>
    public static string Str(string? text)
    {
        // A null text is treated as empty and becomes the two-character literal "".
        var value = new StringBuilder((text?.Length ?? 0) + 2).Append('"');
        foreach (var ch in text ?? "")
            switch (ch)
            {
                case '"': value.Append("\\\""); break;
                case '\\': value.Append("\\\\"); break;
                // Control, html-significant and line-separator characters are always escaped —
                // there is no safe place to emit them raw.
                case < ' ' or '<' or LineSeparator or ParagraphSeparator:
                    value.Append("\\u").Append(((int) ch).ToString("x4", CultureInfo.InvariantCulture));
                    break;
                default:
                    value.Append(ch);
                    break;
            }
        return value.Append('"').ToString();
    }

    /// <summary>
    /// Each location becomes a two-element array of storage id and count, such as ["42",3]. The
    /// total is copied from row.Total and not summed from these locations.
    /// </summary>
    private static string ItemJson(ItemRow row, string? icon)
    {
        var at = row.Locations.Select(
            location => $"[{Id(location.Storage.OwnerId)}," +
                        $"{location.Count.ToString(CultureInfo.InvariantCulture)}]");
        return
            $"{{\"id\":{row.ConfigId.ToString(CultureInfo.InvariantCulture)}" +
            $",\"name\":{Str(row.Name)},\"icon\":{(icon is null ? "null" : Str(icon))}" +
            $",\"total\":{row.Total.ToString(CultureInfo.InvariantCulture)}" +
            $",\"at\":[{string.Join(",", at)}]}}";
    }

    private static string KeepJson(KeepRow row, string? icon)
        => $"{{\"id\":{Num(row.ConfigId)},\"name\":{Str(row.Name)},\"icon\":{Icon(icon)}" +
           $",\"amount\":{Num(row.Amount)},\"held\":{Num(row.Held)}}}";

    private static string Num(int value) => value.ToString(CultureInfo.InvariantCulture);

    private static string Icon(string? icon) => icon is null ? "null" : Str(icon);

    /// <summary>
    /// The "left" key carries the readable Label text, and "hours" carries HoursLeft as a number.
    /// "at" uses the same string id form as storages[].id, so the panel can match the two.
    /// </summary>
    private static string RotJson(RotRow row, string? icon)
        => $"{{\"id\":{row.ConfigId.ToString(CultureInfo.InvariantCulture)},\"name\":{Str(row.Name)}" +
           $",\"icon\":{(icon is null ? "null" : Str(icon))}" +
           $",\"count\":{row.Count.ToString(CultureInfo.InvariantCulture)}" +
           $",\"at\":{Id(row.OwnerId)},\"where\":{Str(row.Where)},\"left\":{Str(row.Label)}" +
           $",\"urgent\":{(row.IsUrgent ? "true" : "false")},\"hours\":{Num(row.HoursLeft)}}}";

    /// <summary>
    /// Example: FloorOwnerId is written as the quoted string "-9223372036854775808", not as a bare
    /// number.
    /// </summary>
    private static string Id(long ownerId) => Str(ownerId.ToString(CultureInfo.InvariantCulture));

    private static string KindName(StorageKind kind) => kind switch
    {
        StorageKind.Bag => "bag", StorageKind.Furniture => "storage",
        StorageKind.Drawer => "drawer", StorageKind.Basket => "basket",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "unknown storage kind"),
    };
}

/*
 * Builds the JSON the hub panel draws for one station: a kind label, every listed furniture
 * storage with its items, and optional tab ids and an away flag. Build walks the inventory's
 * storages. StorageJson groups each storage's stacks by config id and orders the groups
 * wished-first, then by name. ItemJson folds one group into a single entry with its summed count
 * and an ok flag taken from the caller's usability check. UsableByKind wraps a per-config check in
 * a cache so repeated stacks of one item cost one call, and KindName and Parse map kinds to their
 * wire names and back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace StorageHub.Core;

/// <summary>The screen the player has open, named on the wire by KindName; None is no station.</summary>
public enum StationKind
{
	None,
	Inventory,
	Cooking,
	RatCage,
	Brew,
	Dye,
	Shredder,
	Compressor,
	Trade,
	Workbench,
	Basket,
	Storage,
}

/// <summary>
/// A station owns whatever inventory its Il2Cpp panel works on. The home hub and an open
/// station are the same view over different rows, so a station reads that subset, ranks
/// its items, and flags them by what the panel will accept - no rules of its own.
/// </summary>
public static class StationView
{
	/// <param name="inventory">the full index every storage row and item label resolves against</param>
	/// <param name="kind">the station's category, named on the wire for the client's header label</param>
	/// <param name="isUsable">whether the open station takes a stack as-is</param>
	/// <param name="iconOf">a url for the item's icon, or null while it loads</param>
	/// <param name="isWished">whether this item sits on the open kind's keep list; the client dims and sorts on it</param>
	/// <param name="tabs">the tab names, for the two stations whose tabs are named rather than numbered</param>
	/// <param name="isAway">the middleman was sent to its deliveries tab; the client opens there</param>
	/// <param name="canTake">false when the client must offer no take from this list</param>
	public static string Build(Inventory inventory, StationKind kind,
		Func<ItemStack, bool> isUsable, Func<int, string?> iconOf, Func<int, bool>? isWished = null,
		IReadOnlyList<long>? tabs = null, bool isAway = false, bool canTake = true)
	{
		// With no wish check given, no item is wished, so the ordering falls back to names alone.
		var wished = isWished ?? (_ => false);
		// Lazy: each storage's JSON is built only when AppendJoin enumerates it below, so the
		// usability, icon and wish callbacks run during that append.
		var storages = inventory.Storages
			.Where(IsListed)
			.Select(storage => StorageJson(inventory, storage, isUsable, iconOf, wished));
		// Keys go out in a fixed order: kind, storages, then tabs and away only when present.
		var result = new StringBuilder(capacity: 4096)
			.Append("{\"kind\":").Append(HubView.Str(KindName(kind)))
			.Append(",\"storages\":[").AppendJoin(',', storages).Append(']');
		// Tab ids are written as strings through Id, the same form that storage and item ids take.
		if (tabs != null)
			result.Append(",\"tabs\":[").AppendJoin(',', tabs.Select(Id)).Append(']');
		// The away key is written only when it is set; a client sees no key at all in the other
		// case.
		if (isAway)
			result.Append(",\"away\":true");
		// Likewise the take key appears only when the list offers no take.
		if (!canTake)
			result.Append(",\"take\":false");
		return result.Append('}').ToString();
	}

	/// <summary>Whether the kind takes an item by its kind alone, so its gate can memoise on that.</summary>
	public static bool TakesByKindOnly(StationKind kind) =>
		kind != StationKind.RatCage;

	/// <summary>Memoises a by-kind answer: every stack of an item passes through the same check.</summary>
	public static Func<ItemStack, bool> UsableByKind(Func<int, bool> takes)
	{
		// The cache lives inside the returned closure, so each call starts empty, and an answer
		// never changes for that closure's lifetime; it fits only kinds for which TakesByKindOnly
		// is true.
		var answers = new Dictionary<int, bool>();
		return stack => {
			// Example: three stacks of config 12 call takes(12) once, and the other two read the
			// stored answer.
			if (!answers.TryGetValue(stack.ConfigId, out var usable)) answers[stack.ConfigId] = usable = takes(stack.ConfigId);
			return usable;
		};
	}

	/// <summary>
	/// Throws on a kind without a wire name rather than sending an unknown label.
	/// </summary>
	public static string KindName(StationKind kind) => kind switch {
		StationKind.Inventory => "inventory",
		StationKind.Cooking => "cooking",
		StationKind.RatCage => "ratcage",
		StationKind.Brew => "brew",
		StationKind.Dye => "dye",
		StationKind.Shredder => "shredder",
		StationKind.Compressor => "compressor",
		StationKind.Trade => "trade",
		StationKind.Workbench => "workbench",
		StationKind.Basket => "basket",
		StationKind.Storage => "storage",
		_ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "unknown station"),
	};

	/// <summary>
	/// The inverse of KindName, but an unknown name yields null instead of throwing, so callers
	/// must handle that case.
	/// </summary>
	public static StationKind? Parse(string name) => name switch {
		"inventory" => StationKind.Inventory,
		"cooking" => StationKind.Cooking,
		"ratcage" => StationKind.RatCage,
		"brew" => StationKind.Brew,
		"dye" => StationKind.Dye,
		"shredder" => StationKind.Shredder,
		"compressor" => StationKind.Compressor,
		"trade" => StationKind.Trade,
		"workbench" => StationKind.Workbench,
		"basket" => StationKind.Basket,
		"storage" => StationKind.Storage,
		_ => null,
	};

	// Only furniture is listed: the bag is the player, and a drone's bay has no screen to open.
	private static bool IsListed(Storage storage) =>
		storage.Kind == StorageKind.Furniture && storage.Bay != DroneBay.Drone;

	private static string StorageJson(Inventory inventory, Storage storage,
		Func<ItemStack, bool> isUsable, Func<int, string?> iconOf, Func<int, bool> isWished)
	{
		// Grouping happens within this storage only, so the same item kept in two storages appears
		// once in each.
		var items = inventory.Stacks
			.Where(stack => stack.OwnerId == storage.OwnerId)
			.GroupBy(stack => stack.ConfigId)
			.Select(kind => ItemJson(inventory.ItemName(kind.Key), kind.ToList(), isUsable, iconOf(kind.Key), isWished(kind.Key)))
			.OrderByDescending(item => item.isWished)
			.ThenBy(item => item.name, StringComparer.OrdinalIgnoreCase)
			.Select(item => item.json);
		// The storage id goes out as a string through Id, and the item entries arrive already
		// sorted.
		return $"{{\"id\":{Id(storage.OwnerId)},\"name\":{HubView.Str(storage.Name)},\"items\":[{string.Join(",", items)}]}}";
	}

	private static (string name, bool isWished, string json)
		ItemJson(string name, IReadOnlyList<ItemStack> stacks, Func<ItemStack, bool> isUsable, string? icon, bool isWished)
	{
		// GroupBy never yields an empty group, so stacks[0] always exists; the first stack that
		// passes is the one whose ids are sent, and only when none passes does the first stack
		// stand in with ok false.
		var usable = stacks.FirstOrDefault(isUsable);
		var chosen = usable ?? stacks[0];
		// The count sums the whole group: stacks of 20 and 5 read 25, whichever stack was chosen
		// for the ids.
		var count = stacks.Sum(static stack => stack.Count).ToString(CultureInfo.InvariantCulture);
		// Icon is JSON null while its url is unknown, and the wish key is added only for wished
		// items.
		var json = $"{{\"item\":{Id(chosen.ItemId)},\"cfg\":{chosen.ConfigId.ToString(CultureInfo.InvariantCulture)}"
			+ $",\"name\":{HubView.Str(name)},\"count\":{count}"
			+ $",\"icon\":{(icon == null ? "null" : HubView.Str(icon))}"
			+ $",\"ok\":{(usable == null ? "false" : "true")}{(isWished ? ",\"wish\":true" : "")}}}";
		return (name, isWished, json);
	}

	/// <summary>
	/// Ids are written as JSON strings, not numbers.
	/// </summary>
	private static string Id(long id) => HubView.Str(id.ToString(CultureInfo.InvariantCulture));
}

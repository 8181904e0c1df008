/*
 * Records describing the base's storage: each Storage is keyed by OwnerId, and each ItemStack
 * points at its storage through that same OwnerId. An Inventory bundles storages, stacks and item
 * names into one snapshot. Lookups by id fall back to placeholder text instead of failing, so a
 * stack whose config id has no name, or whose owner is not a listed storage, still renders. Floor
 * items carry the FloorOwnerId sentinel, which StorageName checks before searching the storages.
 */
using System.Collections.Generic;
using System.Linq;

namespace StorageHub.Core;

/// <summary>One place items are kept: the backpack, a cabinet, a drawer or a basket.</summary>
/// <param name="Bay">Which drone bay, if any, this storage belongs to.</param>
/// <param name="IsRobotPutOff">A chest that robots deliver materials into.</param>
public sealed record Storage(
    long OwnerId,
    string Name,
    StorageKind Kind,
    DroneBay Bay = DroneBay.None,
    bool IsMaterialRack = false,
    bool IsRobotPutOff = false)
{
    /// <summary>
    /// Any Bay value other than None marks the storage as a drone bay.
    /// </summary>
    public bool IsDroneBay => Bay != DroneBay.None;
}

/// <summary>What a storage is to the player; HubView names each on the wire.</summary>
public enum StorageKind
{
    Bag,
    Furniture,
    Drawer,
    Basket,
}

/// <summary>The mod's own word for a drone bay: a hub, a drone, or neither.</summary>
public enum DroneBay
{
    None,
    Hub,
    Drone,
}

/// <param name="ItemId">Stable key of the stack in the save.</param>
public sealed record ItemStack(long ItemId, int ConfigId, int Count, long OwnerId);

/// <summary>
/// An immutable snapshot of the base's storage.
/// </summary>
/// <param name="Stacks">Every stack across every storage, including the floor (<see cref="FloorOwnerId"/>).</param>
/// <param name="IsChinese">Whether names and labels are given in Chinese.</param>
public sealed record Inventory(
    IReadOnlyList<Storage> Storages,
    IReadOnlyList<ItemStack> Stacks,
    IReadOnlyDictionary<int, string> ItemNames,
    bool IsChinese = false)
{
    /// <summary>An inventory with nothing in it — for tests and for "not loaded yet" states.</summary>
    public static readonly Inventory Empty = new(
        new List<Storage>(), new List<ItemStack>(), new Dictionary<int, string>());

    /// <summary>
    /// The owner id that addresses items lying on the floor, which belong to no storage.
    /// </summary>
    public const long FloorOwnerId = long.MinValue;

    /// <summary>The player's own bag, or null when there is none.</summary>
    public Storage? Bag => Storages.FirstOrDefault(storage => storage.Kind == StorageKind.Bag);

    /// <summary>
    /// A config id missing from ItemNames yields text built by Texts.UnnamedItem from IsChinese and
    /// the id.
    /// </summary>
    public string ItemName(int configId)
        => ItemNames.TryGetValue(configId, out var name)
            ? name
            : Texts.UnnamedItem.Say(IsChinese, configId);

    /// <summary>
    /// The floor sentinel is tested first. Otherwise the first storage with this owner id wins, so
    /// a duplicate id resolves to the earliest listed one, and no match gives Texts.UnnamedStorage
    /// text with the id.
    /// </summary>
    public string StorageName(long ownerId)
        => ownerId == FloorOwnerId
            ? Texts.Floor.Pick(IsChinese)
            : Storages.FirstOrDefault(storage => storage.OwnerId == ownerId)?.Name
              ?? Texts.UnnamedStorage.Say(IsChinese, ownerId);
}

/// <summary>How much of one item a single storage holds, and in which stacks.</summary>
public sealed record Location(Storage Storage, int Count, IReadOnlyList<ItemStack> Stacks);

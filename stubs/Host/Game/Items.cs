// Stand-in for the game: items in bags on grids and on the floor (GameCore.HotUpdate.Battle.Logic).
// ItemManager holds the truth: one live list of stacks per bag owner. The UI item cache
// (State_Data_Item.OwnerCache) is rebuilt from these lists whenever it is asked for.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameCore.HotUpdate.ReduxUI;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Il2Cpp = Il2CppSystem.Collections.Generic;

namespace GameCore.HotUpdate.Battle.Logic;

/// <summary>One stack of items. StartTime and TimeLeft are in hours; BagPos is the top-left cell.</summary>
public sealed class ItemData : Il2CppObjectBase
{
    public long InstanceId { get; set; }
    public long OwnerId { get; set; }
    public int ItemConfigId { get; set; }
    public int ItemCount { get; set; }
    public int StartTime { get; set; }
    public int TimeLeft { get; set; }
    public int UseTimes { get; set; }
    public int MaxUseTimes { get; set; }
    public int InstanceBurnValue { get; set; }
    public int InstanceWeight { get; set; }
    public float PresetShelfScale { get; set; } = 1f;
    public float TimeLeftFrac { get; set; }
    public float TimeScale { get; set; } = 1f;
    public bool Polluted { get; set; }
    public bool IsMapPreset { get; set; }
    public bool NoPackage { get; set; }
    public Il2CppStructArray<float>? InstanceVD { get; set; }
    public Il2CppStructArray<float>? InstanceEffectEnd { get; set; }
    public Vector2Int ItemSize { get; set; } = new(1, 1);
    public Vector2Int BagPos { get; set; }

    /// <summary>Whether two stacks are the same kind of item with the same clock, so they may share a stack.</summary>
    public bool StacksWith(ItemData other) =>
        other.ItemConfigId == ItemConfigId && other.StartTime == StartTime && other.TimeLeft == TimeLeft
        && other.Polluted == Polluted && other.PresetShelfScale == PresetShelfScale;

    /// <summary>A copy of this stack with another id and count, in no bag yet.</summary>
    public ItemData Copy(long instanceId, int count) => new()
    {
        InstanceId = instanceId, OwnerId = 0, ItemConfigId = ItemConfigId, ItemCount = count,
        StartTime = StartTime, TimeLeft = TimeLeft, PresetShelfScale = PresetShelfScale, TimeScale = TimeScale,
        Polluted = Polluted, ItemSize = ItemSize, BagPos = BagPos,
    };
}

public sealed class ItemManager : Il2CppObjectBase
{
    private readonly Dictionary<long, Il2Cpp.List<ItemData>> _bags = new();
    private readonly Dictionary<long, Vector2Int> _sizes = new();
    private long _lastId;

    /// <summary>Every bag owner, in the order the bags were made.</summary>
    public IEnumerable<long> Owners => _bags.Keys;

    /// <summary>Gives an owner an empty bag of cols x rows.</summary>
    public void AddBag(long ownerId, Vector2Int size)
    {
        _bags[ownerId] = new Il2Cpp.List<ItemData>();
        _sizes[ownerId] = size;
    }

    /// <summary>A fresh item id, above every id handed out or noted so far.</summary>
    public long NewId() => ++_lastId;

    public void NoteId(long id) => _lastId = Math.Max(_lastId, id);

    /// <summary>A new stack of an item row with the clock starting now, in no bag yet.</summary>
    public ItemData NewItem(int configId, int count)
    {
        var row = GameNow.Config?.Row(configId);
        return new ItemData
        {
            InstanceId = NewId(), ItemConfigId = configId, ItemCount = count,
            StartTime = (int)GameNow.NowHours, TimeLeft = Math.Max(0, row?.Life ?? 0),
            ItemSize = new Vector2Int(row?.Width ?? 1, row?.Height ?? 1),
        };
    }

    public Il2Cpp.List<ItemData>? GetItemDataList(long ownerId) => _bags.TryGetValue(ownerId, out var bag) ? bag : null;

    public Vector2Int GetOwnerBagSize(long ownerId) => _sizes.TryGetValue(ownerId, out var size) ? size : default;

    public void IncreaseItemCount(ItemData item, int count) => item.ItemCount += count;

    /// <summary>Lowers the count; a stack left with nothing leaves its bag.</summary>
    public void DecreaseItemCount(ItemData item, int count)
    {
        item.ItemCount -= count;
        if (item.ItemCount <= 0)
            Detach(item);
    }

    public void ForceRemoveItem(long instanceId)
    {
        foreach (var bag in _bags.Values)
            foreach (var item in bag.Where(item => item.InstanceId == instanceId).ToList())
                bag.Remove(item);
    }

    /// <summary>Moves a whole stack into another bag: onto part stacks first, the rest at a free spot. False when it does not all fit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryQuickMoveItem(long instanceId, long fromOwnerId, long toOwnerId, bool merge, bool silent)
    {
        var item = GetItemDataList(fromOwnerId)?.FirstOrDefault(held => held.InstanceId == instanceId && held.ItemCount > 0);
        if (item is null || fromOwnerId == toOwnerId)
            return false;
        var count = item.ItemCount;
        return Put(item, toOwnerId, whole: true, merge: merge) == count;
    }

    /// <summary>
    /// Puts as much of a stack as fits into an owner's bag: onto part stacks of the same kind (when
    /// merging), then the rest at the first free spot. With whole, nothing moves unless all of it
    /// fits. Returns the units put.
    /// </summary>
    public int Put(ItemData item, long ownerId, bool whole, bool merge)
    {
        if (!_bags.TryGetValue(ownerId, out var bag) || item.ItemCount <= 0)
            return 0;
        var limit = Math.Max(1, GameNow.Config?.Row(item.ItemConfigId)?.StackLimit ?? 1);
        var parts = merge
            ? bag.Where(part => part != item && part.ItemCount > 0 && part.ItemCount < limit && part.StacksWith(item)).ToList()
            : new List<ItemData>();
        var spot = FreeSpot(bag.Where(other => other != item), GetOwnerBagSize(ownerId), item.ItemSize);
        var count = item.ItemCount;
        if (whole && spot is null && parts.Sum(part => limit - part.ItemCount) < count)
            return 0;

        var left = count;
        foreach (var part in parts)
        {
            var take = Math.Min(limit - part.ItemCount, left);
            part.ItemCount += take;
            left -= take;
        }
        if (left > 0 && spot is { } at)
        {
            Detach(item);
            item.ItemCount = left;
            item.OwnerId = ownerId;
            item.BagPos = at;
            bag.Add(item);
            return count;
        }
        item.ItemCount = left;
        if (left == 0)
            Detach(item);
        return count - left;
    }

    /// <summary>Splits units off a stack into a new stack (new id) on the same cell of the same bag.</summary>
    public ItemData SplitOff(ItemData item, int count)
    {
        var split = item.Copy(NewId(), count);
        split.OwnerId = item.OwnerId;
        item.ItemCount -= count;
        GetItemDataList(item.OwnerId)?.Add(split);
        return split;
    }

    /// <summary>The first cell, row by row, where an item of this size lies on nothing else.</summary>
    public static Vector2Int? FreeSpot(IEnumerable<ItemData> occupied, Vector2Int grid, Vector2Int size)
    {
        var taken = occupied.Where(other => other.ItemCount > 0).ToList();
        for (var y = 0; y + size.y <= grid.y; y++)
            for (var x = 0; x + size.x <= grid.x; x++)
                if (!taken.Any(other => x < other.BagPos.x + other.ItemSize.x && other.BagPos.x < x + size.x
                                     && y < other.BagPos.y + other.ItemSize.y && other.BagPos.y < y + size.y))
                    return new Vector2Int(x, y);
        return null;
    }

    /// <summary>The game's own sort: by category, item and count, each at the first free cell; the fixed ids stay put.</summary>
    public void LayOut(long ownerId, ICollection<long> fixedIds)
    {
        var bag = GetItemDataList(ownerId);
        if (bag is null)
            return;
        var placed = bag.Where(item => fixedIds.Contains(item.InstanceId)).ToList();
        var moving = bag.Where(item => item.ItemCount > 0 && !fixedIds.Contains(item.InstanceId))
            .OrderBy(item => GameNow.Config?.Row(item.ItemConfigId)?.Category ?? 0)
            .ThenBy(item => item.ItemConfigId).ThenByDescending(item => item.ItemCount).ThenBy(item => item.InstanceId)
            .ToList();
        foreach (var item in moving)
        {
            if (FreeSpot(placed, GetOwnerBagSize(ownerId), item.ItemSize) is { } at)
                item.BagPos = at;
            placed.Add(item);
        }
    }

    private void Detach(ItemData item) => GetItemDataList(item.OwnerId)?.Remove(item);

    public bool IsCookingFurnitureBag(long ownerId) => OwnRules(ownerId) == "cooking";

    public bool IsInCompostBin(long ownerId) => OwnRules(ownerId) == "compost";

    public static bool IsMaterialRackOwner(long ownerId) =>
        GameNow.Furniture(ownerId) is { } furniture && (GameNow.Config?.IsMaterialRackFurniture(furniture.AgentConfigId) ?? false);

    public static bool IsSyntheticBagOwner(long ownerId) => OwnRules(ownerId) == "synthetic";

    public static bool IsLockedBagOwner(long ownerId) => OwnRules(ownerId) == "locked";

    public static bool IsHotPotWorkbench(long ownerId) => OwnRules(ownerId) == "hotpot";

    public static bool IsExcludedFromCostPool(long furnitureInstanceId) => GameNow.Furniture(furnitureInstanceId)?.IsExcludedFromCostPool ?? false;

    private static string? OwnRules(long ownerId) => GameNow.Furniture(ownerId)?.OwnRules;

    /// <summary>Writes the cell as asked; overlaps and off-grid cells are the caller's to repair.</summary>
    public bool SetBagPosSafe(ItemData item, Vector2Int pos, bool notify)
    {
        item.BagPos = pos;
        return true;
    }

    /// <summary>Redraws both open bag screens; nothing is drawn here.</summary>
    public void SyncBothBags(long partnerId, long ownerId)
    {
    }

    /// <summary>The containers the drone trade window offers: the home's fridges and cabinets.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Il2Cpp.List<TradeContainerInfo> CollectTradeContainers(long droneOwnerId)
    {
        var containers = new Il2Cpp.List<TradeContainerInfo>();
        foreach (var furniture in GameNow.World?._AgentManager?.Furnitures ?? new List<Furniture>())
            if ((furniture.IsFridge || furniture.IsCabinet) && furniture.InstanceId != droneOwnerId)
                containers.Add(new TradeContainerInfo { OwnerId = furniture.InstanceId, FurnitureConfigId = furniture.AgentConfigId, IsFridge = furniture.IsFridge });
        return containers;
    }
}

/// <summary>Loot on the floor.</summary>
public sealed class DropItem : Il2CppObjectBase
{
    public DropItem()
    {
    }

    /// <summary>Another view of the drop at this pointer.</summary>
    public DropItem(IntPtr pointer) : base(pointer)
    {
    }

    public long InstanceId { get; set; }

    public ItemData Item { get; set; } = new();

    public bool IsWaveLoot { get; set; }

    public bool HasItem => Item is { ItemCount: > 0 };
}

public sealed class DropItemManager : Il2CppObjectBase
{
    /// <summary>The drops lying in the home.</summary>
    public List<DropItem> Drops { get; } = new();

    public void GetDropItemsInHome(Il2Cpp.List<DropItem> into)
    {
        foreach (var drop in Drops)
            into.Add(drop);
    }

    /// <summary>A fresh view of the drop with this drop id or item id; null when it is gone.</summary>
    public DropItem? FindDropItem(long id) =>
        Find(id) is { } drop ? new DropItem(drop.Pointer) { InstanceId = drop.InstanceId, Item = drop.Item, IsWaveLoot = drop.IsWaveLoot } : null;

    /// <summary>Moves as much of a drop as fits into a bag; the drop shrinks, or goes at 0.</summary>
    public bool TryPickupItem(long id, long targetOwnerId, out int taken, bool silent)
    {
        taken = 0;
        var items = GameNow.World?._ItemManager;
        if (Find(id) is not { } drop || items is null)
            return false;
        var count = drop.Item.ItemCount;
        taken = items.Put(drop.Item, targetOwnerId, whole: false, merge: true);
        if (taken == count)
            Drops.Remove(drop);
        return taken > 0;
    }

    /// <summary>Lays a stack on the floor as a new drop.</summary>
    public DropItem Drop(ItemData item, long dropId, bool isWaveLoot = false)
    {
        item.OwnerId = 0;
        var drop = new DropItem { InstanceId = dropId, Item = item, IsWaveLoot = isWaveLoot };
        Drops.Add(drop);
        return drop;
    }

    private DropItem? Find(long id) => Drops.FirstOrDefault(drop => drop.HasItem && (drop.InstanceId == id || drop.Item.InstanceId == id));
}

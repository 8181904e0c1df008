/*
 * Holds what is needed to read items from the game's memory: two RawDictionary readers, a cache of
 * held pointers by owner, and the byte offsets of the item fields that an Item copies out.
 * _hasLearned and _isDirect record whether the layout has been learned and whether direct reading
 * is still in use.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using StorageHub.Core;
using UnityEngine;
using static StorageHub.Core.OwnerResolution;

namespace StorageHub.Adapters;

// Whole stacks of the game's items, read straight from the game's memory through its dictionaries, without allocating a wrapper per item.
// When that fails, reading goes through the game's objects instead.
internal sealed class RawItemCache(Action<string> log)
{
    private readonly Action<string> _log = log;
    private bool _hasLearned;
    private bool _isDirect;
    private RawDictionary? _owners;
    private RawDictionary? _held;

    private readonly Dictionary<long, nint> _heldByOwner = [];

    private nint _itemClass;
    private int _logicIdAt;
    private int _ownerIdAt;
    private int _itemCountAt;
    private int _itemConfigIdAt;
    private int _startTimeAt;
    private int _timeLeftAt;
    private int _presetShelfScaleAt;

    /// <summary>The entries of the dictionary being read, reused from read to read.</summary>
    private readonly List<(long Key, nint Value)> _entries = [];

    /// <summary>
    /// Learns the layout on the first call and, while direct reading is on, notes where each
    /// owner's items are. False sends every storage of this read through the objects.
    /// </summary>
    public bool TryOpen(Il2CppSystem.Collections.Generic.Dictionary<long, Il2CppSystem.Collections.Generic.Dictionary<long, GameCore.HotUpdate.ReduxUI.Data_Item>> ownerCache)
    {
        if (!_hasLearned)
        {
            _hasLearned = true;
            _isDirect = Learn() || GiveUp("the item layout");
        }
        // Pointers found for an earlier read may be stale, so the owners are looked up again.
        _heldByOwner.Clear();
        if (!_isDirect)
        {
            return false;
        }
        _entries.Clear();
        if (!_owners!.TryRead(ownerCache.Pointer, _entries))
        {
            return GiveUp("the owner cache");
        }
        foreach (var (owner, held) in _entries)
        {
            _heldByOwner[owner] = held;
        }
        return true;
    }

    /// <summary>
    /// Appends the items the owner holds. False turns direct reading off, and this storage and
    /// every later one are read through the objects.
    /// </summary>
    public bool TryAddHeld(long ownerId, List<Item> into)
    {
        if (!_isDirect)
        {
            return false;
        }
        if (Resolve(ownerId, out var held) == Absent)
        {
            return true;
        }
        _entries.Clear();
        if (!_held!.TryRead(held, _entries))
        {
            return GiveUp($"the items of owner {ownerId}");
        }
        foreach (var (_, item) in _entries)
        {
            if (item == IntPtr.Zero || IL2CPP.il2cpp_object_get_class(item) != _itemClass)
            {
                return GiveUp("an item");
            }
            into.Add(new Item(
                item,
                Marshal.ReadInt64(item, _logicIdAt),
                Marshal.ReadInt64(item, _ownerIdAt),
                Marshal.ReadInt32(item, _itemCountAt),
                Marshal.ReadInt32(item, _itemConfigIdAt),
                Marshal.ReadInt32(item, _startTimeAt),
                Marshal.ReadInt32(item, _timeLeftAt),
                BitConverter.Int32BitsToSingle(Marshal.ReadInt32(item, _presetShelfScaleAt))));
        }
        return true;
    }

    private OwnerResolution Resolve(long ownerId, out nint held)
        => _heldByOwner.TryGetValue(ownerId, out held) && held != IntPtr.Zero ? Found : Absent;

    /// <summary>
    /// The two dictionary classes, the item class and the offsets of the item fields an Item
    /// copies; false when any of them is missing.
    /// </summary>
    private bool Learn()
    {
        _owners = RawDictionary.Learn(Il2CppClassPointerStore<Il2CppSystem.Collections.Generic.Dictionary<long, Il2CppSystem.Collections.Generic.Dictionary<long, GameCore.HotUpdate.ReduxUI.Data_Item>>>.NativeClassPtr);
        _held = RawDictionary.Learn(Il2CppClassPointerStore<Il2CppSystem.Collections.Generic.Dictionary<long, GameCore.HotUpdate.ReduxUI.Data_Item>>.NativeClassPtr);
        _itemClass = Il2CppClassPointerStore<GameCore.HotUpdate.ReduxUI.Data_Item>.NativeClassPtr;
        if (_owners is null || _held is null || _itemClass == IntPtr.Zero)
        {
            return false;
        }
        _logicIdAt = RawDictionary.FieldOffset(_itemClass, "<LogicId>k__BackingField");
        _ownerIdAt = RawDictionary.FieldOffset(_itemClass, "<OwnerId>k__BackingField");
        _itemCountAt = RawDictionary.FieldOffset(_itemClass, "<ItemCount>k__BackingField");
        _itemConfigIdAt = RawDictionary.FieldOffset(_itemClass, "<ItemConfigId>k__BackingField");
        _startTimeAt = RawDictionary.FieldOffset(_itemClass, "<StartTime>k__BackingField");
        _timeLeftAt = RawDictionary.FieldOffset(_itemClass, "<TimeLeft>k__BackingField");
        _presetShelfScaleAt = RawDictionary.FieldOffset(_itemClass, "<PresetShelfScale>k__BackingField");
        return _logicIdAt > 0 && _ownerIdAt > 0 && _itemCountAt > 0 && _itemConfigIdAt > 0
            && _startTimeAt > 0 && _timeLeftAt > 0 && _presetShelfScaleAt > 0;
    }

    /// <summary>
    /// Switching off direct reading also empties the per-owner cache, so no pointer found while it
    /// was on is used afterwards. It returns false, so a caller can return GiveUp(...) as its own
    /// failure.
    /// </summary>
    private bool GiveUp(string what)
    {
        _isDirect = false;
        _heldByOwner.Clear();
        _log($"could not read {what} directly, reading through the game's objects instead (reported once)");
        return false;
    }

    /// <summary>
    /// Pointer is the item's address in game memory; the other fields are values copied from it.
    /// </summary>
    public readonly record struct Item(
        nint Pointer,
        long LogicId,
        long OwnerId,
        int Count,
        int ConfigId,
        int StartTime,
        int TimeLeft,
        float PresetShelfScale);
}

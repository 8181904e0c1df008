/*
 * Holds what is needed to read items from the game's memory: two RawDictionary readers, a cache of
 * held pointers by owner, and the byte offsets of the item fields that an Item copies out.
 * _hasLearned and _isDirect record whether the layout has been learned and whether direct reading
 * is still in use.
 */
using System.Reflection;
using BackpackSystem.Model;
using GameCore.HotUpdate.BackpackSystem.SM;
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

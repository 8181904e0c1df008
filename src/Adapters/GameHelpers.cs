/*
 * Small helpers over live game state: the language setting, singleton lookup without creating an
 * instance, a prologue check, and GameStackCounts. GameStackCounts is an IStackCounts over one
 * owner's item list that looks up each stack again before every read or write and reports failures
 * as values instead of throwing.
 */
using System;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using StorageHub.Core;

namespace StorageHub.Adapters;

/// <summary>The game's current language, judged by the game rather than by how the name renders.</summary>
internal static class GameLanguage
{
    public static bool IsChinese()
    {
        try
        {
            // A missing settings singleton, or any exception, counts as not Chinese.
            return GameSingleton.Existing<SettingManager>()?.IsChinese() ?? false;
        }
        catch (Exception)
        {
            return false;
        }
    }
}

/// <summary>The game singletons this plugin looks at without creating one.</summary>
internal static class GameSingleton
{
    /// <summary>The singleton if it already exists, otherwise null; never creates one.</summary>
    public static T? Existing<T>() where T : BaseSingleton<T>, new() =>
        BaseSingleton<T>.IsInstanceCreated ? BaseSingleton<T>.Instance : null;
}

/// <summary>Whether the world has got past its prologue.</summary>
internal static class GamePhase
{
    /// <summary>
    /// A null world or time manager gives false, and only this exact state counts as past the
    /// prologue.
    /// </summary>
    public static bool IsPastPrologue(BattleLogicWorld? world) =>
        world?._GameTimeManager?.WorldStateType == WorldStateType.ePastScene_PrologueEnd;
}

/// <summary>
/// Reads and writes the stacks of one owner in the game's item manager. Each stack is looked up
/// in the current list on every call, so a stack that is gone or cannot be read is refused instead
/// of written blind.
/// </summary>
internal sealed class GameStackCounts : IStackCounts
{
    private readonly ItemManager _items;
    private readonly long _ownerId;

    public GameStackCounts(ItemManager items, long ownerId)
    {
        _items = items;
        _ownerId = ownerId;
    }

    // Each game call below may throw: unreadable, never fatal.
    public StackRead CountOf(long stackId)
    {
        try
        {
            // Three outcomes: the current count, Gone when the id is not in the list, or
            // Unreadable with the error message.
            return InBag(stackId) is { } item ? new StackRead.Count(item.ItemCount) : new StackRead.Gone();
        }
        catch (Exception caught)
        {
            return new StackRead.Unreadable(caught.Message);
        }
    }

    public bool TryIncrease(long stackId, int units) =>
        TryWrite(stackId, item => _items.IncreaseItemCount(item, units));

    public bool TryDecrease(long stackId, int units) =>
        TryWrite(stackId, item => _items.DecreaseItemCount(item, units));

    public bool TryRemove(long stackId) =>
        TryWrite(stackId, _ => _items.ForceRemoveItem(stackId));

    /// <summary>
    /// Returns false when the stack is absent or the write throws. True means only that the write
    /// call returned, since the count is not read back.
    /// </summary>
    private bool TryWrite(long stackId, Action<ItemData> write)
    {
        try
        {
            if (InBag(stackId) is not { } item)
                return false;
            write(item);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Finds the stack by its instance id in the owner's current list.</summary>
    private ItemData? InBag(long stackId)
    {
        // A linear scan on every call that skips null entries and returns the first stack whose
        // instance id matches. A null list counts as the stack being gone.
        var list = _items.GetItemDataList(_ownerId);
        if (list == null)
            return null;
        for (var index = 0; index < list.Count; index++)
        {
            var candidate = list[index];
            if (candidate != null && candidate.InstanceId == stackId)
                return candidate;
        }
        return null;
    }
}

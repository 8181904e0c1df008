// Stand-in for the optional Stacking mod: it splits one unit off a stack and moves it into another
// bag through the game's item manager. The unit keeps the stack's id; what stays behind is a new
// stack with a new id on the same cell.
using System.Linq;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;

namespace Stacking;

public static class UnitMoves
{
    /// <summary>True when one unit moved, false when refused (no such stack, no room), null when no game is loaded.</summary>
    public static bool? MoveOne(long itemId, long fromOwnerId, long toOwnerId)
    {
        var items = BaseSingleton<BattleLogicWorld>.IsInstanceCreated ? BaseSingleton<BattleLogicWorld>.Instance._ItemManager : null;
        if (items is null)
            return null;
        var item = items.GetItemDataList(fromOwnerId)?.FirstOrDefault(held => held.InstanceId == itemId && held.ItemCount > 0);
        if (item is null || fromOwnerId == toOwnerId)
            return false;
        if (item.ItemCount == 1)
            return items.TryQuickMoveItem(itemId, fromOwnerId, toOwnerId, true, false);

        var rest = items.SplitOff(item, item.ItemCount - 1);
        if (items.TryQuickMoveItem(itemId, fromOwnerId, toOwnerId, true, false))
            return true;
        // No room: the rest goes back onto the unit, as it was.
        items.IncreaseItemCount(item, rest.ItemCount);
        items.ForceRemoveItem(rest.InstanceId);
        return false;
    }
}

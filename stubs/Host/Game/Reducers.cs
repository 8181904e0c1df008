// Stand-in for the game: the UI store's reducers for the backpack, trade and station screens, and
// the station rules they use (GameCore.HotUpdate.ReduxUI). Each hookable reducer is a plain method.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Il2Cpp = Il2CppSystem.Collections.Generic;

namespace GameCore.HotUpdate.ReduxUI;

/// <summary>The station bag lists: the tabs a station shows come from the action's fridges and cabinets.</summary>
public static class Reducer_Data_Item
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static State_Data_Item RA_GetCookingBagList(State_Data_Item state, Ac_Item_GetCookingBagList ac) => Show(state, ac.Fridges, null);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static State_Data_Item RA_GetRatCageBagList(State_Data_Item state, Ac_Item_GetRatCageBagList ac) => Show(state, ac.Fridges, null);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static State_Data_Item RA_GetBrewBagList(State_Data_Item state, Ac_Item_GetBrewBagList ac) => Show(state, ac.Fridges, null);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static State_Data_Item RA_GetDyeBagList(State_Data_Item state, Ac_Item_GetDyeBagList ac) => Show(state, ac.Fridges, null);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static State_Data_Item RA_GetShredderBagList(State_Data_Item state, Ac_Item_GetShredderBagList ac) => Show(state, null, ac.Cabinets);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static State_Data_Item RA_GetCompressorBagList(State_Data_Item state, Ac_Item_GetCompressorBagList ac) => Show(state, ac.Fridges, ac.Cabinets);

    private static State_Data_Item Show(State_Data_Item state, Il2Cpp.List<CookingFridgeInfo>? fridges, Il2Cpp.List<ToolCabinetInfo>? cabinets)
    {
        state.BagListOwnerIds = TabOwners(fridges, cabinets);
        return state;
    }

    /// <summary>The owners behind the tabs, fridges first.</summary>
    internal static List<long> TabOwners(Il2Cpp.List<CookingFridgeInfo>? fridges, Il2Cpp.List<ToolCabinetInfo>? cabinets)
    {
        var owners = new List<long>();
        foreach (var fridge in fridges ?? new Il2Cpp.List<CookingFridgeInfo>())
            owners.Add(fridge.OwnerId);
        foreach (var cabinet in cabinets ?? new Il2Cpp.List<ToolCabinetInfo>())
            owners.Add(cabinet.OwnerId);
        return owners;
    }
}

public static class Reducer_Web_BackpackUI
{
    /// <summary>The web page the backpack screen lives on.</summary>
    public const string BackpackPage = "Backpack";

    /// <summary>The new screen for the player's bag and, when OwnerId has a bag (not 0 or -1), a storage beside it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static State_Web_BackpackUI RA_OpenUI(State_Web_BackpackUI? state, Ac_Item_GetBagList ac)
    {
        var items = GameNow.World?._ItemManager;
        var sizeA = items?.GetOwnerBagSize(ac.LeaderId) ?? default;
        var sizeB = items?.GetOwnerBagSize(ac.OwnerId) ?? default;
        var basketId = NeighborRules.GetBasketFurnitureId();
        return new State_Web_BackpackUI
        {
            IsDualBag = sizeB.x > 0,
            OwnerId_A = ac.LeaderId,
            OwnerId_B = sizeB.x > 0 ? ac.OwnerId : 0,
            BagCols_A = sizeA.x,
            BagRows_A = sizeA.y,
            BagCols_B = sizeB.x,
            BagRows_B = sizeB.y,
            NeighborWishSnap = basketId > 0 && GameNow.Furniture(ac.OwnerId)?.AgentConfigId == basketId ? GameNow.World?.NeighborWish : null,
        };
    }

    /// <summary>The Sort button: the game's plain order on the side asked for.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static State_Web_BackpackUI RA_Sort(State_Web_BackpackUI state, Ac_BackpackUI_Sort ac)
    {
        GameNow.World?._ItemManager?.LayOut(ac.Side == "B" ? state.OwnerId_B : state.OwnerId_A, Array.Empty<long>());
        return state;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Trigger_RA_Close() => GameNow.Ui?.Hide(typeof(WebUI_BackpackUI), BackpackPage);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Trigger_RA_ClearUI() => GameNow.Ui?.Hide(typeof(WebUI_BackpackUI), BackpackPage);

    /// <summary>The A-side tabs: the player's bag.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void BuildATabs(State_Web_BackpackUI state, State_Data_Item itemState)
    {
        state.ATabOwnerIds = new Il2Cpp.List<long>();
        state.ATabOwnerIds.Add(state.OwnerId_A);
        state.ATabsJson = new ReactiveString { Value = BuildATabsJson(state, itemState) };
    }

    /// <summary>One {"ownerId", "name"} object per A-side tab.</summary>
    public static string BuildATabsJson(State_Web_BackpackUI state, State_Data_Item itemState)
    {
        var tabs = new JsonArray();
        foreach (var ownerId in state.ATabOwnerIds ?? new Il2Cpp.List<long>())
            tabs.Add(new JsonObject { ["ownerId"] = ownerId, ["name"] = TabName(ownerId, state.OwnerId_A) });
        return tabs.ToJsonString();
    }

    private static string TabName(long ownerId, long leaderId)
    {
        var chinese = GameNow.IsChinese;
        if (ownerId == leaderId)
            return chinese ? "背包" : "Backpack";
        if (ownerId == WorkbenchDrawerConfig.DrawerOwnerId)
            return chinese ? "工作台抽屉" : "Workbench drawer";
        var config = GameNow.Config;
        return GameNow.Furniture(ownerId) is { } furniture && config?._Config_Furniture_Dict is { } rows
            && rows.TryGetValue(furniture.AgentConfigId, out var row) && row.Name is { } name
            ? config.GetLocalTxt(name)
            : ownerId.ToString();
    }

    /// <summary>Days left before the item spoils, -1 when it never does.</summary>
    public static float GetShelfLifeDaysRaw(Config_Item row, Data_Item item, float nowHours)
    {
        if (row.Life <= 0)
            return -1f;
        var scale = item._PresetShelfScale_k__BackingField > 0f ? item._PresetShelfScale_k__BackingField : 1f;
        return Math.Max(0f, (item._StartTime_k__BackingField + item._TimeLeft_k__BackingField - nowHours) * scale / 24f);
    }
}

public static class Reducer_Web_TradeUI
{
    /// <summary>The trade window's Sort button: the game's plain order, leaving what is on offer in place.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static State_Web_TradeUI RA_Sort(State_Web_TradeUI state)
    {
        GameNow.World?._ItemManager?.LayOut(state.BagOwnerId, GameNow.Ids(state.GiveJson, "id") ?? new HashSet<long>());
        return state;
    }
}

public static class Reducer_Web_RatCage
{
    /// <summary>The cage takes food that is not a drink.</summary>
    public static bool CheckFoodAdmissionSilent(Data_Item item, State_Data_Item state) =>
        GameNow.Config?.Row(item.ItemConfigId) is { Category: 1, LiveMouse: false } row && row.SubCategory is not (9 or 10);

    public static bool IsIntactLiveMouse(Data_Item item, Config_Item row) => row.LiveMouse && item.ItemCount > 0;
}

public static class Reducer_Web_Cooking
{
    public static bool IsCookableIngredient(Config_Item row) => row.Cookable;
}

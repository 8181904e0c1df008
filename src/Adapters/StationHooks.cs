/*
 * Adds tabs for home storages to several crafting stations, to drone trade and to the home looting
 * screen by patching the game's bag-list code with Harmony. Use installs the patches once. Each
 * hook then checks _isOn, so switching the feature off later silences the hooks without removing
 * the patches. A station hook puts the ids of storages the station already shows into a set.
 * StoragesToAdd then picks home furniture outside that set holding an item StationRules says the
 * station takes, and WithFridgeTabs or WithCabinetTabs appends it to the list the game reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using HarmonyLib;
using Il2CppSystem.Collections.Generic;
using StorageHub.Core;

namespace StorageHub.Adapters;

internal static class StationHooks
{
    /// <summary>
    /// Shared by all hooks, so only the first hook exception in a session is logged.
    /// </summary>
    private static bool _hasReportedHookFailure;
    /// <summary>
    /// Rewritten on every Use call and read by every hook, so it works as the live on/off switch.
    /// </summary>
    private static bool _isOn;
    /// <summary>
    /// Stops a second Use call from patching again; once set it never clears.
    /// </summary>
    private static bool _isHooked;

    /// <summary>
    /// The logger and the switch are stored before the early return, so a later call can still
    /// change them after patching is done.
    /// </summary>
    public static void Use(Harmony harmony, bool isOn, Action<string> log)
    {
        _log = log;
        _isOn = isOn;
        if (!isOn || _isHooked) return;
        _isHooked = true;

        Patch(harmony, typeof(Reducer_Data_Item), nameof(Reducer_Data_Item.RA_GetCookingBagList), nameof(BeforeCooking), null,"the stove");
        Patch(harmony, typeof(Reducer_Data_Item), nameof(Reducer_Data_Item.RA_GetRatCageBagList), nameof(BeforeRatCage), null,"the rat cage");
        Patch(harmony, typeof(Reducer_Data_Item), nameof(Reducer_Data_Item.RA_GetBrewBagList), nameof(BeforeBrew), null,"the brewing barrel");
        Patch(harmony, typeof(Reducer_Data_Item), nameof(Reducer_Data_Item.RA_GetDyeBagList), nameof(BeforeDye), null,"the dye vat");
        Patch(harmony, typeof(Reducer_Data_Item), nameof(Reducer_Data_Item.RA_GetShredderBagList), nameof(BeforeShredder), null,"the shredder");
        Patch(harmony, typeof(Reducer_Data_Item), nameof(Reducer_Data_Item.RA_GetCompressorBagList), nameof(BeforeCompressor), null,"the ration press");
        Patch(harmony, typeof(ItemManager), nameof(ItemManager.CollectTradeContainers), null, nameof(AfterTradeContainers),"the drone trade");
        Patch(harmony, typeof(Ac_Item_GetHandMadeBagList), nameof(Ac_Item_GetHandMadeBagList.SendAction), nameof(BeforeWorkbench), null,"the workbench");
        Patch(harmony, typeof(Reducer_Web_BackpackUI), nameof(Reducer_Web_BackpackUI.BuildATabs), null, nameof(AfterBuildATabs),"the looting screen");

    }
    /// <summary>
    /// Each target is patched on its own, so one failing patch leaves the other stations working.
    /// Prefix and postfix name methods of this class; a null name adds no patch of that kind.
    /// </summary>
    private static void Patch(Harmony harmony, Type type, string method, string? prefix, string? postfix, string station) // station is only for the log
    {
        try
        {
            harmony.Patch(AccessTools.Method(type, method), prefix: prefix is null ? null : new HarmonyMethod(typeof(StationHooks), prefix), postfix: postfix is null ? null : new HarmonyMethod(typeof(StationHooks), postfix));
            _log(type == typeof(Reducer_Web_BackpackUI) ? station + " at home gets a bag tab for every home storage" : station + " gets a bag tab for each home storage holding something it takes");
        }
        catch (Exception ex)
        {
            _log($"could not hook {type.Name}.{method}, {station} keeps only the game's own bag tabs: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs before the patched reducer, so replacing ac.Fridges makes the game build its tabs from
    /// the longer list. Harmony binds ac and state by the patched method's parameter names.
    /// </summary>
    private static void BeforeCooking(Ac_Item_GetCookingBagList ac, State_Data_Item state)
    {
        if (!_isOn || ac is null) return;
        try
        {
            ac.Fridges = WithFridgeTabs(ac.Fridges, StationKind.Cooking, state, ac.OwnerId, ac.TargetId);
        }
        catch (Exception ex)
        {
            ReportFailure(ex);
        }
    }
    private static void BeforeRatCage(Ac_Item_GetRatCageBagList ac, State_Data_Item state)
    {
        if (!_isOn || ac is null) return;
        try
        {
            ac.Fridges = WithFridgeTabs(ac.Fridges, StationKind.RatCage, state, ac.OwnerId, ac.TargetId);
        }
        catch (Exception ex)
        {
            ReportFailure(ex);
        }
    }
    private static void BeforeBrew(Ac_Item_GetBrewBagList ac, State_Data_Item state)
    {
        if (!_isOn || ac is null) return;
        try
        {
            ac.Fridges = WithFridgeTabs(ac.Fridges, StationKind.Brew, state, ac.OwnerId, ac.TargetId);
        }
        catch (Exception ex)
        {
            ReportFailure(ex);
        }
    }
    private static void BeforeDye(Ac_Item_GetDyeBagList ac, State_Data_Item state)
    {
        if (!_isOn || ac is null) return;
        try
        {
            ac.Fridges = WithFridgeTabs(ac.Fridges, StationKind.Dye, state, ac.OwnerId, ac.TargetId);
        }
        catch (Exception ex)
        {
            ReportFailure(ex);
        }
    }

    /// <summary>
    /// The shredder shows cabinet tabs. Owner, target, tray owner and the existing cabinets count
    /// as shown, so none of them gets a second tab.
    /// </summary>
    private static void BeforeShredder(Ac_Item_GetShredderBagList ac, State_Data_Item state)
    {
        if (!_isOn || ac is null) return;
        try
        {
            var shown = new System.Collections.Generic.HashSet<long> { ac.OwnerId, ac.TargetId, ac.TrayOwnerId };
            AddOwners(shown, ac.Cabinets);
            ac.Cabinets = WithCabinetTabs(ac.Cabinets, StoragesToAdd(StationKind.Shredder, state, shown));
        }
        catch (Exception ex)
        {
            ReportFailure(ex);
        }
    }
    /// <summary>
    /// Fridge owners also count as shown because this station lists fridges too, but new storages
    /// are added only as cabinets.
    /// </summary>
    private static void BeforeCompressor(Ac_Item_GetCompressorBagList ac, State_Data_Item state)
    {
        if (!_isOn || ac is null) return;
        try
        {
            var shown = new System.Collections.Generic.HashSet<long> { ac.OwnerId, ac.TargetId, ac.TrayOwnerId };
            AddOwners(shown, ac.Cabinets);
            AddOwners(shown, ac.Fridges);
            ac.Cabinets = WithCabinetTabs(ac.Cabinets, StoragesToAdd(StationKind.Compressor, state, shown));
        }
        catch (Exception ex)
        {
            ReportFailure(ex);
        }
    }

    /// <summary>
    /// Harmony binds __0, __1 and __5 to the first, second and sixth arguments of SendAction. __5
    /// is ref, so a null list can be swapped for a new one. The item state is not an argument here,
    /// so it is read from the UI system, and nothing is added when it is missing.
    /// </summary>
    private static void BeforeWorkbench(long __0, long __1, ref Il2CppSystem.Collections.Generic.List<ToolCabinetInfo> __5)
    {
        if (!_isOn) return;
        try
        {
            var data = GameSingleton.Existing<ReduxUISystem>()?.GetData<State_Data_Item>(GameStorages.ItemDataType);
            if (data is null) return;
            var shown = new System.Collections.Generic.HashSet<long> { __0, __1 };
            AddOwners(shown, __5);
            __5 = WithCabinetTabs(__5, StoragesToAdd(StationKind.Workbench, data, shown));
        }
        catch (Exception ex)
        {
            ReportFailure(ex);
        }
    }

    /// <summary>
    /// Postfix on the finished container list; __result is the method's return value, replaced
    /// through ref. The drone owner and every listed container owner count as shown.
    /// </summary>
    private static void AfterTradeContainers(long droneOwnerId, ref Il2CppSystem.Collections.Generic.List<TradeContainerInfo> __result)
    {
        if (!_isOn) return;
        try
        {
            var data = GameSingleton.Existing<ReduxUISystem>()?.GetData<State_Data_Item>(GameStorages.ItemDataType);
            if (data is null) return;
            var containers = __result;
            var shown = new System.Collections.Generic.HashSet<long> { droneOwnerId };
            if (containers is not null)
            {
                for (var i = 0; i < containers.Count; i++)
                {
                    var container = containers[i];
                    if (container is not null)
                    {
                        shown.Add(container.OwnerId);
                    }
                }
            }
            var storages = StoragesToAdd(StationKind.Trade, data, shown);
            if (storages.Count == 0) return;
            // A new list is made only when there is something to add, so with nothing to add a
            // null result stays null.
            containers ??= new Il2CppSystem.Collections.Generic.List<TradeContainerInfo>();
            foreach (var storage in storages)
            {
                // Added containers are marked as neither fridge nor pinned.
                containers.Add(new TradeContainerInfo { OwnerId = storage.OwnerId, FurnitureConfigId = storage.ConfigId, IsFridge = false, Pinned = false });
            }
            __result = containers;
        }
        catch (Exception ex)
        {
            ReportFailure(ex);
        }
    }
    /// <summary>
    /// Runs after the game has built the A-side tabs. It appends home storage ids to ATabOwnerIds,
    /// rebuilds the tab JSON with the game's own builder, then renames the storage tabs.
    /// </summary>
    private static void AfterBuildATabs(State_Web_BackpackUI state, State_Data_Item itemState)
    {
        if (!_isOn) return;
        try
        {
            var agents = GameSingleton.Existing<BattleLogicWorld>()?._AgentManager;

            if (state?.ATabOwnerIds is null || state.ATabsJson is null || itemState is null || agents is null) return;
            // OwnerId_B is included so the storage open on the other side is never offered again
            // as a tab.
            var ownerIds = new System.Collections.Generic.List<long> { state.OwnerId_B };
            for (var i = 0; i < state.ATabOwnerIds.Count; i++)
            {
                ownerIds.Add(state.ATabOwnerIds[i]);
            }
            var homes = GameStorages.HomeFurnitures(agents);

            // Each place records whether the furniture is away on a stranger trade trip;
            // LootTabs.ToAdd chooses from these, the dual-bag flag and the exploring flag.
            var places = homes.Select(furniture => new LootTabs.Place(furniture.InstanceId, StrangerTradeActiveManager.TripOf(furniture) is not null));

            var add = LootTabs.ToAdd(state.IsDualBag, GameStorages.IsExploring(), places, ownerIds);

            if (add.Count == 0) return;
            // The ids must be appended before both the JSON rebuild and StorageTabNames, since
            // both read ATabOwnerIds.
            foreach (var ownerId in add)
            {
                state.ATabOwnerIds.Add(ownerId);
            }

            state.ATabsJson.Value = BagTabNames.Rename(Reducer_Web_BackpackUI.BuildATabsJson(state, itemState), StorageTabNames(state, homes));
        }
        catch (Exception ex)
        {
            ReportFailure(ex);
        }
    }

    /// <summary>
    /// Maps a tab's position in ATabOwnerIds to a storage name; ids with no home storage name get
    /// no entry. Example: ids [5, 30, 40] where 30 and 40 are named home storages give {1: name of
    /// 30, 2: name of 40}. Without a config manager the map is empty and the tabs keep the game's
    /// names.
    /// </summary>
    private static System.Collections.Generic.Dictionary<int, string> StorageTabNames(State_Web_BackpackUI state, System.Collections.Generic.List<Furniture> homes)
    {
        var names = new System.Collections.Generic.Dictionary<int, string>();
        var config = GameSingleton.Existing<ConfigManager>();
        if (config is null) return names;


        var byOwner = GameStorages.HomeStorageNames(homes, config);
        for (var i = 0; i < state.ATabOwnerIds.Count; i++)
        {
            if (byOwner.TryGetValue(state.ATabOwnerIds[i], out var name)) names[i] = name;
        }
        return names;
    }

    /// <summary>
    /// Owner, target and existing fridges form the shown set. When nothing qualifies the input
    /// comes back unchanged, possibly null; added tabs are unlocked.
    /// </summary>
    private static Il2CppSystem.Collections.Generic.List<CookingFridgeInfo>? WithFridgeTabs(Il2CppSystem.Collections.Generic.List<CookingFridgeInfo>? fridges, StationKind kind, State_Data_Item state, long ownerId, long targetId)
    {
        var shown = new System.Collections.Generic.HashSet<long> { ownerId, targetId };
        AddOwners(shown, fridges);
        var storages = StoragesToAdd(kind, state, shown);
        if (storages.Count == 0) return fridges;
        fridges ??= new Il2CppSystem.Collections.Generic.List<CookingFridgeInfo>();
        foreach (var storage in storages)
        {
            fridges.Add(new CookingFridgeInfo { OwnerId = storage.OwnerId, FurnitureConfigId = storage.ConfigId, Locked = false });
        }
        return fridges;
    }

    /// <summary>
    /// Appends in the order StoragesToAdd produced. A null list is created only when there is at
    /// least one storage.
    /// </summary>
    private static Il2CppSystem.Collections.Generic.List<ToolCabinetInfo>? WithCabinetTabs(Il2CppSystem.Collections.Generic.List<ToolCabinetInfo>? cabinets, System.Collections.Generic.List<HomeStorage> storages)
    {
        if (storages.Count == 0) return cabinets;
        cabinets ??= new Il2CppSystem.Collections.Generic.List<ToolCabinetInfo>();
        foreach (var storage in storages)
        {
            cabinets.Add(new ToolCabinetInfo { OwnerId = storage.OwnerId, FurnitureConfigId = storage.ConfigId });
        }
        return cabinets;
    }
    /// <summary>
    /// Null entries are skipped; an id that is already present is simply ignored by the set.
    /// </summary>
    private static void AddOwners(System.Collections.Generic.HashSet<long> shown, Il2CppSystem.Collections.Generic.List<CookingFridgeInfo>? fridges)
    {
        if (fridges is null) return;
        for (var i = 0; i < fridges.Count; i++)
        {
            var fridge = fridges[i];
            if (fridge is not null)
            {
                shown.Add(fridge.OwnerId);
            }
        }
    }
    private static void AddOwners(System.Collections.Generic.HashSet<long> shown, Il2CppSystem.Collections.Generic.List<ToolCabinetInfo>? cabinets)
    {
        if (cabinets is null) return;
        for (var i = 0; i < cabinets.Count; i++)
        {
            var cabinet = cabinets[i];
            if (cabinet is not null)
            {
                shown.Add(cabinet.OwnerId);
            }
        }
    }

    /// <summary>
    /// Walks the home furniture in HomeFurnitures order. It skips anything already shown or away on
    /// a trade trip, and keeps furniture holding an item the station takes. Each kept id joins
    /// shown, so the caller's set grows too and a repeated id is added once. Example: shown {10,
    /// 20} and homes 20, 30, 40, where 40 is on a trip and 30 holds an accepted item, gives [30].
    /// </summary>
    private static System.Collections.Generic.List<HomeStorage> StoragesToAdd(StationKind kind, State_Data_Item state, System.Collections.Generic.HashSet<long> shown)
    {
        var result = new System.Collections.Generic.List<HomeStorage>();
        var cache = state?.OwnerCache;
        var agents = GameSingleton.Existing<BattleLogicWorld>()?._AgentManager;
        var config = GameSingleton.Existing<ConfigManager>();

        // If any of these is missing the list is empty, so the station keeps only its own tabs.
        if (state is null || cache is null || agents is null || config is null) return result;
        var homes = GameStorages.HomeFurnitures(agents);

        foreach (var furniture in homes)
        {
            if (shown.Contains(furniture.InstanceId) || StrangerTradeActiveManager.TripOf(furniture) is not null) continue;
            if (HoldsUsable(cache, furniture.InstanceId, kind, state, config))
            {
                result.Add(new HomeStorage(furniture.InstanceId, furniture.AgentConfigId));
                shown.Add(furniture.InstanceId);
            }
        }
        return result;
    }
    /// <summary>
    /// The cache is keyed by owner id, then per item. An item counts only if it belongs to this
    /// owner, has a count above zero and passes StationRules.Takes; the first such item ends the
    /// search.
    /// </summary>
    private static bool HoldsUsable(Il2CppSystem.Collections.Generic.Dictionary<long, Il2CppSystem.Collections.Generic.Dictionary<long, Data_Item>> cache, long ownerId, StationKind kind, State_Data_Item state, ConfigManager config)
    {
        if (!cache.TryGetValue(ownerId, out var items) || items is null) return false;

        foreach (var item in items.Values)
        {
            if (item is not null && item.OwnerId == ownerId && item.ItemCount > 0 && StationRules.Takes(kind, item, state, config)) return true;
        }
        return false;
    }

    /// <summary>
    /// Later failures are dropped; the one logged line carries the full exception text.
    /// </summary>
    private static void ReportFailure(Exception ex)
    {
        if (_hasReportedHookFailure) return;
        _hasReportedHookFailure = true;
        _log("adding storage tabs to a station failed, it keeps the game's own tabs (only the first failure is logged): " + ex);
    }

    /// <summary>
    /// Starts as a no-op; Use replaces it before any patch is made.
    /// </summary>
    private static Action<string> _log = static (string _) => { };

    /// <summary>
    /// Furniture instance id used as the tab's owner id, and the furniture config id used as the
    /// tab's FurnitureConfigId.
    /// </summary>
    private readonly record struct HomeStorage(long OwnerId, int ConfigId);
}

// Stand-in for the game: its web UI store, the UI states and actions, and the web UI layer
// (GameCore.HotUpdate.ReduxUI). The item state's OwnerCache is rebuilt from ItemManager on each read.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameCore.HotUpdate.Battle.Logic;
using Il2CppInterop.Runtime.InteropTypes;
using Vuplex.WebView.Internal;
using Il2Cpp = Il2CppSystem.Collections.Generic;

namespace GameCore.HotUpdate.ReduxUI;

public sealed class ReduxUISystem : BaseSingleton<ReduxUISystem>
{
    private readonly Dictionary<Type, BaseState> _uiStates = new();
    private readonly HashSet<Type> _activeUis = new();

    public State_Data_Item ItemState { get; } = new();

    public WebUILayer? Layer { get; set; }

    /// <summary>The store's data of a type; the item state comes back refreshed from the bags.</summary>
    public T? GetData<T>(Il2CppSystem.Type type) where T : BaseState
    {
        if (type.Managed != typeof(State_Data_Item))
            return null;
        if (GameNow.World?._ItemManager is { } items)
            ItemState.Refresh(items);
        return ItemState as T;
    }

    public WebUILayer? GetWebUILayer() => Layer;

    public bool IsUIActive(Il2CppSystem.Type uiType) => _activeUis.Contains(uiType.Managed);

    public BaseState? GetStateByUI(Il2CppSystem.Type uiType) => _uiStates.TryGetValue(uiType.Managed, out var state) ? state : null;

    /// <summary>Shows a web UI with its state, and its page.</summary>
    public void Show(Type uiType, BaseState state, string page)
    {
        _uiStates[uiType] = state;
        _activeUis.Add(uiType);
        Layer?.ActivePages.Add(page);
    }

    /// <summary>Hides a web UI and its page; its last state is dropped.</summary>
    public void Hide(Type uiType, string page)
    {
        _uiStates.Remove(uiType);
        _activeUis.Remove(uiType);
        Layer?.ActivePages.Remove(page);
    }
}

/// <summary>The layer the web UI is drawn on, with the one web view.</summary>
public sealed class WebUILayer : Il2CppObjectBase
{
    public BaseWebView? WebView { get; set; }

    public bool IsKeyboardEnabled { get; private set; }

    public HashSet<string> ActivePages { get; } = new();

    public void SetKeyboardEnabled(bool enabled) => IsKeyboardEnabled = enabled;

    public bool IsPageActive(string page) => ActivePages.Contains(page);

    /// <summary>Whether a click hit the web UI: the game's answer is whether it landed on a page element.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ValidateRaycast(bool overElement)
        => overElement;
}

/// <summary>The type token of the backpack web UI.</summary>
public sealed class WebUI_BackpackUI : Il2CppObjectBase
{
}

/// <summary>What every UI state derives from.</summary>
public abstract class BaseState : Il2CppObjectBase
{
}

public sealed class State_Data_Item : BaseState
{
    /// <summary>Owner id to (item id to item).</summary>
    public Il2Cpp.Dictionary<long, Il2Cpp.Dictionary<long, Data_Item>>? OwnerCache;

    /// <summary>The storage tabs the last station bag list showed.</summary>
    public List<long> BagListOwnerIds { get; set; } = new();

    /// <summary>Rebuilds OwnerCache from the bags.</summary>
    public void Refresh(ItemManager items)
    {
        var cache = new Il2Cpp.Dictionary<long, Il2Cpp.Dictionary<long, Data_Item>>();
        foreach (var ownerId in items.Owners)
        {
            var held = new Il2Cpp.Dictionary<long, Data_Item>();
            foreach (var item in items.GetItemDataList(ownerId)!)
                if (item.ItemCount > 0)
                    held[item.InstanceId] = new Data_Item(item);
            cache[ownerId] = held;
        }
        OwnerCache = cache;
    }
}

/// <summary>The UI's copy of one ItemData (LogicId = its InstanceId).</summary>
public sealed class Data_Item : Il2CppObjectBase
{
    public long _OwnerId_k__BackingField;
    public long _LogicId_k__BackingField;
    public int _ItemConfigId_k__BackingField;
    public int _StartTime_k__BackingField;
    public int _TimeLeft_k__BackingField;
    public int _ItemCount_k__BackingField;
    public float _PresetShelfScale_k__BackingField;

    /// <summary>A view over a raw item; nothing is read from memory here.</summary>
    public Data_Item(IntPtr pointer) : base(pointer)
    {
    }

    public Data_Item(ItemData item)
    {
        _OwnerId_k__BackingField = item.OwnerId;
        _LogicId_k__BackingField = item.InstanceId;
        _ItemConfigId_k__BackingField = item.ItemConfigId;
        _StartTime_k__BackingField = item.StartTime;
        _TimeLeft_k__BackingField = item.TimeLeft;
        _ItemCount_k__BackingField = item.ItemCount;
        _PresetShelfScale_k__BackingField = item.PresetShelfScale;
    }

    public long OwnerId => _OwnerId_k__BackingField;

    public long LogicId => _LogicId_k__BackingField;

    public int ItemConfigId => _ItemConfigId_k__BackingField;

    public int ItemCount => _ItemCount_k__BackingField;
}

/// <summary>A text value the web UI watches.</summary>
public sealed class ReactiveString : Il2CppObjectBase
{
    public string Value { get; set; } = "";
}

/// <summary>The backpack screen: side A is the player's, side B the storage's (0 for none).</summary>
public sealed class State_Web_BackpackUI : BaseState
{
    public bool IsDualBag;
    public long OwnerId_A;
    public long OwnerId_B;
    public int BagCols_A;
    public int BagRows_A;
    public int BagCols_B;
    public int BagRows_B;
    public Il2Cpp.List<long>? ATabOwnerIds;
    public ReactiveString? ATabsJson;
    public NeighborWishSnapshot? NeighborWishSnap;
}

public sealed class NeighborWishSnapshot : Il2CppObjectBase
{
    public bool active;
    public bool wishPending;
    public bool basketAway;
    public bool dying;
    public bool crisisActive;
    public Il2Cpp.List<int>? wishCats;
    public int crisisCat;
}

/// <summary>The trade window. GiveJson is a JSON array of {"id": item id} on offer.</summary>
public sealed class State_Web_TradeUI : BaseState
{
    public string GiveJson = "[]";
    public long BagOwnerId;
    public int BagW;
    public int BagH;
}

public sealed class Ac_BackpackUI_Sort : Il2CppObjectBase
{
    /// <summary>"B" for the storage side, anything else for the backpack side.</summary>
    public string Side { get; set; } = "A";
}

public sealed class Ac_BackpackUI_Close : Il2CppObjectBase
{
    public static void SendAction() => Reducer_Web_BackpackUI.Trigger_RA_Close();
}

/// <summary>Opens the backpack screen between the leading role and an owner (0 = the backpack alone).</summary>
public sealed class Ac_Item_GetBagList : Il2CppObjectBase
{
    public long LeaderId { get; set; }

    public long OwnerId { get; set; }

    public static void SendAction(long leaderId, long ownerId, bool fromLoot)
    {
        var ui = GameNow.Ui;
        if (ui is null)
            return;
        var before = ui.GetStateByUI(Il2CppInterop.Runtime.Il2CppType.Of<WebUI_BackpackUI>()) as State_Web_BackpackUI;
        var state = Reducer_Web_BackpackUI.RA_OpenUI(before, new Ac_Item_GetBagList { LeaderId = leaderId, OwnerId = ownerId });
        Reducer_Web_BackpackUI.BuildATabs(state, ui.GetData<State_Data_Item>(Il2CppInterop.Runtime.Il2CppType.Of<State_Data_Item>())!);
        ui.Show(typeof(WebUI_BackpackUI), state, Reducer_Web_BackpackUI.BackpackPage);
    }
}

/// <summary>The workbench's bag list: the player, the bench, its drawer and the tool cabinets.</summary>
public sealed class Ac_Item_GetHandMadeBagList : Il2CppObjectBase
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SendAction(long ownerId, long targetId, long drawerOwnerId, int workbenchConfigId, bool isHotPot,
        Il2Cpp.List<ToolCabinetInfo>? cabinets)
    {
        if (GameNow.Ui?.GetData<State_Data_Item>(Il2CppInterop.Runtime.Il2CppType.Of<State_Data_Item>()) is { } state)
            state.BagListOwnerIds = Reducer_Data_Item.TabOwners(null, cabinets);
    }
}

/// <summary>A station's bag list request that shows fridges as tabs.</summary>
public abstract class FridgeBagListAction : Il2CppObjectBase
{
    public long OwnerId { get; set; }

    public long TargetId { get; set; }

    public Il2Cpp.List<CookingFridgeInfo>? Fridges { get; set; }
}

public sealed class Ac_Item_GetCookingBagList : FridgeBagListAction
{
}

public sealed class Ac_Item_GetRatCageBagList : FridgeBagListAction
{
}

public sealed class Ac_Item_GetBrewBagList : FridgeBagListAction
{
}

public sealed class Ac_Item_GetDyeBagList : FridgeBagListAction
{
}

/// <summary>A station's bag list request that shows tool cabinets as tabs, beside its tray.</summary>
public abstract class CabinetBagListAction : Il2CppObjectBase
{
    public long OwnerId { get; set; }

    public long TargetId { get; set; }

    public long TrayOwnerId { get; set; }

    public Il2Cpp.List<ToolCabinetInfo>? Cabinets { get; set; }
}

public sealed class Ac_Item_GetShredderBagList : CabinetBagListAction
{
}

public sealed class Ac_Item_GetCompressorBagList : CabinetBagListAction
{
    public Il2Cpp.List<CookingFridgeInfo>? Fridges { get; set; }
}

public sealed class CookingFridgeInfo : Il2CppObjectBase
{
    public long OwnerId { get; set; }

    public int FurnitureConfigId { get; set; }

    public bool Locked { get; set; }
}

public sealed class ToolCabinetInfo : Il2CppObjectBase
{
    public long OwnerId { get; set; }

    public int FurnitureConfigId { get; set; }
}

public sealed class TradeContainerInfo : Il2CppObjectBase
{
    public long OwnerId { get; set; }

    public int FurnitureConfigId { get; set; }

    public bool IsFridge { get; set; }

    public bool Pinned { get; set; }
}

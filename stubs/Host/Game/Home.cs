// Stand-in for the game: the driver a host or a test plays it through, as a player would. It loads a
// home file into fresh singletons, opens the backpack and station screens, sorts, brings drones home
// and looks into bags and at the floor.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.Battle.Show;
using GameCore.HotUpdate.ReduxUI;
using GameCore.Scripts;
using Il2CppInterop.Runtime;
using UnityEngine;
using Vuplex.WebView.Internal;
using Il2Cpp = Il2CppSystem.Collections.Generic;

namespace GameCore.Stand;

/// <summary>One stack as a player sees it; X and Y are -1 on the floor.</summary>
public readonly record struct Seen(long ItemId, int ConfigId, string Name, int Count, int X, int Y);

public static class Home
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public static BattleLogicWorld World => GameNow.World ?? throw new InvalidOperationException("no home is loaded");

    public static ItemManager Items => World._ItemManager!;

    public static ReduxUISystem Ui => GameNow.Ui ?? throw new InvalidOperationException("no home is loaded");

    public static long PlayerId => World._AgentManager!.LeadingRole!.InstanceId;

    /// <summary>The game's hotkey handler; call Update once per frame.</summary>
    public static HotKeyManager HotKeys { get; private set; } = new();

    /// <summary>The web view the game's UI is drawn in, new with each load.</summary>
    public static BaseWebView? WebView => GameNow.Ui?.Layer?.WebView;

    /// <summary>Every bag owner: the player, the furniture, the drawer.</summary>
    public static IReadOnlyList<long> Bags => Items.Owners.ToList();

    /// <summary>The backpack screen when it is open.</summary>
    public static State_Web_BackpackUI? Screen =>
        GameNow.Ui is { } ui && ui.IsUIActive(Il2CppType.Of<WebUI_BackpackUI>())
            ? ui.GetStateByUI(Il2CppType.Of<WebUI_BackpackUI>()) as State_Web_BackpackUI
            : null;

    /// <summary>Builds the world from a home file (a path, or the JSON itself) and sets every singleton afresh.</summary>
    public static void Load(string pathOrJson)
    {
        var json = pathOrJson.Contains('{') ? pathOrJson : File.ReadAllText(pathOrJson);
        var file = JsonSerializer.Deserialize<HomeFile>(json, Options) ?? throw new InvalidDataException("the home file is empty");

        SettingManager.Instance = new SettingManager { Chinese = file.Chinese };
        ConfigManager.Instance = Tables(file);
        var items = new ItemManager();
        var agents = new AgentManager { LeadingRole = new BaseAgent { InstanceId = file.Player.Id, ShowInstanceId = file.Player.Id } };
        var world = new BattleLogicWorld
        {
            _ItemManager = items,
            _AgentManager = agents,
            _GameTimeManager = new GameTimeManager
            {
                TotalSeconds = file.ClockSeconds,
                WorldStateType = file.PrologueOver ? WorldStateType.ePastScene_PrologueEnd : WorldStateType.ePastScene_Prologue,
            },
            _DropItemManager = new DropItemManager(),
            _StrangerTradeActiveManager = new StrangerTradeActiveManager(),
            _TagManager = new TagManager(),
            _PhoneSMSManager = new PhoneSMSManager(),
            _DynamicEventManager = new DynamicEventManager(),
            _FoodPollutionManager = new FoodPollutionManager(),
            IsExploring = file.Exploring,
            NeighborWish = Wish(file.Neighbor?.Wish),
        };
        BattleLogicWorld.Instance = world;

        // Ids named in the file are noted first, so new ids never repeat one.
        var bags = new List<BagJson> { file.Player, file.Drawer ?? new BagJson() };
        bags.AddRange(file.Storages);
        foreach (var stack in bags.SelectMany(bag => bag.Items).Concat(file.Floor))
            items.NoteId(stack.Id ?? 0);

        Fill(file.Player, file.Player.Id);
        foreach (var storage in file.Storages)
        {
            agents.Furnitures.Add(MakeFurniture(storage));
            Fill(storage, storage.Id);
        }
        Fill(file.Drawer ?? new BagJson(), WorkbenchDrawerConfig.DrawerOwnerId);
        foreach (var drop in file.Floor)
            world._DropItemManager.Drop(Stack(drop, items.NewId()), drop.Id ?? items.NewId(), drop.Wave);

        ReduxUISystem.Instance = new ReduxUISystem { Layer = new WebUILayer { WebView = new BaseWebView() } };
        HotKeys = new HotKeyManager();
        ImeGuard.SetEnabled(false);
        Reducer_Web_BackpackUI.Trigger_RA_ClearUI();
    }

    /// <summary>Opens the backpack screen with a storage beside the bag (0 = the bag alone), as the game's Ac_Item_GetBagList does.</summary>
    public static State_Web_BackpackUI? OpenStorage(long ownerId)
    {
        Ac_Item_GetBagList.SendAction(PlayerId, ownerId, false);
        return Screen;
    }

    /// <summary>The screen's close button.</summary>
    public static void CloseBag() => Ac_BackpackUI_Close.SendAction();

    /// <summary>The screen's Sort button on side "A" (the bag) or "B" (the storage).</summary>
    public static State_Web_BackpackUI Sort(string side) =>
        Reducer_Web_BackpackUI.RA_Sort(Screen ?? throw new InvalidOperationException("no backpack screen is open"), new Ac_BackpackUI_Sort { Side = side });

    /// <summary>The trade window's Sort button over the bag, with these item ids on offer.</summary>
    public static State_Web_TradeUI TradeSort(params long[] offered)
    {
        var size = Items.GetOwnerBagSize(PlayerId);
        var state = new State_Web_TradeUI
        {
            BagOwnerId = PlayerId, BagW = size.x, BagH = size.y,
            GiveJson = JsonSerializer.Serialize(offered.Select(id => new { id })),
        };
        return Reducer_Web_TradeUI.RA_Sort(state);
    }

    /// <summary>
    /// Opens a station screen (cooking, ratcage, brew, dye, shredder, compressor, trade, workbench)
    /// with the game's own storage tabs, and gives the owners of the storage tabs it ends up showing.
    /// Trade is with the given drone, or the first drone.
    /// </summary>
    public static IReadOnlyList<long> OpenStation(string kind, long droneId = 0)
    {
        var state = Ui.GetData<State_Data_Item>(Il2CppType.Of<State_Data_Item>())!;
        var player = PlayerId;
        switch (kind)
        {
            case "cooking":
                Reducer_Data_Item.RA_GetCookingBagList(state, new Ac_Item_GetCookingBagList { OwnerId = player, Fridges = Fridges() });
                break;
            case "ratcage":
                Reducer_Data_Item.RA_GetRatCageBagList(state, new Ac_Item_GetRatCageBagList { OwnerId = player, Fridges = Fridges() });
                break;
            case "brew":
                Reducer_Data_Item.RA_GetBrewBagList(state, new Ac_Item_GetBrewBagList { OwnerId = player, Fridges = Fridges() });
                break;
            case "dye":
                Reducer_Data_Item.RA_GetDyeBagList(state, new Ac_Item_GetDyeBagList { OwnerId = player, Fridges = Fridges() });
                break;
            case "shredder":
                Reducer_Data_Item.RA_GetShredderBagList(state, new Ac_Item_GetShredderBagList { OwnerId = player, Cabinets = Cabinets() });
                break;
            case "compressor":
                Reducer_Data_Item.RA_GetCompressorBagList(state, new Ac_Item_GetCompressorBagList { OwnerId = player, Fridges = Fridges(), Cabinets = Cabinets() });
                break;
            case "workbench":
                Ac_Item_GetHandMadeBagList.SendAction(player, 0, WorkbenchDrawerConfig.DrawerOwnerId, 0, false, Cabinets());
                break;
            case "trade":
                var drone = droneId != 0 ? droneId : Drones().FirstOrDefault();
                return Items.CollectTradeContainers(drone)?.Select(container => container.OwnerId).ToList() ?? new List<long>();
            default:
                throw new ArgumentException($"no station called {kind}", nameof(kind));
        }
        return state.BagListOwnerIds.ToList();
    }

    /// <summary>Every drone of the home.</summary>
    public static IReadOnlyList<long> Drones() =>
        World._AgentManager!.Furnitures.Where(furniture => StrangerTradeActiveManager.TripOf(furniture) is not null)
            .Select(furniture => furniture.InstanceId).ToList();

    /// <summary>A drone lands and the game settles its trip. True when its retrieve is then open.</summary>
    public static bool DroneComesHome(long droneId)
    {
        var drone = StrangerTradeActiveManager.GetDroneById(droneId) ?? throw new ArgumentException($"{droneId} is no drone", nameof(droneId));
        var trades = World._StrangerTradeActiveManager!;
        trades.SettleDroneReturn(drone, StrangerTradeActiveManager.TripOf(drone)!);
        return trades.IsDroneReturned(droneId);
    }

    /// <summary>What a bag holds, row by row.</summary>
    public static IReadOnlyList<Seen> Look(long ownerId) =>
        (Items.GetItemDataList(ownerId) ?? new Il2Cpp.List<ItemData>())
            .Where(item => item.ItemCount > 0)
            .OrderBy(item => item.BagPos.y).ThenBy(item => item.BagPos.x)
            .Select(item => new Seen(item.InstanceId, item.ItemConfigId, GameNow.ItemName(item.ItemConfigId), item.ItemCount, item.BagPos.x, item.BagPos.y))
            .ToList();

    /// <summary>What lies on the floor, by drop id.</summary>
    public static IReadOnlyList<Seen> Floor() =>
        World._DropItemManager!.Drops.Where(drop => drop.HasItem)
            .Select(drop => new Seen(drop.InstanceId, drop.Item.ItemConfigId, GameNow.ItemName(drop.Item.ItemConfigId), drop.Item.ItemCount, -1, -1))
            .ToList();

    /// <summary>An item's name in the current language.</summary>
    public static string NameOf(int configId) => GameNow.ItemName(configId);

    private static ConfigManager Tables(HomeFile file)
    {
        var config = new ConfigManager { BasketFurnitureId = file.Neighbor?.BasketConfigId ?? 0 };
        foreach (var row in file.Items)
        {
            var key = $"item.{row.Id}";
            config.Texts[key] = (row.Name, row.NameZh);
            config._Config_Item_Dict!.Add(row.Id, new Config_Item
            {
                ID = row.Id, ItemName = key, Icon = row.Icon, Life = row.Life, Category = row.Category,
                SubCategory = row.SubCategory, StackLimit = row.Stack, CanBrew = row.Brew, TradeValue = row.Trade,
                Width = row.Size?[0] ?? 1, Height = row.Size?[1] ?? 1, Cookable = row.Cookable, Plant = row.Plant,
                Shreddable = row.Shreddable, CompressProduct = row.CompressProduct, CompressBanned = row.CompressBanned,
                BasketForbid = row.BasketForbid, LiveMouse = row.LiveMouse,
            });
        }
        foreach (var row in file.Furniture)
        {
            var key = $"furniture.{row.Id}";
            config.Texts[key] = (row.Name, row.NameZh);
            config._Config_Furniture_Dict!.Add(row.Id, new Config_Furniture { ID = row.Id, Name = key, MaterialRack = row.MaterialRack, DroneHub = row.DroneHub });
        }
        foreach (var recipe in file.Recipes)
        {
            var materials = new Il2Cpp.List<int>();
            foreach (var material in recipe.Materials)
                materials.Add(material);
            config._Config_ProductionList_Dict!.Add(recipe.Id, new Config_ProductionList { ID = recipe.Id, IsUseable = recipe.Usable, MaterialList = materials });
        }
        return config;
    }

    private static Furniture MakeFurniture(StorageJson storage)
    {
        var furniture = new Furniture
        {
            InstanceId = storage.Id, ShowInstanceId = storage.Id, AgentConfigId = storage.Config,
            IsFridge = storage.Fridge, IsCabinet = storage.Cabinet, IsExcludedFromCostPool = storage.Excluded, OwnRules = storage.OwnRules,
        };
        var tags = (storage.Tags ?? new List<TagJson>()).Select(tag => new PutTag
        {
            Items = tag.Items ?? [], SubCategories = tag.SubCategories ?? [], Categories = tag.Categories ?? [], Level = tag.Level,
        });
        if (ConfigManager.Instance.IsMaterialRackFurniture(storage.Config))
        {
            var rack = new MaterialRackComponent { AllowRobotPut = storage.RobotPut };
            rack.Tags.AddRange(tags);
            furniture.Components.Add(rack);
        }
        else if (storage.Tags is not null)
        {
            var tagged = new FurnitureTagComponent();
            tagged.Tags.AddRange(tags);
            furniture.Components.Add(tagged);
        }
        if (storage.Hub is not null || storage.Trip is not null)
        {
            var trip = storage.Trip;
            furniture.Components.Add(new DroneTripComponent
            {
                HubId = storage.Hub ?? 0, Busy = trip?.Busy ?? false, IsCharity = trip?.Charity ?? false, TripType = trip?.Type ?? 0,
                HubLogId = trip?.HubLogId ?? 0,
                CargoJson = trip is null ? null : JsonSerializer.Serialize(trip.Cargo.Select(cargo => new { item = cargo.Item, count = cargo.Count })),
            });
        }
        return furniture;
    }

    /// <summary>Makes an owner's bag and lays its stacks in it, each at its cell or the first free one.</summary>
    private static void Fill(BagJson bag, long ownerId)
    {
        var items = Items;
        items.AddBag(ownerId, new Vector2Int(bag.Size[0], bag.Size[1]));
        foreach (var entry in bag.Items)
        {
            var item = Stack(entry, entry.Id ?? items.NewId());
            if (entry.At is { } at)
            {
                item.OwnerId = ownerId;
                item.BagPos = new Vector2Int(at[0], at[1]);
                items.GetItemDataList(ownerId)!.Add(item);
            }
            else if (items.Put(item, ownerId, whole: true, merge: false) == 0)
            {
                throw new InvalidDataException($"bag {ownerId} has no room for item {entry.Item}");
            }
        }
        if (bag.Mould is { } mould)
        {
            var cells = new Il2Cpp.HashSet<Vector2Int>();
            foreach (var cell in mould)
                cells.Add(new Vector2Int(cell[0], cell[1]));
            World._FoodPollutionManager!.Cells[ownerId] = cells;
        }
    }

    private static ItemData Stack(StackJson entry, long id)
    {
        var row = ConfigManager.Instance.Row(entry.Item) ?? throw new InvalidDataException($"item {entry.Item} is not in the item table");
        var item = Items.NewItem(entry.Item, entry.Count);
        item.InstanceId = id;
        item.StartTime = entry.Start ?? item.StartTime;
        item.TimeLeft = entry.Left ?? item.TimeLeft;
        item.PresetShelfScale = entry.Scale;
        item.Polluted = entry.Polluted;
        return item;
    }

    private static NeighborWishSnapshot? Wish(WishJson? wish)
    {
        if (wish is null)
            return null;
        var cats = new Il2Cpp.List<int>();
        foreach (var cat in wish.WishCats)
            cats.Add(cat);
        return new NeighborWishSnapshot
        {
            active = wish.Active, wishPending = wish.WishPending, basketAway = wish.BasketAway, dying = wish.Dying,
            crisisActive = wish.CrisisActive, wishCats = cats, crisisCat = wish.CrisisCat,
        };
    }

    private static Il2Cpp.List<CookingFridgeInfo> Fridges()
    {
        var fridges = new Il2Cpp.List<CookingFridgeInfo>();
        foreach (var furniture in World._AgentManager!.Furnitures.Where(furniture => furniture.IsFridge))
            fridges.Add(new CookingFridgeInfo { OwnerId = furniture.InstanceId, FurnitureConfigId = furniture.AgentConfigId });
        return fridges;
    }

    private static Il2Cpp.List<ToolCabinetInfo> Cabinets()
    {
        var cabinets = new Il2Cpp.List<ToolCabinetInfo>();
        foreach (var furniture in World._AgentManager!.Furnitures.Where(furniture => furniture.IsCabinet))
            cabinets.Add(new ToolCabinetInfo { OwnerId = furniture.InstanceId, FurnitureConfigId = furniture.AgentConfigId });
        return cabinets;
    }
}

// Stand-in for the game: its singletons, config tables and small rule holders (GameCore.HotUpdate).
// The tables are filled from a home file by GameCore.Stand.Home; the rules read them.
using System;
using System.Collections.Generic;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using Il2CppInterop.Runtime.InteropTypes;
using Il2Cpp = Il2CppSystem.Collections.Generic;

namespace GameCore.HotUpdate;

/// <summary>A game-wide singleton. The home loader sets the instances and can reset them.</summary>
public abstract class BaseSingleton<T> : Il2CppObjectBase where T : BaseSingleton<T>, new()
{
    private static T? _instance;

    public static bool IsInstanceCreated => _instance is not null;

    public static T Instance
    {
        get => _instance ??= new T();
        set => _instance = value;
    }

}

public sealed class SettingManager : BaseSingleton<SettingManager>
{
    public bool Chinese { get; set; }

    public bool IsChinese() => Chinese;
}

/// <summary>One item row of the config table.</summary>
public sealed class Config_Item : Il2CppObjectBase
{
    public int ID { get; set; }

    /// <summary>The translation key of the name.</summary>
    public string ItemName { get; set; } = "";

    public string? ItemName_Local { get; set; }

    public string? WebIcon { get; set; }

    public string? Icon { get; set; }

    /// <summary>Shelf life in hours; 0 or less never spoils.</summary>
    public int _Life_k__BackingField;

    public int Life
    {
        get => _Life_k__BackingField;
        set => _Life_k__BackingField = value;
    }

    public int Category { get; set; }

    public int SubCategory { get; set; }

    public int StackLimit { get; set; } = 1;

    public bool CanBrew { get; set; }

    public int TradeValue { get; set; }

    // What the stations and bags read besides the named columns.
    public int Width { get; set; } = 1;
    public int Height { get; set; } = 1;
    public bool Cookable { get; set; }
    public bool Plant { get; set; }
    public bool Shreddable { get; set; }
    public bool CompressProduct { get; set; }
    public bool CompressBanned { get; set; }
    public bool BasketForbid { get; set; }
    public bool LiveMouse { get; set; }
}

/// <summary>One furniture row of the config table.</summary>
public sealed class Config_Furniture : Il2CppObjectBase
{
    public int ID { get; set; }

    /// <summary>The translation key of the name.</summary>
    public string? Name { get; set; }

    public bool MaterialRack { get; set; }

    public bool DroneHub { get; set; }
}

/// <summary>One production recipe.</summary>
public sealed class Config_ProductionList : Il2CppObjectBase
{
    public int ID { get; set; }

    public bool IsUseable { get; set; }

    public Il2Cpp.List<int>? MaterialList { get; set; }
}

public sealed class ConfigManager : BaseSingleton<ConfigManager>
{
    public Il2Cpp.Dictionary<int, Config_Item>? _Config_Item_Dict = new();
    public Il2Cpp.Dictionary<int, Config_Furniture>? _Config_Furniture_Dict = new();
    public Il2Cpp.Dictionary<int, Config_ProductionList>? _Config_ProductionList_Dict = new();

    /// <summary>Translations by key: the English text and, when there is one, the Chinese.</summary>
    public Dictionary<string, (string En, string? Zh)> Texts { get; } = new();

    /// <summary>The neighbour's basket furniture, 0 for none.</summary>
    public int BasketFurnitureId { get; set; }

    /// <summary>The text in the current language, or the key itself when it has none.</summary>
    public string GetLocalTxt(string key)
    {
        if (!Texts.TryGetValue(key, out var text))
            return key;
        return GameNow.IsChinese && !string.IsNullOrEmpty(text.Zh) ? text.Zh : text.En;
    }

    public bool IsMaterialRackFurniture(int furnitureConfigId) =>
        _Config_Furniture_Dict is { } rows && rows.TryGetValue(furnitureConfigId, out var row) && row.MaterialRack;

    public bool IsPlantProduct(int itemConfigId) => Row(itemConfigId)?.Plant ?? false;

    public bool IsShredableItem(int itemConfigId) => Row(itemConfigId)?.Shreddable ?? false;

    public Config_Item? Row(int itemConfigId) =>
        _Config_Item_Dict is { } rows && rows.TryGetValue(itemConfigId, out var row) ? row : null;
}

public static class WorkbenchDrawerConfig
{
    public const long DrawerOwnerId = 990001;
}

public static class NeighborRules
{
    public static int GetBasketFurnitureId() => GameNow.Config?.BasketFurnitureId ?? 0;

    public static bool IsBasketForbidItem(int itemConfigId) => GameNow.Config?.Row(itemConfigId)?.BasketForbid ?? false;
}

public static class VehicleConfig
{
    public static bool IsInExploreInstance() => GameNow.World?.IsExploring ?? false;
}

public static class CompressorConfig
{
    public static bool IsCompressProduct(int itemConfigId) => GameNow.Config?.Row(itemConfigId)?.CompressProduct ?? false;

    public static bool IsBannedItem(int itemConfigId) => GameNow.Config?.Row(itemConfigId)?.CompressBanned ?? false;
}

public enum WorldStateType
{
    ePastScene_Prologue,
    ePastScene_PrologueEnd,
}

public enum EnumNotify_Furniture
{
    None,
    CarryItem,
}

public enum GameKey
{
    None,
    StrangerTrade_DroneCue,
}

public static class EventDispatcherTools
{
    /// <summary>Shows or hides a cue over a piece of furniture; nothing is drawn here.</summary>
    public static void NotifyInstance(long showInstanceId, EnumNotify_Furniture notify, GameKey key)
    {
    }
}

/// <summary>The singletons as they stand now, without creating any.</summary>
internal static class GameNow
{
    public static BattleLogicWorld? World => BaseSingleton<BattleLogicWorld>.IsInstanceCreated ? BaseSingleton<BattleLogicWorld>.Instance : null;

    public static ConfigManager? Config => BaseSingleton<ConfigManager>.IsInstanceCreated ? BaseSingleton<ConfigManager>.Instance : null;

    public static ReduxUISystem? Ui => BaseSingleton<ReduxUISystem>.IsInstanceCreated ? BaseSingleton<ReduxUISystem>.Instance : null;

    public static bool IsChinese => BaseSingleton<SettingManager>.IsInstanceCreated && BaseSingleton<SettingManager>.Instance.IsChinese();

    public static float NowHours => (World?._GameTimeManager?.GetTotalSeconds() ?? 0f) / 3600f;

    public static Furniture? Furniture(long instanceId) => World?._AgentManager?.FurnitureOf(instanceId);

    /// <summary>The display name of an item row in the current language.</summary>
    public static string ItemName(int configId)
    {
        var row = Config?.Row(configId);
        return row is null ? $"Item {configId}" : Config!.GetLocalTxt(row.ItemName);
    }

    /// <summary>Parses a JSON array of ids given as numbers or strings; null when it is not one.</summary>
    public static HashSet<long>? Ids(string? json, string key)
    {
        try
        {
            var ids = new HashSet<long>();
            using var doc = System.Text.Json.JsonDocument.Parse(json ?? "");
            foreach (var entry in doc.RootElement.EnumerateArray())
            {
                var id = entry.GetProperty(key);
                ids.Add(id.ValueKind == System.Text.Json.JsonValueKind.String ? long.Parse(id.GetString()!) : id.GetInt64());
            }
            return ids;
        }
        catch (Exception)
        {
            return null;
        }
    }
}

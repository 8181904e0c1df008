/*
 * Answers whether a station accepts an item by calling the game's own checks. Takes judges an
 * actual item and TakesKindOf only a config id. Both turn any exception into false and log only
 * the first one. Gate guards the failure flag and the cached recipe materials.
 */
using System;
using System.Collections.Generic;
using GameCore.HotUpdate;
using GameCore.HotUpdate.ReduxUI;
using GameCore.Scripts;
using StorageHub.Core;

namespace StorageHub.Adapters;

/// <summary>
/// Decides, by the game's own rules, which items each station takes.
/// </summary>
internal static class StationRules
{
    /// <summary>
    /// Compared only in IsPressable, against the item row's Category and SubCategory.
    /// </summary>
    private const int FoodCategory = 1;
    private const int LiquidSubCategory = 9;
    private const int OtherLiquidSubCategory = 10;

    private static bool _hasReportedFailure;

    public static void UseLog(Action<string> log)
    {
        _log = log;
    }

    /// <summary>
    /// An item with no config row is not taken. The rat cage is judged from the item itself and the
    /// item state, either by the cage's food check or as an intact live mouse. Every other station
    /// is judged from the item's config row through TakesKind.
    /// </summary>
    public static bool Takes(StationKind kind, Data_Item item, State_Data_Item state, ConfigManager config)
    {
        try
        {
            var row = GameStorages.ItemRow(config, item.ItemConfigId);
            if (row is null) return false;
            return kind == StationKind.RatCage
                ? Reducer_Web_RatCage.CheckFoodAdmissionSilent(item, state) || Reducer_Web_RatCage.IsIntactLiveMouse(item, row)
                : TakesKind(kind, row, item.ItemConfigId, config);
        }
        catch (Exception ex)
        {
            ReportFailure(kind, ex);
            return false;
        }
    }

    /// <summary>Whether the station takes an item of this kind when there is no item itself.</summary>
    public static bool TakesKindOf(StationKind kind, int configId, ConfigManager config)
    {
        // Kinds judged from the item itself, such as RatCage, have no arm in TakesKind. They reach
        // its default, which throws, and the catch here answers false.
        try
        {
            var row = GameStorages.ItemRow(config, configId);
            return row is not null && TakesKind(kind, row, configId, config);
        }
        catch (Exception ex)
        {
            ReportFailure(kind, ex);
            return false;
        }
    }

    /// <summary>
    /// Storage takes everything and Inventory nothing. Basket takes whatever the neighbor rules do
    /// not forbid, and Trade needs a positive trade value.
    /// </summary>
    private static bool TakesKind(StationKind kind, Config_Item row, int configId, ConfigManager config) => kind switch
    {
        StationKind.Cooking => Reducer_Web_Cooking.IsCookableIngredient(row),
        StationKind.Brew => row.CanBrew,
        StationKind.Dye => config.IsPlantProduct(configId),
        StationKind.Shredder => config.IsShredableItem(configId),
        StationKind.Compressor => IsPressable(row, configId),
        StationKind.Trade => row.TradeValue > 0,
        StationKind.Workbench => RecipeMaterials(config).Contains(configId),
        StationKind.Basket => !NeighborRules.IsBasketForbidItem(configId),
        StationKind.Storage => true,
        StationKind.Inventory => false,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "not a station judged by item kind")
    };

    /// <summary>
    /// The flag is shared by all station kinds, so one line is logged in total, not one per kind.
    /// </summary>
    private static void ReportFailure(StationKind kind, Exception ex)
    {
        lock (Gate)
        {
            if (!_hasReportedFailure) _log($"the game's check of what the {StationView.KindName(kind)} takes failed, treating the item as not taken (reported once): {ex}");
            _hasReportedFailure = true;
        }
    }

    /// <summary>
    /// The cached material set and the config it was built from; a different config instance forces
    /// a rebuild.
    /// </summary>
    private static HashSet<int>? _recipeMaterials;
    private static ConfigManager? _recipeMaterialsSource;

    /// <summary>Every material of the production recipes in use; gathered once per config.</summary>
    private static HashSet<int> RecipeMaterials(ConfigManager config)
    {
        lock (Gate)
        {
            // The check is by reference, so a new config object rebuilds the set even when its
            // content is the same.
            if (_recipeMaterials is not null && ReferenceEquals(_recipeMaterialsSource, config)) return _recipeMaterials;
            var materials = new HashSet<int>();
            var rows = config._Config_ProductionList_Dict;
            if (rows is not null)
            {
                foreach (var row in rows.Values)
                {
                    // Unusable recipes and rows without a material list add nothing; a material
                    // used by several recipes is stored once.
                    if (row is null || !row.IsUseable || row.MaterialList is null) continue;
                    for (var i = 0; i < row.MaterialList.Count; i++) materials.Add(row.MaterialList[i]);
                }
            }
            _recipeMaterials = materials;
            _recipeMaterialsSource = config;
            return materials;
        }
    }

    /// <summary>
    /// Pressable means food, in neither liquid subcategory, not itself a compressor product, and
    /// not banned by the compressor config.
    /// </summary>
    private static bool IsPressable(Config_Item row, int configId)
    {
        return row.Category == FoodCategory
            && row.SubCategory != LiquidSubCategory && row.SubCategory != OtherLiquidSubCategory
            && !CompressorConfig.IsCompressProduct(configId)
            && !CompressorConfig.IsBannedItem(configId);
    }

    private static readonly object Gate = new();

    private static Action<string> _log = static (string _) => { };
}

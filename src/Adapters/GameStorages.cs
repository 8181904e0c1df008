/*
 * Reads the player's home as one inventory and carries out moves on it through the game's own
 * managers. A panel read (Read) first clears the per-panel state. It then lists the bag, each home
 * furniture with a bag, the basket and the workbench drawer, and reads their stacks through the
 * raw item cache, or through the UI item cache objects when that fails. While reading it records
 * each item's shelf clock and days left by item id, and each furniture by owner id. The rank calls
 * behind Facts depend on those records, so they give nothing for an item or storage not read since
 * the last Forget. Static caches hold item rows, item names, furniture names and material-rack
 * flags; each lookup first tells its cache the current config table pointer, and the two name
 * caches are also cleared when the world changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using StorageHub.Core;

namespace StorageHub.Adapters;

/// <summary>Everything storage in this world, as the game holds it.</summary>
internal sealed class GameStorages
{
    /// <summary>
    /// A shelf item's own clock as the game left it, held until the panel is closed.
    /// </summary>
    private readonly record struct ShelfClock(float StartTime, float TimeLeft, float PresetShelfScale);

    /// <summary>What the last names were worked out for.</summary>
    private readonly record struct NamesKey(nint Table, nint World, bool IsChinese);

    /// <summary>The home furniture read last, by owner id, until the panel closes.</summary>
    private readonly Dictionary<long, GameCore.HotUpdate.Battle.Logic.Furniture> _furnitures = new();

    /// <summary>
    /// Shelf clocks by item id (a stack's ItemId or a floor pickup id), filled by ReadStacks,
    /// ReadOwner and ReadFloor. RankByGame gives no rank for an id missing here.
    /// </summary>
    private readonly Dictionary<long, ShelfClock> _clocks = new();
    /// <summary>
    /// Days left by item id, published through DaysLeft; -1 where the item has no row or does not
    /// spoil.
    /// </summary>
    private readonly Dictionary<long, float> _daysLeft = new();
    private readonly Action<string> _log;
    /// <summary>
    /// Tried first by ReadStacks; its failure sends that read and every later storage in it to the
    /// object path.
    /// </summary>
    private readonly RawItemCache _raw;
    /// <summary>
    /// Scratch list for one storage's raw items, cleared before each storage and again after the
    /// whole read.
    /// </summary>
    private readonly List<RawItemCache.Item> _rawItems = new();
    /// <summary>
    /// Bracketed by Begin and End in each ReadStacks; its LastCount sizes the next read's list.
    /// </summary>
    private readonly StackReuse _stacks = new();
    /// <summary>
    /// Scratch set of the distinct config ids in one read, rebuilt on every Names call.
    /// </summary>
    private readonly HashSet<int> _namedIds = new();
    /// <summary>
    /// A game-side list created once and handed to the drop manager on each floor read; it is
    /// emptied after each read.
    /// </summary>
    private Il2CppSystem.Collections.Generic.List<GameCore.HotUpdate.Battle.Logic.DropItem>? _floorFound;
    /// <summary>
    /// The names last handed out, valid only while _lastNamesKey matches the current table, world
    /// and language.
    /// </summary>
    private Dictionary<int, string>? _lastNames;
    private NamesKey _lastNamesKey;
    /// <summary>
    /// One flag per kind of failure for ReportOnce. None is ever set back to false, so each failure
    /// is logged once for the life of this object.
    /// </summary>
    private bool _hasReportedRankFailure;
    private bool _hasReportedRackRankFailure;
    private bool _hasReportedRackCheckFailure;
    private bool _hasReportedRobotPutFailure;
    private bool _hasReportedUnpickableDrop;
    private bool _hasReportedShelfLifeFailure;

    /// <summary>
    /// The same log action is passed to the raw item cache, so its messages and these go to one
    /// place.
    /// </summary>
    public GameStorages(Action<string> log)
    {
        _log = log;
        _raw = new RawItemCache(log);
    }

    /// <summary>Each item's freshness as it was last read.</summary>
    public IReadOnlyDictionary<long, float> DaysLeft => _daysLeft;

    /// <summary>Everything the bag, the home storages and the workbench drawer hold.</summary>
    public InventoryRead Read(bool withClocks = true)
    {
        Forget();   // A panel is open now, so earlier readings are no longer needed.
        // The UI system files item data under ItemDataType. OwnerCache maps an owner id to that
        // owner's items, keyed by item id.
        var itemState = GameSingleton.Existing<GameCore.HotUpdate.ReduxUI.ReduxUISystem>()?
            .GetData<GameCore.HotUpdate.ReduxUI.State_Data_Item>(ItemDataType);
        var owners = itemState?.OwnerCache;
        var world = GameSingleton.Existing<GameCore.HotUpdate.Battle.Logic.BattleLogicWorld>();
        var agents = world?._AgentManager;
        var leader = agents?.GetLeadingRole();
        var config = GameSingleton.Existing<GameCore.HotUpdate.ConfigManager>();
        var isChinese = GameLanguage.IsChinese();

        // Checked before the world so that, with both missing, the player sees the item-data
        // message.
        if (owners == null)
            return new InventoryRead.NotReady(Texts.NoItemData.Pick(isChinese));
        if (world == null || agents == null || leader == null || config == null)
            return new InventoryRead.NotReady(Texts.NoWorld.Pick(isChinese));

        // Must run before Names, since the name key includes the world that
        // ForgetNamesOfOtherWorld records.
        ForgetNamesOfOtherWorld(world);

        // Storage order is the order stacks are read in: the bag (owned by the leading role's
        // instance id), the home furniture with the basket last among them, then the drawer.
        var storages = new List<Storage>
        {
            new(leader.InstanceId, Texts.Bag.Pick(isChinese), StorageKind.Bag),
        };
        AddHomeStorages(agents, config, isChinese, storages);
        // The drawer is always listed, under the fixed owner id the game's drawer config gives.
        storages.Add(new Storage(GameCore.HotUpdate.WorkbenchDrawerConfig.DrawerOwnerId, Texts.WorkbenchDrawer.Pick(isChinese), StorageKind.Drawer));

        var stacks = ReadStacks(owners, storages, config, NowHours(world), withClocks);

        // Names are worked out after the stacks, for exactly the config ids those stacks hold.
        return new InventoryRead.Ready(new Inventory(storages, stacks, Names(config, stacks, isChinese), isChinese));
    }

    /// <summary>
    /// Names are worked out again only when the table, the world, the language or the
    /// set of items changes.
    /// </summary>
    private Dictionary<int, string> Names(GameCore.HotUpdate.ConfigManager config, List<ItemStack> stacks, bool isChinese)
    {
        // _namedWorld was set by ForgetNamesOfOtherWorld during this read, so a world change also
        // changes the key.
        var key = new NamesKey(config.Pointer, _namedWorld, isChinese);
        var cached = key == _lastNamesKey ? _lastNames : null;
        var reusable = cached is not null;

        // Example: cached names for ids {10, 20} and stacks with ids 10, 20, 20 give the set {10,
        // 20}; both ids are cached and the counts match (2 = 2), so the cache is reused. Stacks
        // holding only id 10 give counts 1 against 2, so the names are rebuilt and the result
        // holds exactly the ids now present.
        _namedIds.Clear();
        foreach (var stack in stacks)
            if (_namedIds.Add(stack.ConfigId))
                if (reusable && !cached!.ContainsKey(stack.ConfigId))
                    reusable = false;     // a new item: every name must be worked out again

        if (reusable && cached!.Count == _namedIds.Count)
            return cached;

        // The rebuild goes through ItemName, which has its own static cache, so unchanged names
        // are mostly lookups.
        var names = new Dictionary<int, string>(_namedIds.Count);
        foreach (var configId in _namedIds)
            names[configId] = ItemName(config, configId, isChinese);
        _lastNames = names;
        _lastNamesKey = key;
        return names;
    }

    /// <summary>The cached names belong to a world, so they must not outlive it.</summary>
    private static void ForgetNamesOfOtherWorld(GameCore.HotUpdate.Battle.Logic.BattleLogicWorld world)
    {
        // Worlds are told apart by their native pointer, not by the proxy object.
        if (world.Pointer == _namedWorld)
            return;
        // Only the two name caches are cleared; item rows and material-rack flags follow the
        // config table, not the world.
        ItemNames.Clear();
        FurnitureNames.Clear();
        _namedWorld = world.Pointer;
    }

    /// <summary>What the catalog checks it is still reading from. Zero when there is no game yet.</summary>
    public static long ItemTable()
    {
        // Zero stands for no table; any other value is the ConfigManager's native pointer,
        // compared by the caller.
        var configs = GameSingleton.Existing<GameCore.HotUpdate.ConfigManager>();
        return configs is null ? 0 : configs.Pointer.ToInt64();
    }

    /// <summary>The type the UI system files item data under.</summary>
    public static Il2CppSystem.Type ItemDataType => _itemDataType ??= Il2CppType.Of<GameCore.HotUpdate.ReduxUI.State_Data_Item>();

    /// <summary>The game's own row for an item.</summary>
    public static GameCore.HotUpdate.Config_Item? ItemRow(GameCore.HotUpdate.ConfigManager config, int configId)
    {
        // Rows do not depend on language, so the language flag is always false for this cache.
        ItemRows.Use(config.Pointer.ToInt64(), false);
        if (ItemRows.TryGet(configId, out var cached))
            return cached;
        var dict = config._Config_Item_Dict;
        // With no item dictionary yet, null is returned and nothing is handed to the cache.
        if (dict is null)
            return null;
        // An id the table lacks is handed to Set as null.
        return ItemRows.Set(configId, dict.TryGetValue(configId, out var row) ? row : null);
    }

    /// <summary>
    /// Both types are looked up once, on first use, and kept for the process.
    /// </summary>
    private static Il2CppSystem.Type? _itemDataType;
    private static Il2CppSystem.Type? _backpackScreenType;

    /// <summary>The world the name caches were filled in.</summary>
    private static nint _namedWorld;

    /// <summary>
    /// Clears only the per-panel records. The static caches and the once-only failure flags are
    /// kept.
    /// </summary>
    public void Forget()
    {
        _furnitures.Clear();
        _clocks.Clear();
        _daysLeft.Clear();
    }

    /// <summary>Everything one storage holds, as a detached snapshot.</summary>
    public IReadOnlyList<ItemStack> ReadOwner(long ownerId)
    {
        var world = GameSingleton.Existing<GameCore.HotUpdate.Battle.Logic.BattleLogicWorld>();
        var items = world?._ItemManager;
        var config = GameSingleton.Existing<GameCore.HotUpdate.ConfigManager>();
        // The config may be null here; FallbackDaysLeft then gives -1 for every stack.
        if (world is null || items is null) return [];

        var nowHours = NowHours(world);
        var held = new List<ItemStack>();
        var stacks = items.GetItemDataList(ownerId);
        for (var i = 0; stacks is not null && i < stacks.Count; i++)
        {
            var stack = stacks[i];
            if (!IsHeld(stack, ownerId))
                continue;
            // Recording the clock lets a later Rank for these items work without a full Read.
            _clocks[stack.InstanceId] = new ShelfClock(stack.StartTime, stack.TimeLeft, stack.PresetShelfScale);
            _daysLeft[stack.InstanceId] = FallbackDaysLeft(config, stack.ItemConfigId, stack.StartTime, stack.TimeLeft, stack.PresetShelfScale, nowHours);
            // Built directly rather than through StackReuse, so the returned list shares nothing
            // with a panel read.
            held.Add(new ItemStack(stack.InstanceId, stack.ItemConfigId, stack.ItemCount, ownerId));
        }
        return held;
    }

    /// <summary>What one storage holds this instant, as item stacks.</summary>
    public static IReadOnlyList<ItemStack> ReadHeld(GameCore.HotUpdate.Battle.Logic.ItemManager items, long ownerId)
    {
        // The static readers record no clocks or days left; they only convert stacks.
        var held = new List<ItemStack>();
        AddHeld(items, ownerId, held);
        return held;
    }

    /// <summary>Convert one storage and add it to a caller-owned list.</summary>
    public static void AddHeld(GameCore.HotUpdate.Battle.Logic.ItemManager items, long ownerId, List<ItemStack> into)
    {
        var stacks = items.GetItemDataList(ownerId);
        for (var i = 0; stacks is not null && i < stacks.Count; i++)
        {
            var stack = stacks[i];
            if (IsHeld(stack, ownerId))
                into.Add(new ItemStack(stack.InstanceId, stack.ItemConfigId, stack.ItemCount, ownerId));
        }
    }

    /// <summary>
    /// Drops null entries, stacks filed under another owner id, and stacks with a count of zero or
    /// less.
    /// </summary>
    private static bool IsHeld(GameCore.HotUpdate.Battle.Logic.ItemData? item, long ownerId)
        => item is not null && item.OwnerId == ownerId && item.ItemCount > 0;

    /// <summary>
    /// What putting into a shelf is worth, as the game's own placement reads it. With no
    /// furniture recorded for a storage, there is no rank.
    /// </summary>
    public PutFacts Facts => new(Rank, RackRank);

    /// <summary>
    /// Null when the storage's furniture was not recorded by the last Read; ReadOwner does not
    /// record furniture.
    /// </summary>
    public PutRank? Rank(ItemStack stack, Storage storage)
    {
        if (!_furnitures.TryGetValue(storage.OwnerId, out var furniture))
            return null;
        // No rank when the furniture has no tag component or the game reports no rank for this
        // item.
        return RankByGame(stack, "tag rank", ref _hasReportedRankFailure, (itemConfig, daysLeft) =>
            GameCore.HotUpdate.Battle.Logic.AgentTools.GetAgentComponent<GameCore.HotUpdate.Battle.Logic.FurnitureTagComponent>(furniture) is { } tags
                && tags.TryGetPutRank(furniture.AgentConfigId, itemConfig, daysLeft, out var rank, out var label)
                    ? new PutRank(rank, label) : null);
    }

    /// <summary>The same placement quality for a material rack's own setting.</summary>
    public PutRank? RackRank(ItemStack stack, Storage storage)
    {
        // The same as Rank, but asked of the material rack component.
        if (!_furnitures.TryGetValue(storage.OwnerId, out var furniture))
            return null;
        return RankByGame(stack, "material rack rank", ref _hasReportedRackRankFailure, (itemConfig, daysLeft) =>
            GameCore.HotUpdate.Battle.Logic.AgentTools.GetAgentComponent<GameCore.HotUpdate.Battle.Logic.MaterialRackComponent>(furniture) is { } rack
                && rack.TryGetPutRank(furniture.AgentConfigId, itemConfig, daysLeft, out var rank, out var label)
                    ? new PutRank(rank, label) : null);
    }

    /// <summary>
    /// Days left are worked out here from the recorded clock against the game's compressor clock,
    /// not taken from the value cached at read time.
    /// </summary>
    private PutRank? RankByGame(
        ItemStack stack,
        string what,
        ref bool hasReported,
        Func<GameCore.HotUpdate.Config_Item, float, PutRank?> rank)
    {
        // An item with no recorded clock gets no rank, even if the storage is known.
        if (!_clocks.TryGetValue(stack.ItemId, out var clock))
            return null;
        try
        {
            var configs = GameSingleton.Existing<GameCore.HotUpdate.ConfigManager>();
            var itemConfig = configs is null ? null : ItemRow(configs, stack.ConfigId);
            if (itemConfig is null)
                return null;
            var daysLeft = Freshness.DaysLeft(
                itemConfig.Life, clock.StartTime, clock.TimeLeft, clock.PresetShelfScale,
                GameCore.HotUpdate.Battle.Logic.Furniture.GetCompressorNowHours());
            return rank(itemConfig, daysLeft);
        }
        catch (Exception exception)
        {
            // Any exception from the game's calls gives no rank; only the first one for this kind
            // of rank is logged.
            ReportOnce(what, ref hasReported, exception);
            return null;
        }
    }

    /// <summary>
    /// The flag is passed by ref so each caller keeps its own once-only flag in a field.
    /// </summary>
    private void ReportOnce(string what, ref bool hasReported, Exception exception)
    {
        if (!hasReported)
            _log($"{what} failed (reported once): {exception}");
        hasReported = true;
    }

    /// <summary>
    /// False when no world or item manager exists, otherwise whatever the game's quick move
    /// reports.
    /// </summary>
    public bool Move(ItemStack stack, long targetOwnerId)
    {
        var world = GameSingleton.Existing<GameCore.HotUpdate.Battle.Logic.BattleLogicWorld>();
        var items = world?._ItemManager;
        if (items is null) return false;

        return items.TryQuickMoveItem(stack.ItemId, stack.OwnerId, targetOwnerId, true, false);
    }

    public UnitMove MoveOne(ItemStack stack, long targetOwnerId)
    {
        // True means one unit moved and false means refused. Null falls through to the whole-stack
        // path below.
        switch (StackingUnits.MoveOne(stack.ItemId, stack.OwnerId, targetOwnerId))
        {
            case true:
                return UnitMove.One;
            case false:
                return UnitMove.Refused;
            case null:
                break;
        }

        // Only a stack still held where it was read is moved whole.
        var source = ReadOwner(stack.OwnerId);
        // The source is read again; a stack that has since moved or gone is refused rather than
        // moved from a stale reading.
        if (!source.Any(held => held.ItemId == stack.ItemId))
            return UnitMove.Refused;
        return Move(stack, targetOwnerId) ? UnitMove.WholeStack : UnitMove.Refused;
    }

    // --- The floor ---------------------------------------------------------

    /// <summary>
    /// Every pickable loot item on the floor of the home, wave loot left out.
    /// </summary>
    public IReadOnlyList<ItemStack> ReadFloor()
    {
        var world = GameSingleton.Existing<GameCore.HotUpdate.Battle.Logic.BattleLogicWorld>();
        var drops = world?._DropItemManager;
        if (drops is null) return [];

        // Created on first use and reused for every later floor read.
        var found = _floorFound ??= new Il2CppSystem.Collections.Generic.List<GameCore.HotUpdate.Battle.Logic.DropItem>();
        found.Clear();
        // The drop manager fills the list with the drops it counts as in the home.
        drops.GetDropItemsInHome(found);
        if (found.Count == 0)
            return [];

        var stacks = new List<ItemStack>();
        var configs = GameSingleton.Existing<GameCore.HotUpdate.ConfigManager>();
        // The world is looked up again here for the clock; a null world makes NowHours use the
        // compressor clock.
        var nowHours = NowHours(GameSingleton.Existing<GameCore.HotUpdate.Battle.Logic.BattleLogicWorld>());
        try
        {
            for (var i = 0; i < found.Count; i++)
            {
                var drop = found[i];
                // Null drops, drops holding no item and wave loot are all skipped.
                if (drop is not null && drop.HasItem && !drop.IsWaveLoot)
                {
                    var item = drop.Item;
                    // Either id may name this drop; neither always does (see PickupId).
                    if (PickupId(drops, drop) is { } pickupId)
                    {
                        // Clocks and days left are keyed by the pickup id, so Rank and PickUp use
                        // the same id as the stack.
                        _clocks[pickupId] = new ShelfClock(item.StartTime, item.TimeLeft, item.PresetShelfScale);
                        _daysLeft[pickupId] = FallbackDaysLeft(configs, item.ItemConfigId, item.StartTime, item.TimeLeft, item.PresetShelfScale, nowHours);
                        // FloorOwnerId marks the stack as floor loot rather than as held by a
                        // storage.
                        stacks.Add(new ItemStack(pickupId, item.ItemConfigId, item.ItemCount, Inventory.FloorOwnerId));
                    }
                }
            }
        }
        finally
        {
            // The list is kept for reuse; it holds no drops between reads.
            found.Clear();
        }
        return stacks;
    }

    /// <summary>
    /// Pick a floor item up into a storage. True when nothing of it is left on the floor.
    /// </summary>
    public bool PickUp(ItemStack floorStack, long targetOwnerId)
    {
        var drops = GameSingleton.Existing<GameCore.HotUpdate.Battle.Logic.BattleLogicWorld>()?._DropItemManager;
        if (drops is null) return false;

        // taken is the count the game says it moved. The drop is then looked up again by the same
        // id to see what is left.
        var accepted = drops.TryPickupItem(floorStack.ItemId, targetOwnerId, out var taken, false);
        var remaining = drops.FindDropItem(floorStack.ItemId);
        var leftOnFloor = remaining is not null && remaining.HasItem ? remaining.Item.ItemCount : 0;
        // Example: a floor stack of 5 with 2 left afterwards gives pickedUp 3. If taken is also 3,
        // nothing is logged. A drop that is gone entirely counts as 0 left, so pickedUp is the
        // whole 5.
        var pickedUp = floorStack.Count - leftOnFloor;
        if (pickedUp != taken || (!accepted && pickedUp != 0))
            _log($"PICKUP MISMATCH item {floorStack.ItemId}: taken {pickedUp}, picked {taken}, accepted {accepted}");
        // The result depends only on what is left on the floor, not on whether the game accepted
        // the pickup.
        return leftOnFloor == 0;
    }

    /// <summary>What an item is called in the current language.</summary>
    public string NameOf(int configId)
    {
        // Without a table, the unnamed-item text is built from the config id.
        var configs = GameSingleton.Existing<GameCore.HotUpdate.ConfigManager>();
        var isChinese = GameLanguage.IsChinese();
        return configs is not null
            ? ItemName(configs, configId, isChinese)
            : Texts.UnnamedItem.Say(isChinese, configId);
    }

    /// <summary>Every item the tables give a name to; null until the game has tables to read.</summary>
    public static CatalogSource? CatalogNow(bool isChinese)
    {
        var config = GameSingleton.Existing<GameCore.HotUpdate.ConfigManager>();
        if (config is null)
            return null;
        var world = GameSingleton.Existing<GameCore.HotUpdate.Battle.Logic.BattleLogicWorld>();
        // Clears names cached in another world, so the catalog does not offer them.
        if (world is not null)
            ForgetNamesOfOtherWorld(world);
        // The world pointer is 0 when there is no world. Each entry is worked out only when asked
        // for, through the captured config and language.
        return new CatalogSource(
            config.Pointer.ToInt64(), world?.Pointer.ToInt64() ?? 0, CatalogIds(config),
            configId => CatalogEntry(config, configId, isChinese));
    }

    /// <summary>
    /// An iterator: the keys are read when enumerated, and the result is empty when the table has
    /// no item dictionary.
    /// </summary>
    public static IEnumerable<int> CatalogIds(GameCore.HotUpdate.ConfigManager config)
    {
        var known = config._Config_Item_Dict;
        if (known is null)
            yield break;
        foreach (var configId in known.Keys)
            yield return configId;
    }

    /// <summary>One item as the catalog shows it, or nothing when the game has no name for it.</summary>
    /// <remarks>
    /// An unnamed row comes back as "Item {ID}" or as its raw name and is rejected — a text
    /// the player cannot tell apart is not a name to offer.
    /// </remarks>
    public static CatalogItem? CatalogEntry(GameCore.HotUpdate.ConfigManager config, int configId, bool isChinese)
    {
        // A config id with no row gives no entry at all.
        var row = ItemRow(config, configId);
        if (row is null)
            return null;
        var name = ItemName(config, configId, isChinese);
        // Example: a row with no translation and no local name comes back from ItemName as its raw
        // ItemName, equals row.ItemName, and is left out.
        return name == $"Item {row.ID}" || name == row.ItemName ? null : new CatalogItem(row.ID, name);
    }

    /// <summary>
    /// Either id may name a world drop. The drop's own id is tried first, then its item's;
    /// a drop found by neither is skipped rather than offered under an id it cannot be
    /// picked up by.
    /// </summary>
    private long? PickupId(GameCore.HotUpdate.Battle.Logic.DropItemManager drops, GameCore.HotUpdate.Battle.Logic.DropItem drop)
    {
        // The drop's own id is tried first. An id counts only when the lookup returns this very
        // drop.
        if (IsSameDrop(drops.FindDropItem(drop.InstanceId), drop))
            return drop.InstanceId;
        if (IsSameDrop(drops.FindDropItem(drop.Item.InstanceId), drop))
            return drop.Item.InstanceId;
        // Logged once, but every drop found by neither id is skipped.
        if (!_hasReportedUnpickableDrop)
            _log($"floor item {drop.InstanceId} (item {drop.Item.InstanceId}) is not found by either id; floor items are skipped (reported once)");
        _hasReportedUnpickableDrop = true;
        return null;
    }

    /// <summary>FindDropItem returns a fresh proxy view, so the drop is the same one by its object, not by its reference.</summary>
    private static bool IsSameDrop(GameCore.HotUpdate.Battle.Logic.DropItem? found, GameCore.HotUpdate.Battle.Logic.DropItem drop)
        => found is not null && found.Pointer == drop.Pointer;

    /// <summary>An item's art: its web icon, else its icon. Null when the row has neither.</summary>
    public string? IconName(int configId)
    {
        var configs = GameSingleton.Existing<GameCore.HotUpdate.ConfigManager>();
        var row = configs is null ? null : ItemRow(configs, configId);
        // A blank or whitespace-only web icon falls back to the icon, and a blank icon gives null.
        return NonEmpty(row?.WebIcon) ?? NonEmpty(row?.Icon);
    }

    /// <summary>
    /// The home's furniture with a bag, with the basket and excluded furniture left out.
    /// </summary>
    public static List<GameCore.HotUpdate.Battle.Logic.Furniture> HomeFurnitures(GameCore.HotUpdate.Battle.Logic.AgentManager agents)
        => HomeFurnituresAndBasket(agents).Furnitures;

    /// <summary>One walk over a home, telling the basket apart from the other furniture.</summary>
    private static (List<GameCore.HotUpdate.Battle.Logic.Furniture> Furnitures, GameCore.HotUpdate.Battle.Logic.Furniture? Basket) HomeFurnituresAndBasket(
        GameCore.HotUpdate.Battle.Logic.AgentManager agents)
    {
        // Furniture with a bag on the home map, including player-owned and pet furniture and
        // furniture in the RV.
        var all = agents.GetFurnituresWithBag(agents.GetHomeMapId(), withPlayer: true, withPet: true, excludeInRv: false);

        var furnitures = new List<GameCore.HotUpdate.Battle.Logic.Furniture>();
        // Read once per walk, not once per furniture.
        var basketId = BasketConfigId();
        GameCore.HotUpdate.Battle.Logic.Furniture? basket = null;
        for (var i = 0; all is not null && i < all.Count; i++)
        {
            var furniture = all[i];
            if (furniture is null)
                continue;
            // Only the first basket is kept; any other furniture with the basket id is left out of
            // both results. The basket is not checked against the cost-pool exclusion.
            if (IsBasket(furniture, basketId))
                basket ??= furniture;
            else if (!GameCore.HotUpdate.Battle.Logic.ItemManager.IsExcludedFromCostPool(furniture.InstanceId))
                furnitures.Add(furniture);
        }
        return (furnitures, basket);
    }

    /// <summary>The basket's own furniture id, as the game gives it.</summary>
    public static int BasketConfigId() => GameCore.HotUpdate.NeighborRules.GetBasketFurnitureId();

    /// <summary>Which home furniture is the basket, going only on its own id.</summary>
    public static bool IsBasket(GameCore.HotUpdate.Battle.Logic.Furniture? furniture, int basketId)
        => basketId > 0 && furniture is not null && furniture.AgentConfigId == basketId;

    /// <summary>
    /// What a station can use, judged by the game's own rules on its own item cache.
    /// </summary>
    public Func<ItemStack, bool> Usable(StationKind kind)
    {
        // The UI item state and its owner cache back the per-item rules below.
        var state = GameSingleton.Existing<GameCore.HotUpdate.ReduxUI.ReduxUISystem>()?
            .GetData<GameCore.HotUpdate.ReduxUI.State_Data_Item>(ItemDataType);
        var cache = state?.OwnerCache;
        var config = GameSingleton.Existing<GameCore.HotUpdate.ConfigManager>();
        // With no station kind or no item data, the predicate refuses every stack.
        if (kind == StationKind.None || state is null || cache is null || config is null)
            return _ => false;

        // No item data is read for what a station takes by kind alone.
        if (StationView.TakesByKindOnly(kind))
            return StationView.UsableByKind(configId => StationRules.TakesKindOf(kind, configId, config));

        // Each stack is found in the owner cache by its owner id and item id when the predicate
        // runs. A stack not found there is not usable.
        return stack => cache.TryGetValue(stack.OwnerId, out var owned)
            && owned is not null
            && owned.TryGetValue(stack.ItemId, out var item)
            && item is not null
            && StationRules.Takes(kind, item, state, config);
    }

    // --- The backpack behind a loot pile -----------------------------------

    /// <summary>The owners behind each tab of an open dual backpack, when one is open.</summary>
    public List<long> ReadLootScreen()
    {
        // An empty list unless a dual backpack panel is open.
        var ownerIds = new List<long>();
        var screen = BackpackScreen();
        if (screen is null || !screen.IsDualBag)
            return ownerIds;
        for (var i = 0; screen.ATabOwnerIds is not null && i < screen.ATabOwnerIds.Count; i++)
            ownerIds.Add(screen.ATabOwnerIds[i]);
        return ownerIds;
    }

    /// <summary>Whether the player is in an exploration instance.</summary>
    public static bool IsExploring() => GameCore.HotUpdate.VehicleConfig.IsInExploreInstance();

    /// <summary>The tab owners and the wish, when the open panel is the basket's.</summary>
    public (List<long> OwnerIds, BasketWish Wish) ReadBasketScreen()
    {
        var ownerIds = new List<long>();
        var screen = BackpackScreen();
        // Any other panel, or none, gives no owners and no wish.
        if (screen is null || !IsBasketScreen(screen))
            return (ownerIds, BasketWish.None);
        for (var i = 0; screen.ATabOwnerIds is not null && i < screen.ATabOwnerIds.Count; i++)
            ownerIds.Add(screen.ATabOwnerIds[i]);
        return (ownerIds, WishOf(screen.NeighborWishSnap));
    }

    /// <summary>Whether an item is one the basket wants, by the category the game files it under.</summary>
    public static Func<int, bool> IsWished(BasketWish wish)
    {
        // The config is taken once when the predicate is made. If there was none, the predicate
        // refuses every item.
        var config = GameSingleton.Existing<GameCore.HotUpdate.ConfigManager>();
        return configId =>
        {
            if (config is null)
                return false;
            var row = ItemRow(config, configId);
            return row is not null && wish.Wants(row.Category);
        };
    }

    /// <summary>The panel the game has open for a backpack, when one is.</summary>
    public static GameCore.HotUpdate.ReduxUI.State_Web_BackpackUI? BackpackScreen()
    {
        // Null when the UI system is missing or the backpack page is not active; TryCast also
        // gives null for a state of another type.
        var ui = GameSingleton.Existing<GameCore.HotUpdate.ReduxUI.ReduxUISystem>();
        var type = _backpackScreenType ??= Il2CppType.Of<GameCore.HotUpdate.ReduxUI.WebUI_BackpackUI>();
        if (ui is null || !ui.IsUIActive(type))
            return null;
        return ui.GetStateByUI(type)?.TryCast<GameCore.HotUpdate.ReduxUI.State_Web_BackpackUI>();
    }

    /// <summary>Whether an open panel is the basket's rather than a backpack's.</summary>
    public static bool IsBasketScreen(GameCore.HotUpdate.ReduxUI.State_Web_BackpackUI screen)
    {
        // The basket panel is a dual bag whose second owner is furniture carrying the basket's
        // config id. A missing agent, non-furniture, or a basket id of zero or less all give
        // false.
        return screen.IsDualBag && GameSingleton.Existing<GameCore.HotUpdate.Battle.Logic.BattleLogicWorld>()?._AgentManager is { } agents
            && BasketConfigId() is var basketId && basketId > 0
            && IsBasket(agents.GetAgent(screen.OwnerId_B)?.TryCast<GameCore.HotUpdate.Battle.Logic.Furniture>(), basketId);
    }

    /// <summary>
    /// Null means no wish. The categories are copied out of the game's list, and the crisis
    /// category is carried only while a crisis is active.
    /// </summary>
    public static BasketWish WishOf(GameCore.HotUpdate.ReduxUI.NeighborWishSnapshot? snap)
    {
        if (snap is null)
            return BasketWish.None;
        var wished = new List<int>();
        for (var i = 0; snap.wishCats is not null && i < snap.wishCats.Count; i++)
            wished.Add(snap.wishCats[i]);
        return new BasketWish(snap.active, snap.wishPending, snap.basketAway, snap.dying,
            wished, snap.crisisActive ? snap.crisisCat : null);
    }

    public bool IsWorldLoaded() =>
        GameSingleton.Existing<GameCore.HotUpdate.Battle.Logic.BattleLogicWorld>()?._ItemManager is not null;

    /// <summary>
    /// False when the UI system or its web layer is missing.
    /// </summary>
    public bool IsBackpackShowing() => GameSingleton.Existing<GameCore.HotUpdate.ReduxUI.ReduxUISystem>()?.GetWebUILayer()?.IsPageActive("Backpack") ?? false;

    /// <summary>Closes the backpack the way its own close button does.</summary>
    public void CloseBackpack() => GameCore.HotUpdate.ReduxUI.Ac_BackpackUI_Close.SendAction();

    /// <summary>Asks the game for the bag list between the leading role and an owner.</summary>
    /// <remarks>False when there is no leading role to ask for.</remarks>
    public bool AskForBags(long ownerId)
    {
        // The request is only sent; the bag list itself comes back through the game.
        var leading = GameSingleton.Existing<GameCore.HotUpdate.Battle.Logic.BattleLogicWorld>()?._AgentManager?.GetLeadingRole();
        if (leading is null)
            return false;
        GameCore.HotUpdate.ReduxUI.Ac_Item_GetBagList.SendAction(leading.InstanceId, ownerId, false);
        return true;
    }

    /// <summary>Each home storage's label, by owner id, told apart where names repeat.</summary>
    public static Dictionary<long, string> HomeStorageNames(
        GameCore.HotUpdate.Battle.Logic.AgentManager agents,
        GameCore.HotUpdate.ConfigManager config)
        => HomeStorageNames(HomeFurnitures(agents), config);

    /// <summary>
    /// Labels are taken by position, so StorageNames.Distinct must return one label per name in the
    /// same order as the furniture.
    /// </summary>
    public static Dictionary<long, string> HomeStorageNames(
        List<GameCore.HotUpdate.Battle.Logic.Furniture> homes,
        GameCore.HotUpdate.ConfigManager config)
    {
        var labels = DistinctNames(homes, config, GameLanguage.IsChinese());
        var storageNames = new Dictionary<long, string>();
        for (var i = 0; i < homes.Count; i++)
            storageNames[homes[i].InstanceId] = labels[i];
        return storageNames;
    }

    private static IReadOnlyList<string> DistinctNames(
        List<GameCore.HotUpdate.Battle.Logic.Furniture> homes,
        GameCore.HotUpdate.ConfigManager config,
        bool isChinese)
    {
        // One name per furniture, in list order, so index i of the result belongs to homes[i].
        var names = new List<string>(homes.Count);
        foreach (var home in homes)
            names.Add(FurnitureName(config, home, isChinese));
        return StorageNames.Distinct(names);
    }

    private void AddHomeStorages(
        GameCore.HotUpdate.Battle.Logic.AgentManager agents,
        GameCore.HotUpdate.ConfigManager config,
        bool isChinese,
        List<Storage> storages)
    {
        // The same walk gives the basket, so it is read once and listed apart from the furniture.
        var (homes, basket) = HomeFurnituresAndBasket(agents);
        var labels = DistinctNames(homes, config, isChinese);
        for (var i = 0; i < homes.Count; i++)
        {
            // Recorded so Rank and RackRank can find the furniture by owner id until the next
            // Forget.
            _furnitures[homes[i].InstanceId] = homes[i];
            // The robot-put switch is asked only of material racks.
            var rack = IsMaterialRack(config, homes[i]);
            storages.Add(new Storage(
                homes[i].InstanceId, labels[i], StorageKind.Furniture, DroneBayOf(homes[i]),
                IsMaterialRack: rack, IsRobotPutOff: rack && IsRobotPutOff(homes[i])));
        }
        // Kept separate rather than counted among the furniture above, so selecting this storage
        // can take whatever its slots hold and nothing else in the house.
        if (basket is not null)
            storages.Add(new Storage(basket.InstanceId, FurnitureName(config, basket, isChinese), StorageKind.Basket));
    }

    /// <summary>
    /// True only when a rack component exists and refuses robot puts. A failure is logged once and
    /// read as robots allowed.
    /// </summary>
    private bool IsRobotPutOff(GameCore.HotUpdate.Battle.Logic.Furniture furniture)
    {
        try
        {
            var rack = GameCore.HotUpdate.Battle.Logic.AgentTools.GetAgentComponent<GameCore.HotUpdate.Battle.Logic.MaterialRackComponent>(furniture);
            return rack is not null && !rack.GetAllowRobotPut();
        }
        catch (Exception exception)
        {
            ReportOnce("rack robot put switch", ref _hasReportedRobotPutFailure, exception);
            return false;
        }
    }

    /// <summary>Whether a storage is one the game calls a material rack.</summary>
    private bool IsMaterialRack(GameCore.HotUpdate.ConfigManager config, GameCore.HotUpdate.Battle.Logic.Furniture furniture)
    {
        // A flag is cached per furniture config id for the current table. A failing check is not
        // cached, so it is tried again next time.
        var configId = furniture.AgentConfigId;
        MaterialRacks.Use(config.Pointer.ToInt64(), false);
        if (MaterialRacks.TryGet(configId, out var cached))
            return cached;
        try
        {
            return MaterialRacks.Set(configId, config.IsMaterialRackFurniture(configId));
        }
        catch (Exception exception)
        {
            ReportOnce("material rack check", ref _hasReportedRackCheckFailure, exception);
            return false;
        }
    }

    /// <summary>
    /// A hub is decided by config id before any trip is looked up; otherwise a furniture with a
    /// trip counts as a drone.
    /// </summary>
    private static DroneBay DroneBayOf(GameCore.HotUpdate.Battle.Logic.Furniture furniture)
    {
        if (GameCore.HotUpdate.Battle.Logic.StrangerTradeActiveManager.IsDroneHub(furniture.AgentConfigId))
            return DroneBay.Hub;
        return GameCore.HotUpdate.Battle.Logic.StrangerTradeActiveManager.TripOf(furniture) is not null
            ? DroneBay.Drone
            : DroneBay.None;
    }

    private List<ItemStack> ReadStacks(
        Il2CppSystem.Collections.Generic.Dictionary<long, Il2CppSystem.Collections.Generic.Dictionary<long, GameCore.HotUpdate.ReduxUI.Data_Item>> cache,
        List<Storage> storages,
        GameCore.HotUpdate.ConfigManager config,
        float nowHours,
        bool withClocks)
    {
        // Sized from the last read plus some room, to avoid growing the list on a typical read.
        var stacks = new List<ItemStack>(_stacks.LastCount + 16);
        // Opened once per read; a failure here sends every storage to the object path.
        var rawAvailable = _raw.TryOpen(cache);
        _stacks.Begin();
        foreach (var storage in storages)
        {
            if (rawAvailable)
            {
                _rawItems.Clear();
                // Raw items are kept only when their owner id matches this storage.
                if (_raw.TryAddHeld(storage.OwnerId, _rawItems))
                {
                    foreach (var raw in _rawItems)
                        if (raw.OwnerId == storage.OwnerId)
                        {
                            // With withClocks false, no clocks or days left are recorded for this
                            // read.
                            if (withClocks)
                            {
                                _clocks[raw.LogicId] = new ShelfClock(raw.StartTime, raw.TimeLeft, raw.PresetShelfScale);
                                // No managed item exists on this path, so the raw pointer goes
                                // along for ShelfLifeDays to wrap.
                                _daysLeft[raw.LogicId] = ShelfLifeDays(
                                    config, raw.ConfigId, item: null, raw.Pointer, raw.StartTime,
                                    raw.TimeLeft, raw.PresetShelfScale, nowHours);
                            }
                            stacks.Add(_stacks.Get(raw.LogicId, raw.ConfigId, raw.Count, storage.OwnerId));
                        }
                    continue;
                }
                // The raw read failed; this and every later storage is read through the objects.
                rawAvailable = false;
            }
            // Also reached for every storage once the raw read is off.
            AddStacksByObjects(cache, storage, config, nowHours, withClocks, stacks);
        }
        _rawItems.Clear();
        _stacks.End();
        return stacks;
    }

    private void AddStacksByObjects(
        Il2CppSystem.Collections.Generic.Dictionary<long, Il2CppSystem.Collections.Generic.Dictionary<long, GameCore.HotUpdate.ReduxUI.Data_Item>> cache,
        Storage storage,
        GameCore.HotUpdate.ConfigManager config,
        float nowHours,
        bool withClocks,
        List<ItemStack> stacks)
    {
        // An owner missing from the cache, or filed with a null bag, adds nothing.
        if (!cache.TryGetValue(storage.OwnerId, out var bag) || bag is null) return;

        var enumerator = bag.Values.GetEnumerator();
        while (enumerator.MoveNext())
        {
            var item = enumerator.Current;
            // The backing fields are read directly, and only items whose owner matches the storage
            // are kept.
            if (item is not null && item._OwnerId_k__BackingField == storage.OwnerId)
            {
                var logicId = item._LogicId_k__BackingField;
                var configId = item._ItemConfigId_k__BackingField;
                if (withClocks)
                {
                    var startTime = item._StartTime_k__BackingField;
                    var timeLeft = item._TimeLeft_k__BackingField;
                    var presetShelfScale = item._PresetShelfScale_k__BackingField;
                    _clocks[logicId] = new ShelfClock(startTime, timeLeft, presetShelfScale);
                    // The item object is at hand, so no pointer is needed.
                    _daysLeft[logicId] = ShelfLifeDays(config, configId, item, nint.Zero, startTime, timeLeft, presetShelfScale, nowHours);
                }
                stacks.Add(_stacks.Get(logicId, configId, item._ItemCount_k__BackingField, storage.OwnerId));
            }
        }
    }

    /// <summary>
    /// Game time in hours, for example 7200 seconds gives 2. Without a time manager, the
    /// compressor's clock is used.
    /// </summary>
    private static float NowHours(GameCore.HotUpdate.Battle.Logic.BattleLogicWorld? world)
    {
        var times = world?._GameTimeManager;
        return times is null
            ? GameCore.HotUpdate.Battle.Logic.Furniture.GetCompressorNowHours()
            : times.GetTotalSeconds() / SecondsPerHour;
    }

    private const float SecondsPerHour = 3600f;
    /// <summary>
    /// The value returned for items without a row or with no life.
    /// </summary>
    private const float NeverSpoilsByGame = -1f;

    /// <summary>Days until the item spoils — -1 when the item does not.</summary>
    private float ShelfLifeDays(
        GameCore.HotUpdate.ConfigManager config,
        int configId,
        GameCore.HotUpdate.ReduxUI.Data_Item? item,
        nint pointer,
        int startTime,
        int timeLeft,
        float presetShelfScale,
        float nowHours)
    {
        // The game's reckoning is asked only for rows with a positive life; everything else is -1
        // without calling it.
        var row = ItemRow(config, configId);
        if (row is null)
            return NeverSpoilsByGame;
        var lifeHours = row._Life_k__BackingField;   // _Life_k__BackingField is Life.
        if (lifeHours <= 0)
            return NeverSpoilsByGame;

        try
        {
            // When there is no item object, one is made over the raw pointer so the game's own
            // method can read it.
            return GameCore.HotUpdate.ReduxUI.Reducer_Web_BackpackUI.GetShelfLifeDaysRaw(row, item ?? new GameCore.HotUpdate.ReduxUI.Data_Item(pointer), nowHours);
        }
        catch (Exception exception)
        {
            // Only the exception message is logged, and only once; every failure still falls back
            // below.
            if (!_hasReportedShelfLifeFailure)
                _log($"reading shelf life from the game failed, working it out instead (reported once): {exception.Message}");
            _hasReportedShelfLifeFailure = true;

            // Falls back to the same reckoning RankByGame and FallbackDaysLeft use.
            return Freshness.DaysLeft(lifeHours, startTime, timeLeft, presetShelfScale, nowHours);
        }
    }

    /// <summary>
    /// Works out days left without calling the game. The row's Life is handed to Freshness as it
    /// stands, and the result is -1 with no config or row.
    /// </summary>
    private static float FallbackDaysLeft(
        GameCore.HotUpdate.ConfigManager? config,
        int configId,
        float startTime,
        float timeLeft,
        float presetShelfScale,
        float nowHours)
    {
        var row = config is null ? null : ItemRow(config, configId);
        if (row is not null)
            return Freshness.DaysLeft(row.Life, startTime, timeLeft, presetShelfScale, nowHours);
        return NeverSpoilsByGame;
    }

    /// <summary>
    /// The configured name, the way the game's own tooltips read it: through the table's
    /// translated label when there is one, and the raw text otherwise.
    /// </summary>
    private static string ItemName(GameCore.HotUpdate.ConfigManager config, int configId, bool isChinese)
    {
        // Names are cached per table and language, so switching language does not reuse the other
        // language's names.
        ItemNames.Use(config.Pointer.ToInt64(), isChinese);
        if (ItemNames.TryGet(configId, out var cached))
            return cached;
        var row = ItemRow(config, configId);
        if (row is null)
            return Texts.UnnamedItem.Say(isChinese, configId);
        // Order: the translated label of ItemName, then ItemName_Local, then the raw ItemName,
        // then the unnamed text. Whichever comes first is stored for the id.
        return ItemNames.Set(
            configId,
            Translate(config, row.ItemName)
            ?? NonEmpty(row.ItemName_Local)
            ?? NonEmpty(row.ItemName)
            ?? Texts.UnnamedItem.Say(isChinese, configId));
    }

    private static string FurnitureName(
        GameCore.HotUpdate.ConfigManager config,
        GameCore.HotUpdate.Battle.Logic.Furniture furniture,
        bool isChinese)
    {
        // The furniture config's translated name, its raw name otherwise, and the
        // storage's number as a last resort.
        var configId = furniture.AgentConfigId;
        // The furniture name cache is keyed by furniture config id, table and language.
        FurnitureNames.Use(config.Pointer.ToInt64(), isChinese);
        if (!FurnitureNames.TryGet(configId, out var name))
        {
            var rawName = config._Config_Furniture_Dict is { } dict && dict.TryGetValue(configId, out var found)
                ? found?.Name
                : null;
            // Null is stored when there is no name. The numbered fallback stays outside the cache
            // because it depends on each furniture's own instance id.
            name = FurnitureNames.Set(configId, Translate(config, rawName) ?? NonEmpty(rawName));
        }
        return name ?? Texts.UnnamedStorage.Say(isChinese, furniture.InstanceId);
    }

    /// <summary>
    /// Static, so every GameStorages shares them.
    /// </summary>
    private static readonly TableCache<int, GameCore.HotUpdate.Config_Item> ItemRows = new();
    private static readonly TableCache<int, string> ItemNames = new();
    private static readonly TableCache<int, string> FurnitureNames = new();
    private static readonly TableCache<int, bool> MaterialRacks = new();

    /// <summary>Strings found in the game's translation table keep their language.</summary>
    private static string? Translate(GameCore.HotUpdate.ConfigManager config, string? key)
    {
        // An empty or null key is never sent to the translation table.
        if (string.IsNullOrEmpty(key))
            return null;
        var translated = config.GetLocalTxt(key);
        // A lookup that returns the key itself counts as untranslated. For example, a key "x"
        // coming back as "x" gives null, so callers fall through to their next choice.
        return string.IsNullOrEmpty(translated) || translated == key ? null : translated;
    }

    /// <summary>
    /// Whitespace-only text counts as absent.
    /// </summary>
    private static string? NonEmpty(string? text) => string.IsNullOrWhiteSpace(text) ? null : text;
}

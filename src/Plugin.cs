/*
 * Loads the mod: binds its settings, builds one shared log, web page, keep list keeper and
 * session, then installs the Harmony hooks and adds the Unity components that drive the panel,
 * drone deliveries and storage tidying. Settings are applied through `OptionalLive.Watch`
 * callbacks, which re-run the matching `Use` calls whenever a watched entry changes. Static fields
 * on `StoragePanel`, `DeliveryTicker` and `OrganizeTicker` are filled in before each component is
 * added, so each finds its collaborators from its first callback. `BasketApi` gives other code one
 * entry point to put the basket away through whatever session the panel holds.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using StorageHub.Adapters;
using StorageHub.Core;
using UnityEngine;

namespace StorageHub;

public static class BasketApi
{
    /// <summary>
    /// Returns null when `StoragePanel.Session` has not been set yet; otherwise it returns the
    /// session's own result string.
    /// </summary>
    public static string? PutAwayBasket() => StoragePanel.Session?.PutAwayBasketNow();
}

/// <summary>
/// The toolkit is a hard dependency, so this plugin does not load without it. The stacking mod is
/// only soft, so this plugin loads with or without it.
/// </summary>
[BepInPlugin(Guid, "Storage Hub", Version)]
[BepInDependency(OptionalLive.ToolkitGuid, OptionalLive.ToolkitVersion)]
[BepInDependency(StackingGuid, BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BasePlugin
{
    private const string Guid = "com.dev.survivallog.storagehub";
    private const string Version = "0.17.3";
    private const string StackingGuid = "com.dev.survivallog.stacking";
    /// <summary>
    /// These two namespaces bound the background warm-up to the mod's own types.
    /// </summary>
    private const string CoreNamespace = "StorageHub.Core";
    private const string AdaptersNamespace = "StorageHub.Adapters";
    /// <summary>
    /// `DeclaredOnly` keeps inherited methods out, so each method is prepared only through the type
    /// that declares it. The other flags take in static and instance, public and non-public members
    /// alike.
    /// </summary>
    private const System.Reflection.BindingFlags Declared =
        System.Reflection.BindingFlags.DeclaredOnly |
        System.Reflection.BindingFlags.Instance |
        System.Reflection.BindingFlags.Static |
        System.Reflection.BindingFlags.Public |
        System.Reflection.BindingFlags.NonPublic;

    public override void Load()
    {
        OptionalUiSize.Bind(Config);

        ConfigEntry<KeyCode> toggleKey = Config.Bind("Panel", "ToggleKey", KeyCode.None,
            "The key that opens and closes the Storage Hub panel. Unbound by default: "
            + "the chest button in the HUD opens the panel. Set a key here to open it "
            + "from the keyboard too.\n"
            + "打开和关闭 Storage Hub 面板的按键。默认不绑定：HUD 里的箱子按钮可以打开面板。"
            + "在这里设置按键后，也可以用键盘打开。");
        ConfigEntry<bool> verbose = Config.Bind("Diagnostics", "Verbose", false,
            new ConfigDescription(
                "Write extra detail to BepInEx/storage-hub.log: every planned move, what "
                + "the keep list left in your bag, and how well each storage's tags "
                + "matched an item. Turn it on to find out why an item went where it did. "
                + "Default: off.\n"
                + "在 BepInEx/storage-hub.log 日志里写入更多细节：每一步计划的移动、"
                + "「留在背包」清单留在背包里的物品，以及每个储物家具的标签和物品有多匹配。"
                + "想弄清某件物品为什么被放到那里时再打开。默认关闭。",
                null, "ModManager.Advanced"));

        // Off puts everything away while leaving the saved keep list alone.
        ConfigEntry<bool> keep = Config.Bind("Keep", "Enabled", true,
            "When you put your bag away, leave the amounts on the panel's \"Keep in bag\" "
            + "list in your bag. This counts for the whole bag and for one item at a time. "
            + "Off: putting away moves everything, and the list stays saved for when you "
            + "turn this back on. "
            + "Default: on.\n"
            + "收纳背包时，按面板上「留在背包」清单里的数量把这些物品留在背包里。整个背包收纳和单件物品"
            + "收纳都算。关闭后，收纳会把所有物品都放进储物家具，清单仍会保存，重新开启后照常生效。"
            + "默认开启。");
        ConfigEntry<bool> homeList = Config.Bind("Stations", "HomeStorageList", true,
            "Add a searchable list of your home storages: a \"Home\" tab on the bag panel at the "
            + "stove, rat cage, brewing barrel, dye vat, shredder, ration press, drone trade and "
            + "workbench and, at home, beside an open storage, the neighbor's basket or the car "
            + "trunk, and a \"Home storage\" window in the Mods menu on the inventory screen. At "
            + "a station, clicking an item the station takes puts it into the station (at the "
            + "drone trade, into your side of the trade), and anything else goes to your bag. "
            + "Beside a storage, the basket or the trunk, a click puts the item in it. Default: "
            + "on.\n"
            + "加入一个可搜索的家中储物家具列表：灶台、鼠笼、酿酒桶、染料桶、粉碎机、口粮压制机、"
            + "无人机交易和工作台的背包面板上，以及在家里打开储物家具、邻居的篮子或小汽车后备箱"
            + "时，多一个「家中」标签，背包界面的模组菜单里多一个「家中储物」窗口。在这些地方，"
            + "点击这里能用的物品会直接放进去（无人机交易时放进你这一方的交易栏），其他物品放进"
            + "背包。打开储物家具、篮子或后备箱时，点击物品会放进它里面。默认开启。");
        ConfigEntry<bool> stationTabs = Config.Bind("Stations", "StorageTabs", true,
            "At the stove, rat cage, brewing barrel, dye vat, shredder, ration press, drone trade "
            + "and workbench, add a bag tab for every home storage holding something the station "
            + "takes, next to the game's own storage tabs. At home, opening a storage, the "
            + "neighbor's basket or the car trunk also gives every home storage a tab above your "
            + "bag, empty or not. Default: on.\n"
            + "在灶台、鼠笼、酿酒桶、染料桶、粉碎机、口粮压制机、无人机交易和工作台的背包标签旁，"
            + "为每个放着这里能用的物品的家中储物家具加一个标签，和游戏自带的储物标签并列。在家里"
            + "打开储物家具、邻居的篮子或小汽车后备箱时，每个家中储物家具也都会在背包上方有一个"
            + "标签，空的也有。默认开启。");

        // Each message goes to the BepInEx log, and a file named `storage-hub.log` sits in the
        // BepInEx root folder.
        HubLog log = new(Log,
            Path.Combine(Paths.BepInExRootPath, "storage-hub.log"));
        Harmony harmony = new(Guid);
        // `session` is declared first and assigned later so the page's open check can close over
        // it. Until the assignment below runs, that check answers false.
        HubSession? session = null;
        WebPage page = new(message => log.Write(message),
            () => session?.IsOpen ?? false);
        // Keep list entries are saved as JSON in the config folder, in a file named after the
        // plugin guid. The clock is passed in as `DateTime.Now` rather than read inside the
        // keeper.
        KeepListKeeper keeps = new(
            new KeepListFile(
                Path.Combine(Paths.ConfigPath, Guid + ".keep.json")),
            () => DateTime.Now, message => log.Write(message));
        // The session gets its own `GameStorages`; the delivery put-away further down builds a
        // separate one.
        session = new HubSession(new GameStorages(message => log.Write(message)), page,
            new WebKeyboard(), message => log.Write(message), keeps);

        log.Write($"===== Storage Hub {Version} started");
        StationRules.UseLog(message => log.Write(message));
        InputGate.Apply(harmony, message => log.Write(message));
        PageMessages.Apply(harmony, message => log.Write(message));
        // Runs after both Harmony patch sets are applied.
        session.AddMenuRows();
        // One callback for four entries. A change to any of them reapplies all four values
        // together, so the session never holds a mix of old and new settings.
        OptionalLive.Watch(() =>
        {
            // Hot-settable options re-read on every change, no restart needed.
            session.Use(toggleKey.Value, verbose.Value, keep.Value, homeList.Value);
            log.Write(
                $"toggle key {toggleKey.Value}, verbose {verbose.Value}, "
                + $"keep list {keep.Value}, home storage list {homeList.Value}");
        }, toggleKey, verbose, keep, homeList);

        // On its own so a change from the settings screen reinstalls the
        // station and storage tab hooks.
        OptionalLive.Watch(stationTabs, isOn =>
        {
            log.Write($"storage tabs {isOn}");
            // Passing false lets `StationHooks` take its hooks out again on the shared `Harmony`
            // instance, so the setting can be switched both ways at runtime.
            StationHooks.Use(harmony, isOn, message => log.Write(message));
        });

        // Both statics must be set before `AddComponent`, because Unity runs the component's
        // `Awake` inside that call.
        StoragePanel.Session = session;
        StoragePanel.Log = message => log.Write(message);
        AddComponent<StoragePanel>();

        // The organizer and delivery put-away each bind their own config sections and share the
        // same `Harmony` instance and log.
        StartOrganizer(harmony, log);
        StartDeliveryPutAway(harmony, page, log);
        WarmUpInBackground(log);
    }

    /// Prepares this mod's own methods on a background thread so the first
    /// panel opens without that pause. A failure is only written to the log
    /// file.
    private static void WarmUpInBackground(HubLog log)
    {
        // The task is started and not awaited, so `Load` returns at once. Any failure is caught
        // inside the task and never reaches the caller.
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                WarmUp.Run();
                PageMessages.WarmUp();
                // Walks every type in the mod's assembly and keeps only those in the two
                // namespaces.
                foreach (System.Type type in typeof(WarmUp).Assembly.GetTypes())
                {
                    // Only this mod's own classes.
                    if (type.Namespace != CoreNamespace
                        && type.Namespace != AdaptersNamespace)
                    {
                        continue;
                    }

                    // `MonoBehaviour` subclasses are left out of the warm-up.
                    if (type.IsAssignableTo(typeof(UnityEngine.MonoBehaviour)))
                    {
                        continue;
                    }

                    Prepare(type);
                }
            }
            catch (System.Exception caught)
            {
                // Only the exception message is written, and one failure stops the remaining types
                // from being prepared.
                log.WriteFileOnly(
                    $"warm-up failed, the first panel may take a moment longer: {caught.Message}");
            }
        });
    }

    private static void Prepare(System.Type type)
    {
        // An open generic type has no concrete methods to compile, so it is skipped whole.
        if (type.ContainsGenericParameters)
        {
            return;
        }

        foreach (System.Reflection.MethodInfo method in type.GetMethods(Declared))
        {
            // Abstract methods have no body, and generic method definitions need type arguments
            // before they can be compiled, so neither can be prepared.
            if (method.IsAbstract || method.ContainsGenericParameters)
            {
                continue;
            }

            // Forces the JIT to compile the method now instead of on its first call.
            System.Runtime.CompilerServices.RuntimeHelpers.PrepareMethod(
                method.MethodHandle);
        }
    }

    /// <summary>Builds the delivery put away and ticks it, the same way
    /// the organizer is built.</summary>
    private void StartDeliveryPutAway(Harmony harmony, WebPage page, HubLog log)
    {
        ConfigEntry<bool> onArrival = Config.Bind("Delivery", "AutoPutAway", true,
            "When a drone comes home, put what it brought into the storages tagged for it, "
            + "the same way \"Put whole bag away by tag\" does. Anything no storage takes "
            + "stays where the game put it. It also lets events that ask you to trade with "
            + "a drone and pick up the supplies finish. With this off, those events never "
            + "finish when the drone hub unloads the drone for you. Default: on.\n"
            + "无人机回家时，把它带回的物资按标签放进对应的储物家具，和面板上「按标签收纳整个背包」"
            + "按钮的做法一样。没有储物家具接收的物品留在游戏原本放的地方。同时让要求你与无人机"
            + "交易并取回物资的事件可以完成。关闭后，如果无人机中控台替你卸货，这类事件会一直"
            + "无法完成。默认开启。");
        // Defaults to false, so a rack whose robot put switch is off still receives deliveries
        // unless this is turned on.
        ConfigEntry<bool> skipRobotOff = Config.Bind("Delivery", "SkipRacksWithRobotPutOff",
            false,
            "When on, drone deliveries leave out any material rack whose robot put switch "
            + "is off, the way the game's robots do. When off, deliveries fill every rack "
            + "that has a slot for the item. Default: off.\n"
            + "开启后，无人机送货不会放进关闭了机器人放入开关的材料架，和游戏里机器人的做法"
            + "一样。关闭时，送货会放进任何有对应格子的材料架。默认关闭。");
        // `DeliveryHooks.TakeNext` is the source the put-away pulls arrivals from. Two log sinks
        // are passed: one writes everywhere, the other only to the log file.
        DeliveryPutAway deliveries = new(
            DeliveryHooks.TakeNext,
            new GameStorages(message => log.Write(message)),
            new DroneRetrieves(message => log.Write(message),
                message => log.WriteFileOnly(message)),
            page, message => log.Write(message),
            message => log.WriteFileOnly(message));
        // The put-away option is applied before the hooks are reinstalled, so a newly installed
        // hook already sees the current rack setting.
        OptionalLive.Watch(() =>
        {
            log.Write(
                $"auto put-away of drone deliveries {onArrival.Value}, skip racks with robot put off {skipRobotOff.Value}");
            deliveries.Use(skipRobotOff.Value);
            DeliveryHooks.Use(harmony, onArrival.Value, message => log.Write(message));
        }, onArrival, skipRobotOff);
        DeliveryTicker.Deliveries = deliveries;
        DeliveryTicker.Log = message => log.Write(message);
        // As with the panel, the ticker's statics are set before `AddComponent` runs.
        _ = AddComponent<DeliveryTicker>();
    }

    /// <summary>
    /// Builds the organizer, binds its settings so a change applies at once,
    /// and adds the ticker that runs it.
    /// </summary>
    private void StartOrganizer(Harmony harmony, HubLog log)
    {
        ConfigEntry<bool> onOpen = Config.Bind("Organize", "OrganizeOnOpen", true,
            "Tidy a storage each time you open it. Your own bag is never tidied when "
            + "you open a storage. Default: on.\n"
            + "每次打开储物家具时整理里面的物品。打开储物家具时不会整理你自己的背包。默认开启。");
        ConfigEntry<bool> compactSmall = Config.Bind("Organize", "CompactSmallItems", true,
            "Pack big items toward the bottom-right and small items toward the "
            + "top-left, leaving as few gaps as it can and as much room as it can for "
            + "big items. Items of the same kind stay together when that costs no "
            + "room. The game's Sort button packs this way too. Off: storages are "
            + "tidied the way the game's Sort does it, and the Sort button works as "
            + "normal. Default: on.\n"
            + "大件物品靠右下角摆，小件物品靠左上角摆，尽量少留零散空格，给大件留出"
            + "尽量多的空间。同类物品在不多占空间时会放在一起。游戏的「一键整理」"
            + "按钮也会这样摆。关闭后，储物家具按游戏「一键整理」的方式整理，「一键"
            + "整理」按钮保持原样。默认开启。");
        // Measured in cells. Negative values are clamped to zero further down.
        ConfigEntry<int> smallMaxArea = Config.Bind("Organize", "SmallItemMaxArea", 2,
            new ConfigDescription(
                "Items that take up this many cells or fewer count as small when "
                + "CompactSmallItems packs a storage. 0 means no item counts as small. "
                + "Default: 2.\n"
                + "占用格子数不超过这个数的物品，在 CompactSmallItems 摆放时算作小件。"
                + "设为 0 表示没有物品算作小件。默认 2。",
                null, "ModManager.ShowWhen=CompactSmallItems"));
        ConfigEntry<bool> mergeStacks = Config.Bind("Organize", "MergeStacks", true,
            "When a storage is tidied, first top up part-full stacks of the same item "
            + "from each other. Food only merges when the stacks spoil within an hour "
            + "of each other. Stacks on moldy cells are left alone. Default: on.\n"
            + "整理储物家具时，先把同一种物品没堆满的几堆互相补满。食物只有在剩余"
            + "保质期相差不超过 1 小时时才会合并。压在霉格上的物品不会合并。默认开启。");
        // The organizer pulls storages due for tidying from `OrganizeHooks.TakeDue`.
        BagOrganizer bags = new(OrganizeHooks.TakeDue,
            message => log.Write(message));
        OptionalLive.Watch(() =>
        {
            // A negative setting becomes 0, the same as 0 itself, so no item counts as small. For
            // example, -3 gives `smallArea` 0, and the default 2 stays 2.
            int smallArea = Math.Max(0, smallMaxArea.Value);
            log.Write(
                $"organize on open {onOpen.Value}, compact small items "
                + $"{compactSmall.Value}, small means up to {smallArea} cells, "
                + $"merge stacks {mergeStacks.Value}");
            // Pack options and the merge flag are swapped in together whenever any of the four
            // entries changes.
            bags.Use(
                new PackOptions(smallArea, compactSmall.Value),
                mergeStacks.Value);
            // The hooks take both the on-open flag and the compact flag, because with compacting
            // on the game's Sort button also packs the compact way.
            OrganizeHooks.Use(harmony, onOpen.Value, compactSmall.Value,
                message => log.Write(message));
        }, onOpen, compactSmall, smallMaxArea, mergeStacks);

        // Set before `AddComponent` for the same reason as the other tickers.
        OrganizeTicker.Bags = bags;
        OrganizeTicker.Log = message => log.Write(message);
        _ = AddComponent<OrganizeTicker>();
    }
}

/*
 * One test per job of the mod (PROJECT.md), each played through the plug-in as the host runs it:
 * page lines, keys, game actions and settings go in, and the home, the page's scripts, the keep
 * list file and the log are read back.
 */
using System.Text.Json;
using BepInEx;
using ExiledToolkit;
using GameCore.Scripts;
using GameCore.Stand;
using StorageHub.Adapters;
using StorageHub.Core;
using UnityEngine;
using Xunit;
using static StorageHub.Tests.Jobs.JobHost;

namespace StorageHub.Tests.Jobs;

/// <summary>
/// Every test shares the one plug-in that JobHost loaded, so each test begins with Fresh to undo
/// the settings, home, keep list and page state left by the test before it.
/// </summary>
[Collection(JobCollection.Name)]
public sealed class JobTests(JobHost host)
{
    /// <summary>
    /// Item config ids of the sample home's items; the owner ids such as Bag and Fridge come from
    /// JobHost through the static import.
    /// </summary>
    private const int Carrot = 101, Meat = 102, Water = 103, Wheat = 104, Ration = 105, Plank = 201, Ore = 202, Cloth = 203, Knife = 301;

    [Fact]
    public void Job01_Load_binds_settings_starts_the_log_hooks_ticks_and_warms_up()
    {
        host.Fresh();
        // Each setting the plug-in binds must be findable by its section and key; a renamed key
        // fails here.
        foreach (var key in new[] { "Panel.ToggleKey", "Diagnostics.Verbose", "Keep.Enabled", "Stations.HomeStorageList", "Stations.StorageTabs",
                     "Organize.OrganizeOnOpen", "Organize.CompactSmallItems", "Organize.SmallItemMaxArea", "Organize.MergeStacks",
                     "Delivery.AutoPutAway", "Delivery.SkipRacksWithRobotPutOff", "Interface.UiScale" })
            Assert.NotNull(host.Plugin.Config.Find(key));
        // The plug-in's three components must be registered with Frames, so that each frame calls
        // their Update.
        Assert.Contains(Frames.Components, c => c is StoragePanel);
        Assert.Contains(Frames.Components, c => c is OrganizeTicker);
        Assert.Contains(Frames.Components, c => c is DeliveryTicker);
        // The panel ticks: its probe asks the new page for the script within two seconds.
        Wait(Math.Max(2.2, 4 - (DateTime.UtcNow - host.LoadedAt).TotalSeconds));
        // The wait above lasts at least 2.2 s and ends no earlier than 4 s after load: 1 s after
        // load it waits 3 s, 3 s after load it waits 2.2 s.
        Assert.Contains(Scripts, script => script.Contains("noscript"));

        // Reads from byte 0, not from Fresh's mark, because the start line and hook lines were
        // written at load, before this test's Fresh.
        var log = ReadLog();
        Assert.Contains("===== Storage Hub 0.17.3 started", log);
        foreach (var hooked in new[] { "hotkeys are blocked while the panel is open", "clicks go to the panel while it is open",
                     "listening for panel messages", "the workbench gets a bag tab", "storages are tidied when opened", "drone deliveries are put away" })
            Assert.Contains(hooked, log);
        Assert.DoesNotContain("could not hook", log);
        Assert.DoesNotContain("warm-up failed", log);
    }

    [Fact]
    public void Job02_Panel_opens_and_closes_every_way_and_shows_the_home()
    {
        host.Fresh();
        Post("toggle");
        var view = LastView();
        Assert.Contains(view.GetProperty("storages").EnumerateArray(), s => s.GetProperty("id").GetString() == "1001" && s.GetProperty("name").GetString() == "Fridge");
        // 14 is every carrot in the home: the bag's 4, the fridge's 8 and the basket's 2, as
        // Job03, Job04 and Job06 count them.
        Assert.Contains(view.GetProperty("items").EnumerateArray(), i => i.GetProperty("name").GetString() == "Carrot" && i.GetProperty("total").GetInt32() == 14);
        Assert.NotEmpty(view.GetProperty("rot").EnumerateArray());
        Assert.True(view.GetProperty("keep").GetProperty("on").GetBoolean());

        // A change made in the game shows within the one-second refresh.
        Home.Items.Put(Home.Items.NewItem(Ration, 2), Bag, whole: true, merge: false);
        Wait(1.2);
        Assert.Contains(LastView().GetProperty("items").EnumerateArray(), i => i.GetProperty("id").GetInt32() == Ration);

        Post("toggle");
        // close() is called with no argument, so Last returns the empty text between its brackets.
        Assert.Equal("", Last("close"));
        // The toggle key defaults to None (Job14's log shows it), so a key has to be set before
        // pressing it does anything.
        host.Set("Panel.ToggleKey", "F8");
        var opened = Scripts.Count(s => s.Contains(".open("));
        Frames.Press(KeyCode.F8);
        Frames.Run(2);
        // Counting open() calls before and after shows that one F8 press opened the panel exactly
        // once.
        Assert.Equal(opened + 1, Scripts.Count(s => s.Contains(".open(")));
        // Clearing the scripts makes Last("close") see only a call that the Escape press caused.
        Scripts.Clear();
        Frames.Press(KeyCode.Escape);
        Frames.Run(2);
        Assert.NotNull(Last("close"));

        Post("toggle");
        Scripts.Clear();
        // The panel is open again from the toggle, and the close line alone must shut it.
        Post("close");
        Assert.NotNull(Last("close"));
    }

    [Fact]
    public void Job03_Take_moves_stacks_and_single_units_into_the_bag()
    {
        host.Fresh();
        Post("take|102|1001");
        // Meat moves as the fridge's whole stack of 3, leaving none behind.
        Assert.Equal((0, 3), (Held(Fridge, Meat), Held(Bag, Meat)));
        Post("takeAll|101");
        // takeAll gathers carrots from every storage that holds them, the fridge's 8 and the
        // basket's 2 onto the bag's 4.
        Assert.Equal((0, 0, 14), (Held(Fridge, Carrot), Held(Basket, Carrot), Held(Bag, Carrot)));
        Post("takeOne|201|1002");
        // One plank of the shelf's 12 joins the bag's 3, giving (11, 4).
        Assert.Equal((11, 4), (Held(Shelf, Plank), Held(Bag, Plank)));
        Post("takeSome|203|1002|3");
        // The sums before and after match a shelf that had 4 cloth and a bag with none: taking 3
        // leaves (1, 3).
        Assert.Equal((1, 3), (Held(Shelf, Cloth), Held(Bag, Cloth)));
    }

    [Fact]
    public void Job04_Put_away_by_tag_respects_the_keep_list()
    {
        host.Fresh();
        Post("putAway|102");
        Assert.Equal((0, 3), (Held(Bag, Meat), Held(Fridge, Meat)));
        Post("putOne|101|1|1001");
        // Owner 1 is the bag: one carrot leaves its 4 for the fridge's 8.
        Assert.Equal((3, 9), (Held(Bag, Carrot), Held(Fridge, Carrot)));

        // Whole stacks are kept: the one stack of 7 covers the 5 asked for.
        Post("keepSet|104|5");
        Post("putAwayBag");
        Assert.Equal((7, 0), (Held(Bag, Wheat), Held(Fridge, Wheat)));
        // Everything not on the keep list leaves the bag; the bag's 3 planks join the shelf's 12
        // for 15.
        Assert.Equal((0, 0, 0), (Held(Bag, Carrot), Held(Bag, Water), Held(Bag, Plank)));
        Assert.Equal(15, Held(Shelf, Plank));
        // The knife stays in the bag.
        Assert.Equal(1, Held(Bag, Knife));
        Assert.Contains("Kept in your bag: 7 Wheat", Last("notice"));
    }

    [Fact]
    public void Job05_Floor_items_are_put_away_from_the_page_and_the_Mods_menu()
    {
        host.Fresh();
        Post("putAwayFloor");
        Assert.Empty(Home.Floor());
        // The shelf's 12 planks plus the floor's planks make 17.
        Assert.Equal((17, 3), (Held(Shelf, Plank), Held(Fridge, Meat)));

        host.Fresh();
        // The Mods menu row runs the same floor put-away as the page line, and Click reports that
        // the row was found.
        Assert.True(ModsMenu.Click("storagehub.floor"));
        Frames.Run(2);
        Assert.Empty(Home.Floor());
        Assert.Equal(17, Held(Shelf, Plank));
    }

    [Fact]
    public void Job06_Keep_list_is_saved_read_back_set_aside_followed_and_filled()
    {
        // The unreadable file the host started with was copied aside before the list started empty.
        var aside = Assert.Single(Directory.GetFiles(Paths.ConfigPath, "*.keep.json.broken-*"));
        // The set-aside copy holds the unreadable text byte for byte.
        Assert.Equal(BrokenKeepText, File.ReadAllText(aside));

        host.Fresh();
        Post("keepSet|104|5");
        Post("keepSet|101|20");
        Post("keepRemove|104");
        // Wheat was set and then removed, so only carrots stay on the list.
        Assert.Contains("Wheat is off the keep list.", Last("notice"));
        // A second keeper over the same file reads back what the mod saved, apart from the mod's
        // own copy in memory.
        var read = new KeepListKeeper(new KeepListFile(KeepPath), () => DateTime.Now, _ => { });
        Assert.Equal(new Dictionary<int, int> { [Carrot] = 20 }, read.List.Amounts);

        // keepFill takes carrots from the fridge but never from the neighbour's basket.
        Post("keepFill");
        // The bag's 4 and the fridge's 8 make 12, short of the 20 asked for, and the basket's 2
        // stay where they are.
        Assert.Equal((12, 0, 2), (Held(Bag, Carrot), Held(Fridge, Carrot), Held(Basket, Carrot)));

        // With the keep list switched off, putting away moves what the list would keep.
        host.Set("Keep.Enabled", "false");
        Post("putAway|101");
        Assert.Equal(0, Held(Bag, Carrot));

        Post("catalog");
        string? catalog = null;
        // The catalog can come back empty at first, so the loop keeps stepping frames in 0.05 s
        // waits for up to 5 s while the answer is null or "[]".
        for (var until = DateTime.UtcNow.AddSeconds(5); DateTime.UtcNow < until && catalog is null or "[]"; catalog = Last("catalog"))
            Wait(0.05);
        var names = JsonDocument.Parse(catalog!).RootElement.EnumerateArray().Select(row => row.GetProperty("name").GetString()).ToList();
        // The catalog lists 11 items by name.
        Assert.Equal(11, names.Count);
        Assert.Contains("Live Mouse", names);
    }

    [Fact]
    public void Job07_Mods_menu_rows_open_the_pop_up_and_put_the_bag_away()
    {
        host.Fresh();
        // The plug-in's rows must appear in this order among all Mods menu rows.
        Assert.Equal(new[] { "storagehub.home", "storagehub.putaway", "storagehub.floor" },
            ModsMenu.Rows.Select(row => row.Id).Where(id => id.StartsWith("storagehub.")));
        Assert.True(ModsMenu.Click("storagehub.home"));
        // openPop is called with no argument.
        Assert.Equal("", Last("openPop"));
        Assert.True(ModsMenu.Click("storagehub.putaway"));
        // The bag's 3 planks join the shelf's 12.
        Assert.Equal((0, 15), (Held(Bag, Plank), Held(Shelf, Plank)));

        host.Set("Stations.HomeStorageList", "false");
        // With the home storage list off, the home row is not offered, so clicking it fails.
        Assert.False(ModsMenu.Click("storagehub.home"));
    }

    [Fact]
    public void Job08_Home_list_answers_stations_and_shows_a_storage_beside_the_bag()
    {
        host.Fresh();
        Post("station|cooking");
        // The station answer is one JSON object, handed to the page's station function.
        var list = JsonDocument.Parse(Last("station")!).RootElement;
        Assert.Equal("cooking", list.GetProperty("kind").GetString());
        var storages = list.GetProperty("storages").EnumerateArray().ToDictionary(s => s.GetProperty("id").GetString()!, s => s.GetProperty("items"));
        // The drone's bag (1006) is never listed as a storage.
        Assert.DoesNotContain("1006", storages.Keys);
        // ok marks whether an item suits the station: carrots do for cooking, planks do not.
        Assert.Contains(storages["1001"].EnumerateArray(), i => i.GetProperty("cfg").GetInt32() == Carrot && i.GetProperty("ok").GetBoolean());
        Assert.Contains(storages["1002"].EnumerateArray(), i => i.GetProperty("cfg").GetInt32() == Plank && !i.GetProperty("ok").GetBoolean());

        // With the backpack showing it is closed first, then the storage opens beside the bag.
        Home.OpenStorage(Fridge);
        // Five frames give the close and the reopen time to happen one after the other.
        Post("openStorage|1002", 5);
        // OwnerId_B is the storage shown on the screen's second side, beside the bag.
        Assert.Equal(Shelf, Home.Screen?.OwnerId_B);
        Post("openStorage|-1", 5);
        Assert.NotEqual(Shelf, Home.Screen?.OwnerId_B);

        host.Set("Stations.HomeStorageList", "false");
        Post("station|cooking");
        // With the list switched off, the page gets a literal null as the answer.
        Assert.Equal("null", Last("station"));
    }

    [Fact]
    public void Job09_Station_storage_tabs_follow_the_setting_at_run_time()
    {
        host.Fresh();
        // The rack holds iron ore, which the workbench's recipes and the drone trade take.
        Assert.Contains(Rack, Home.OpenStation("workbench"));
        Assert.Contains(Rack, Home.OpenStation("trade"));
        var screen = Home.OpenStorage(Fridge)!;
        Assert.Contains(Shelf, screen.ATabOwnerIds!);
        // The tab labels carry the storage's name, not only its id.
        Assert.Contains("Wooden Shelf", screen.ATabsJson!.Value);
        Home.CloseBag();

        // The setting is turned off with no reload, and the next opened station and storage
        // already leave the tabs out.
        host.Set("Stations.StorageTabs", "false");
        Assert.DoesNotContain(Rack, Home.OpenStation("workbench"));
        Assert.DoesNotContain(Shelf, Home.OpenStorage(Fridge)!.ATabOwnerIds!);
    }

    [Fact]
    public void Job10_Organize_tidies_on_open_and_packs_on_Sort_and_trade_Sort()
    {
        host.Fresh();
        Home.OpenStorage(Fridge);
        Frames.Run(3);
        // Opening the fridge tidies it: its carrots end as one stack of 8.
        Assert.Equal(8, Assert.Single(Home.Look(Fridge), seen => seen.ConfigId == Carrot).Count);

        // The game's own order leaves the knife last; the compact way packs it top-left.
        Home.Sort("A");
        // Three frames let the sort patch and the compact pass both run before the knife is looked
        // for.
        Frames.Run(3);
        Assert.Equal((0, 0), KnifeAt());

        host.Fresh();
        // Fresh puts the knife back in its sample place, so the trade screen's Sort is tested on
        // its own.
        Home.TradeSort();
        Frames.Run(3);
        Assert.Equal((0, 0), KnifeAt());

        // Single fails if the knife was split or lost during packing.
        static (int, int) KnifeAt() => Home.Look(Bag).Where(seen => seen.ConfigId == Knife).Select(seen => (seen.X, seen.Y)).Single();
    }

    [Fact]
    public void Job11_Drone_delivery_goes_to_tagged_storages_and_finishes_the_retrieve()
    {
        // Adds 3 iron ore to the drone's load beside its 5 wheat; HomeWith fails if the text was
        // not found.
        host.Fresh(HomeWith(json => json.Replace("{ \"item\": 104, \"count\": 5 }", "{ \"item\": 104, \"count\": 5 }, { \"item\": 202, \"count\": 3 }")));
        // With this on, a rack whose robot put-off is set is passed over, which the ore line
        // checks.
        host.Set("Delivery.SkipRacksWithRobotPutOff", "true");
        Assert.True(Home.DroneComesHome(Drone));
        // Steps at most 200 frames, stopping as soon as the game reports action 9010 done.
        for (var frame = 0; frame < 200 && !Home.World._DynamicEventManager!.CompletedActions.Contains(9010); frame++)
            Frames.Step();

        // The hub must end empty: every delivered stack found a storage.
        Assert.Empty(Home.Look(Hub));
        // The 5 wheat go to the fridge.
        Assert.Equal((20, 5), (Held(Shelf, Plank), Held(Fridge, Wheat)));
        // The rack asks for ore by name, but its robot put is off, so the shelf takes it.
        Assert.Equal((5, 3), (Held(Rack, Ore), Held(Shelf, Ore)));
        Assert.Contains(9010, Home.World._DynamicEventManager!.CompletedActions);
        // The drone's hub log 77 is recorded as unloaded exactly once.
        Assert.Equal(new[] { 77L }, Home.World._StrangerTradeActiveManager!.UnloadedHubLogs);
        Assert.Contains("Drone delivery: ", Last("notice"));
    }

    [Fact]
    public void Job12_BasketApi_puts_the_basket_away()
    {
        host.Fresh();
        // The basket holds one stack, its 2 carrots, which join the fridge's 8 for 10.
        Assert.Equal("Moved 1 stack.", BasketApi.PutAwayBasket());
        Assert.Equal((0, 10), (Held(Basket, Carrot), Held(Fridge, Carrot)));
    }

    [Fact]
    public void Job13_Input_gate_holds_hotkeys_and_clicks_and_lends_the_keyboard()
    {
        host.Fresh();
        var layer = Home.Ui.Layer!;
        // HotKeysRun counts whether the game's hotkey Update ran its body: with the panel closed
        // it runs and the layer refuses raycasts.
        Assert.Equal((1, false), (HotKeysRun(), layer.ValidateRaycast(false)));
        Post("toggle");
        // With the panel open the hotkeys are held back and the layer takes the clicks.
        Assert.Equal((0, true), (HotKeysRun(), layer.ValidateRaycast(false)));

        // While the search box has the keyboard, Esc leaves the panel open.
        Post("focus|1");
        // Focusing the search box lends the keyboard to the layer and turns the IME guard on
        // together.
        Assert.True(layer.IsKeyboardEnabled && ImeGuard.IsEnabled);
        Scripts.Clear();
        Frames.Press(KeyCode.Escape);
        Frames.Run(2);
        Assert.Null(Last("close"));
        Post("focus|0");
        // Giving focus back turns both off again.
        Assert.False(layer.IsKeyboardEnabled || ImeGuard.IsEnabled);

        // The frame after the close is still held back, so the key that closed it stays the panel's.
        Post("close", 3);
        // Three frames get past the held-back frame after the close, so hotkeys run again.
        Assert.Equal((1, false), (HotKeysRun(), layer.ValidateRaycast(false)));
        Post("menu|1");
        // An open game menu holds the hotkeys too, even with the panel closed.
        Assert.Equal(0, HotKeysRun());
        Post("menu|0", 3);
        Assert.Equal(1, HotKeysRun());

        static int HotKeysRun()
        {
            var before = Home.HotKeys.UpdatesRun;
            Home.HotKeys.Update();
            return Home.HotKeys.UpdatesRun - before;
        }
    }

    [Fact]
    public void Job14_Settings_are_applied_again_on_change_and_the_UI_size_goes_to_the_toolkit()
    {
        host.Fresh();
        host.Set("Keep.Enabled", "false");
        // A settings change is applied at once and logged with the new values.
        Assert.Contains("toggle key None, verbose False, keep list False, home storage list True", host.Log());
        host.Set("Interface.UiScale", "120");
        Assert.Equal(120, ModUiSize.Get("StorageHub"));
        host.Set("Interface.UiScale", "0");
        // A UI size of 0 is passed through to the toolkit as it is.
        Assert.Equal(0, ModUiSize.Get("StorageHub"));
    }

    [Fact]
    public void Job15_Chinese_game_gets_Chinese_texts()
    {
        host.Fresh(HomeWith(json => json.Replace("\"chinese\": false", "\"chinese\": true")));
        Post("toggle");
        var view = LastView();
        // Storage and item names come from the game's Chinese texts once the home says the game is
        // in Chinese.
        Assert.Contains(view.GetProperty("storages").EnumerateArray(), s => s.GetProperty("name").GetString() == "冰箱");
        Assert.Contains(view.GetProperty("items").EnumerateArray(), i => i.GetProperty("name").GetString() == "胡萝卜");
        Post("putAwayFloor");
        // The floor's 2 stacks give the Chinese form of the moved count.
        Assert.Contains("移动了 2 堆。", Last("status"));
    }

    [Fact]
    public void Job16_Verbose_writes_plans_ranks_and_moves_to_the_log()
    {
        host.Fresh();
        Post("putAway|102");
        // Without verbose logging the put-away writes no plan lines.
        Assert.DoesNotContain("  plan ", host.Log());
        host.Set("Diagnostics.Verbose", "true");
        Post("keepSet|104|5");
        Post("putAwayBag");
        var log = host.Log();
        // The planned carrots are the bag's 4, and the ranked and moved planks are its 3.
        Assert.Contains("  plan Carrot x4 (item 5001) from ", log);
        Assert.Contains("  rank Wood Plank x3 (item 5005) from ", log);
        Assert.Contains("  move Wood Plank x3 (item 5005) from ", log);
        // The wheat on the keep list is logged as kept rather than moved.
        Assert.Contains("  keep Wheat x", log);
    }
}

/*
 * Holds the mod's interface and report wording as pairs of English and Chinese Phrase values.
 * Report code reads named static fields directly, while page code looks up sentences by id in the
 * ordered Page list through PageWord. All gathers the listed report fields and every page sentence
 * into one list when the type initializes, by way of Collect. Sentences joins sentences with the
 * spacing each language uses, after dropping empty ones; a null entry would throw when its Length
 * is read. List cuts a long list of names down to its first few plus a count of the rest.
 * Placeholder order can differ between the two languages, as in subItems, so callers pass
 * arguments by index, not by where they sit in the English text.
 */
using System.Collections.Generic;
using System.Linq;

namespace StorageHub.Core;

/// <summary>
/// Every phrase this mod says, in English and Chinese: the window, the confirmations
/// and the reports.
/// </summary>
public static class Texts
{
    /// <summary>
    /// Builds the list behind All: the named report phrases first, then the page sentences in
    /// Page's order. It reads static fields, so it only sees them filled because All's initializer
    /// comes after them in the class. Static initializers run in textual order, and moving All
    /// above them would put nulls into the list.
    /// </summary>
    private static List<Phrase> Collect()
    {
        var phrases = new List<Phrase>
        {
            Failed, KeepNotRead, KeepNotSaved, NothingPutAway, NotAvailable, NoItemData,
            NoWorld, NoBag, OffKeepList, KeepingNone, Keeping, NothingOnFloor, NothingToMove,
            NoBasket, BasketEmpty, Moved.One, Moved.Many, Nowhere, Took, NoneStored, KeepFilled,
            KeptInBag, ListMore,
            Units, UnitsTo, UnitsIn, DeliveryNothing, DeliveryNoTaker, DeliveryMoved,
            DeliveryUnread, StayedIn, Stayed, Floor, Bag, WorkbenchDrawer, DroneHub, Drone,
            UnnamedItem, UnnamedStorage, Spoiled, UnderAnHour, HoursLeft, DaysLeft,
        };
        // The ids are discarded here, so All holds only the Phrase values, with the page sentences
        // after the report phrases.
        foreach (var (_, phrase) in Page)
        {
            phrases.Add(phrase);
        }
        return phrases;
    }

    /// <summary>Sentences of the page, by the id a caller names them by.</summary>
    public static readonly IReadOnlyList<(string Key, Phrase Phrase)> Page =
    [
        ("search", new Phrase("Search items...", "搜索物品…")),
        ("searchKeep", new Phrase("Search every item to add it to the keep list...", "搜索任意物品，加入「留在背包」清单…")),
        ("rotView", new Phrase("Rotting soon", "即将腐败")),
        ("rotTip", new Phrase("Food in your bag, your storages and on the floor at home, soonest to spoil first", "背包、储物家具和家里地面上的食物，最快腐败的排在前面")),
        ("keepView", new Phrase("Keep in bag", "留在背包")),
        ("keepTip", new Phrase("Items putting the bag away always leaves in your bag, and how many of each", "收纳背包时总会留在背包里的物品，以及每种留多少")),
        ("putAwayBag", new Phrase("Put whole bag away by tag", "按标签收纳整个背包")),
        ("putAwayFloor", new Phrase("Put floor items away by tag", "按标签收纳地面物品")),
        ("closeKeys", new Phrase("{0} / Esc to close", "按 {0} / Esc 关闭")),
        ("escClose", new Phrase("Esc to close", "按 Esc 关闭")),
        ("subItems", new Phrase("{0} kinds of item across {1} storages and your bag", "{1} 个储物家具和背包里共有 {0} 种物品")),
        ("subRot", new Phrase("Food that spoils, soonest first, across {0} storages, your bag and the floor at home", "{0} 个储物家具、背包和家里地面上会腐败的食物，最快腐败的排在前面")),
        ("subKeep", new Phrase("Putting the bag away leaves these in your bag", "收纳背包时，这些物品会留在背包里")),
        ("noMatch", new Phrase("Nothing matches that search.", "没有符合搜索的物品。")),
        ("noItems", new Phrase("No items found.", "没有找到物品。")),
        ("keep", new Phrase("Keep", "留")),
        ("keepN", new Phrase("Keep {0}", "留 {0}")),
        ("keepOnTip", new Phrase("On the keep list: open it to change the amount", "已在「留在背包」清单里：打开清单可以修改数量")),
        ("keepAddTip", new Phrase("Add to the keep list: putting the bag away leaves this many in your bag", "加入「留在背包」清单：收纳背包时会在背包里留下这么多")),
        ("keepOff", new Phrase("The keep list is turned off in the config (Keep, Enabled), so putting the bag away moves everything.", "「留在背包」清单已在配置中关闭（Keep, Enabled），所以收纳背包会移走所有物品。")),
        ("keepEmpty", new Phrase("Nothing on the keep list yet. Find an item on the right, or press the bell on an item in the Items list.", "「留在背包」清单还是空的。在右边找到物品，或在「物品」列表里点物品的铃铛。")),
        ("keepRemoveTip", new Phrase("Take off the keep list", "移出「留在背包」清单")),
        ("heldNone", new Phrase("{0} in your bag, none kept", "背包里有 {0} 个，不保留")),
        ("held", new Phrase("{0} in your bag", "背包里有 {0} 个")),
        ("heldShort", new Phrase("{0} in your bag, {1} short", "背包里有 {0} 个，还差 {1} 个")),
        ("keepLess", new Phrase("Keep one fewer", "少留一个")),
        ("keepMore", new Phrase("Keep one more", "多留一个")),
        ("keepAmountTip", new Phrase("How many to keep in your bag", "在背包里留多少")),
        ("keepAddTitle", new Phrase("Add to the keep list", "加入「留在背包」清单")),
        ("noName", new Phrase("No item has that name.", "没有叫这个名字的物品。")),
        ("bagEmpty", new Phrase("Your bag is empty. Type a name above to find any item.", "背包是空的。在上方输入名称可以查找任意物品。")),
        ("moreResults", new Phrase("{0} more. Type more of the name to narrow it down.", "还有 {0} 个。多输入一些名称可以缩小范围。")),
        ("hintBag", new Phrase("In your bag now. Type a name above to search every item in the game.", "当前背包里的物品。在上方输入名称可以搜索游戏里的所有物品。")),
        ("hintAll", new Phrase("Every item in the game", "游戏里的所有物品")),
        ("hintLoading", new Phrase("Items you own (the full item list is still loading)", "你拥有的物品（完整物品列表还在载入）")),
        ("inBag", new Phrase("{0} in bag", "背包 {0}")),
        ("keeping", new Phrase("Keeping {0}", "留 {0}")),
        ("addKeep", new Phrase("+ Keep", "+ 留")),
        ("addKeepTip", new Phrase("Add to the keep list, keeping {0}", "加入「留在背包」清单，留 {0} 个")),
        ("nothingSpoils", new Phrase("Nothing here spoils.", "这里没有会腐败的东西。")),
        ("floorOnlyTip", new Phrase("Only on the floor: \"Put floor away\" picks it up", "只在地面上：「收纳地面物品」会把它收起来")),
        ("pickItem", new Phrase("Pick an item on the left.", "在左边选一个物品。")),
        ("itemsView", new Phrase("Items", "物品")),
        ("goBag", new Phrase("Put bag away", "收纳背包")),
        ("goFloor", new Phrase("Put floor away", "收纳地面物品")),
        ("allPlaces", new Phrase("All places", "所有地方")),
        ("placeTip", new Phrase("Show only the items in one place", "只显示某个地方的物品")),
        ("totalPlaces", new Phrase("{0} in total, in {1} places", "共 {0} 个，分布在 {1} 处")),
        ("totalPlace", new Phrase("{0} in total, in one place", "共 {0} 个，都在一处")),
        ("keepingBag", new Phrase("keeping {0} in your bag", "背包里留 {0} 个")),
        ("whereIs", new Phrase("Where it is", "存放位置")),
        ("rotSpoiled", new Phrase("Spoiled", "已腐败")),
        ("rotDay", new Phrase("Under a day", "不到一天")),
        ("rotWeek", new Phrase("This week", "一周内")),
        ("rotLater", new Phrase("Later", "更久以后")),
        ("takeAll", new Phrase("Take all into bag", "全部收进背包")),
        ("putAwayTag", new Phrase("Put away by tag", "按标签收纳")),
        ("putAway", new Phrase("Put away", "收纳")),
        ("take", new Phrase("Take", "取出")),
        ("kindBag", new Phrase("Bag", "背包")),
        ("kindStorage", new Phrase("Storage", "储物家具")),
        ("kindDrawer", new Phrase("Drawer", "抽屉")),
        ("kindBasket", new Phrase("Basket", "篮子")),
        ("menuPutAwayTip", new Phrase("Move everything in your bag into the storages whose tags want it", "把背包里的所有物品放进标签对应的储物家具")),
        ("menuFloor", new Phrase("Put away floor", "收纳地面物品")),
        ("menuFloorTip", new Phrase("Move everything lying on the floor at home into the storages whose tags want it, and the rest into your bag", "把家里地面上的所有物品放进标签对应的储物家具，其余的放进背包")),
        ("menuHomeTip", new Phrase("Search the storages at home and take items from them", "搜索家中的储物家具并从中取出物品")),
        ("homeBag", new Phrase("Bag", "背包")),
        ("homeTab", new Phrase("Home", "家中")),
        ("homeTitle", new Phrase("Home storage", "家中储物")),
        ("homeSub", new Phrase("{0} storages", "{0} 个储物家具")),
        ("homeSearch", new Phrase("Search every storage...", "搜索所有储物家具…")),
        ("scopeCooking", new Phrase("For cooking", "烹饪可用")),
        ("scopeRatCage", new Phrase("For the rat cage", "鼠笼可用")),
        ("scopeBrew", new Phrase("For brewing", "酿造可用")),
        ("scopeDye", new Phrase("For dyeing", "染色可用")),
        ("scopeShredder", new Phrase("For the shredder", "粉碎机可用")),
        ("scopeCompressor", new Phrase("For the ration press", "口粮压制机可用")),
        ("scopeTrade", new Phrase("For trading", "可交易")),
        ("scopeWorkbench", new Phrase("For the workbench", "工作台可用")),
        ("scopeBasket", new Phrase("For the basket", "可放进篮子")),
        ("scopeStorage", new Phrase("For this storage", "可放进这里")),
        ("scopeAll", new Phrase("Everything", "全部")),
        ("homeOpen", new Phrase("Open", "打开")),
        ("homeClose", new Phrase("Close", "关闭")),
        ("homeUsable", new Phrase("{0} usable", "可用 {0}")),
        ("homeItems", new Phrase("{0} items", "{0} 种物品")),
        ("tagUse", new Phrase("Use", "使用")),
        ("tagBag", new Phrase("To bag", "放进背包")),
        ("tagWish", new Phrase("Wanted", "她想要")),
        ("hintStation", new Phrase("Use goes into the station. To bag goes into your bag.", "「使用」直接放进这里，「放进背包」放进背包。")),
        ("hintBasket", new Phrase("Use and Wanted go into the basket. Wanted is what she asks for now. To bag goes into your bag.", "「使用」和「她想要」直接放进篮子，「她想要」是她现在想要的。「放进背包」放进背包。")),
        ("hintStorage", new Phrase("Click an item to put it in the open storage. Its own tab is beside Home.", "点击物品直接放进打开的储物家具。它自己的标签在「家中」旁边。")),
        ("hintInv", new Phrase("Click an item to take it into your bag, or Open a storage beside your bag.", "点击物品收进背包，或点「打开」把储物家具显示在背包旁边。")),
        ("homeNoMatch", new Phrase("Nothing in your storages matches that search.", "储物家具里没有符合搜索的物品。")),
        ("homeNone", new Phrase("No storage holds anything for this station.", "没有储物家具放着这里能用的物品。")),
        ("homeEmpty", new Phrase("Your home storages are empty.", "家中储物家具都是空的。")),
        ("homeLoading", new Phrase("Reading your storages...", "正在读取储物家具…")),
        ("hudTip", new Phrase("Search every storage at home, take items out, and keep what you need in your bag", "搜索家中所有储物家具，取出物品，并把需要的东西留在背包里")),
        ("itemsTip", new Phrase("Everything in your bag and your home storages", "背包和家中储物家具里的所有物品")),
        ("closeTip", new Phrase("Close the panel", "关闭面板")),
        ("takeAllTip", new Phrase("Take every one from every storage into your bag", "把所有储物家具里的这种物品全部收进背包")),
        ("putAwayTagTip", new Phrase("Put the ones in your bag into the storages whose tags want them", "把背包里的这种物品放进标签对应的储物家具")),
        ("takeN", new Phrase("Take {0}", "取出 {0}")),
        ("takeSomeTip", new Phrase("Take {0} from {1} into your bag", "从{1}取出 {0} 个收进背包")),
        ("takeHere", new Phrase("Take all", "全部取出")),
        ("takeHereTip", new Phrase("Take every one from {0} into your bag", "把{0}里的全部收进背包")),
        ("amountTip", new Phrase("Drag to pick how many to take", "拖动选择取出多少")),
        ("noSplit", new Phrase("Taking part of a stack needs the Stacking mod, so each place is taken whole.", "取出一堆中的一部分需要 Stacking 模组，所以每处只能全部取出。")),
        ("fill", new Phrase("Fill bag from storage", "从储物家具补满背包")),
        ("fillTip", new Phrase("Take what your bag is short of from your home storages (never from a drone)", "从家中储物家具取出背包还缺的物品（不会从无人机取）")),
        ("fillShort", new Phrase("{0} short, {1} can be pulled from storage", "缺 {0} 种，可从储物家具补 {1} 种")),
        ("fillDone", new Phrase("Your bag holds everything on the list.", "背包里已有清单上的全部物品。")),
        ("stored", new Phrase("{0} in storage", "储物 {0}")),
        ("storedTip", new Phrase("How many your home storages hold, which Fill can take", "家中储物家具里有多少，补满时可以取出")),
        ("storedNone", new Phrase("None in storage", "储物家具里没有")),
        ("storedNoneTip", new Phrase("No home storage holds any, so Fill cannot bring it", "家中储物家具里一个都没有，无法补满")),
        ("homeOpenTip", new Phrase("Show this storage beside your bag", "把这个储物家具显示在背包旁边")),
        ("homeTabTip", new Phrase("Show the tab of this storage", "显示这个储物家具的标签页")),
        ("homeCloseTip", new Phrase("Close this storage again", "再次关闭这个储物家具")),
        ("homeShutTip", new Phrase("Close the home storage list", "关闭家中储物列表")),
        ("scopeUsableTip", new Phrase("Show only what this station can use", "只显示这里能用的物品")),
        ("tabsBackTip", new Phrase("Scroll the tabs back", "向前滚动标签页")),
        ("tabsOnTip", new Phrase("Scroll to more tabs", "滚动查看更多标签页")),
        ("scopeAllTip", new Phrase("Show everything in your storages", "显示储物家具里的所有物品")),
        ("homeItemTip", new Phrase("{0} in {1}", "{1}里有 {0} 个")),
    ];

    /// <summary>The page sentence a caller names by id.</summary>
    public static Phrase PageWord(string key)
    {
        // Linear scan over Page using ordinal string equality, so case matters and "Search" will
        // not find "search". If an id were listed twice, the first entry would win.
        foreach (var (name, phrase) in Page)
        {
            if (name == key)
            {
                return phrase;
            }
        }
        // An unknown id ends here as an ArgumentException that names it. A null id ends here too,
        // because no entry's id is null.
        throw new ArgumentException("no page word " + key, nameof(key));
    }

    /// <summary>
    /// This is a const, so the three failure phrases below concatenate it at compile time, whatever
    /// order the static fields initialize in.
    /// </summary>
    private const string Log = "BepInEx/storage-hub.log";

    public static readonly Phrase Source = new("Storage Hub", "储物中心");
    public static readonly Phrase Failed = new("That failed, see " + Log + ".", "操作失败，详情见 " + Log + "。");
    public static readonly Phrase KeepNotRead = new("Could not read the keep list, see " + Log + ".", "无法读取「留在背包」清单，详情见 " + Log + "。");
    public static readonly Phrase KeepNotSaved = new("Could not save the keep list, see " + Log + ".", "无法保存「留在背包」清单，详情见 " + Log + "。");
    public static readonly Phrase NothingPutAway = new("Nothing was put away.", "没有收纳任何物品。");
    /// <summary>
    /// NoItemData and NoWorld below are lower-case fragments with no full stop, shaped to sit
    /// inside the {0} of a sentence like this one.
    /// </summary>
    public static readonly Phrase NotAvailable = new("Not available right now: {0}", "暂时无法使用：{0}");
    public static readonly Phrase NoItemData = new("no item data yet (load a save first)", "还没有物品数据（请先载入存档）");
    public static readonly Phrase NoWorld = new("the game world is not loaded", "游戏世界还没有载入");
    public static readonly Phrase NoBag = new("No bag found.", "找不到背包。");
    /// <summary>
    /// {0} is an item name; in the Chinese it comes right before 已, with no space between.
    /// </summary>
    public static readonly Phrase OffKeepList = new("{0} is off the keep list.", "{0}已移出「留在背包」清单。");
    public static readonly Phrase KeepingNone = new("Keeping no {0} in your bag for now.", "暂时不在背包里留{0}。");
    /// <summary>
    /// {0} is the count and {1} the item name in both languages, so callers pass the count first
    /// whichever language is shown.
    /// </summary>
    public static readonly Phrase Keeping = new("Keeping {0} {1} in your bag.", "背包里会留 {0} 个{1}。");
    public static readonly Phrase NothingOnFloor = new("Nothing on the floor at home.", "家里地面上没有物品。");
    public static readonly Phrase NothingToMove = new("Nothing to move.", "没有需要移动的物品。");
    public static readonly Phrase NoBasket = new("The basket is not at home.", "篮子不在家。");
    public static readonly Phrase BasketEmpty = new("The basket is empty.", "篮子是空的。");
    /// <summary>
    /// Counted pairs a one-stack phrase with a many-stacks phrase, reached as Moved.One and
    /// Moved.Many; only the many form has a {0} for the count.
    /// </summary>
    public static readonly Counted Moved = new(new Phrase("Moved 1 stack.", "移动了 1 堆。"), new Phrase("Moved {0} stacks.", "移动了 {0} 堆。"));
    /// <summary>
    /// {0} is a number of stacks, as the Chinese 堆 shows, and {1} names what could not be placed.
    /// </summary>
    public static readonly Phrase Nowhere = new("{0} had nowhere to go: {1}.", "{0} 堆无处可放：{1}。");
    public static readonly Phrase Took = new("Took {0} into your bag.", "已收进背包：{0}。");
    public static readonly Phrase NoneStored = new("None in storage: {0}.", "储物家具里没有：{0}。");
    public static readonly Phrase KeepFilled = new("Your bag already holds everything on the keep list.", "背包里已经有「留在背包」清单上的全部物品。");
    public static readonly Phrase KeptInBag = new("Kept in your bag: {0}.", "留在背包里：{0}。");
    /// <summary>
    /// List fills this, with the joined names as {0} and the number left out as {1}.
    /// </summary>
    public static readonly Phrase ListMore = new("{0} and {1} more", "{0}，另外还有 {1} 项");
    /// <summary>
    /// English puts the count {0} before the name {1}, while Chinese writes the name and then
    /// ×count. Both read the same arguments, so swapping them would garble both languages. UnitsTo
    /// and UnitsIn add a place as {2}.
    /// </summary>
    public static readonly Phrase Units = new("{0} {1}", "{1} ×{0}");
    public static readonly Phrase UnitsTo = new("{0} {1} to {2}", "{1} ×{0} 放进{2}");
    public static readonly Phrase UnitsIn = new("{0} {1} in {2}", "{1} ×{0} 在{2}");
    /// <summary>
    /// DeliveryMoved has one {0} slot; the other three delivery phrases are whole sentences with no
    /// slot.
    /// </summary>
    public static readonly Phrase DeliveryNothing = new("Drone delivery: nothing new arrived.", "无人机送货：没有新到的物资。");
    public static readonly Phrase DeliveryNoTaker = new("Drone delivery: no storage takes any of it.", "无人机送货：没有储物家具接收这些物资。");
    public static readonly Phrase DeliveryMoved = new("Drone delivery: {0}.", "无人机送货：{0}。");
    public static readonly Phrase DeliveryUnread = new("Drone delivery: storages could not be read, everything stayed where it landed.", "无人机送货：无法读取储物家具，所有物资都留在原地。");
    /// <summary>
    /// {0} is a place and {1} the items; Stayed is the same report without a place.
    /// </summary>
    public static readonly Phrase StayedIn = new("Stayed in {0}: {1}.", "留在{0}：{1}。");
    public static readonly Phrase Stayed = new("Stayed: {0}.", "留下：{0}。");
    /// <summary>
    /// These place names are bare nouns with no punctuation, so they can sit inside the slots of
    /// other phrases.
    /// </summary>
    public static readonly Phrase Floor = new("Floor", "地面");
    public static readonly Phrase Bag = new("Bag", "背包");
    public static readonly Phrase WorkbenchDrawer = new("Workbench drawer", "工作台抽屉");
    public static readonly Phrase DroneHub = new("Drone hub", "无人机中控台");
    public static readonly Phrase Drone = new("Drone", "无人机");
    /// <summary>
    /// {0} is whatever the caller passes in place of a name; UnnamedStorage has the same shape for
    /// storages.
    /// </summary>
    public static readonly Phrase UnnamedItem = new("Item {0}", "物品 {0}");
    public static readonly Phrase UnnamedStorage = new("Storage {0}", "储物家具 {0}");
    public static readonly Phrase Spoiled = new("spoiled", "已腐败");
    public static readonly Phrase UnderAnHour = new("under 1h", "不到 1 小时");
    /// <summary>
    /// HoursLeft takes whole hours as {0}. DaysLeft takes days as {0} and remaining hours as {1},
    /// so a caller that splits 50 hours into 2 and 2 gets "2d 2h".
    /// </summary>
    public static readonly Phrase HoursLeft = new("{0}h", "{0} 小时");
    public static readonly Phrase DaysLeft = new("{0}d {1}h", "{0} 天 {1} 小时");

    /// <summary>Every phrase, the reports and the page alike.</summary>
    public static IReadOnlyList<Phrase> All { get; } = Collect();

    /// <summary>
    /// Joins the non-empty sentences into one text, with a space between them in
    /// English and nothing between them in Chinese.
    /// </summary>
    public static string Sentences(bool isChinese, params string[] sentences) =>
        string.Join(isChinese ? "" : " ", sentences.Where(sentence => sentence.Length > 0));

    /// <summary>
    /// The first names of a list and, when there are more, how many did not fit. A
    /// tooltip and a report cannot hold dozens of names, so the rest is a number.
    /// </summary>
    public static string List(bool isChinese, IReadOnlyList<string> entries, int shown)
    {
        // Take stops at the end of the list, so a shown larger than the count simply uses every
        // entry. Chinese joins with the enumeration comma 、 and English with a comma and a space.
        var names = string.Join(isChinese ? "、" : ", ", entries.Take(shown));
        // With five names and shown 3, the first three are joined and 5 - 3 = 2 goes to ListMore
        // as the remainder. With shown 5 or more, the joined names come back unchanged, and an
        // empty list gives an empty string.
        return entries.Count <= shown
            ? names
            : ListMore.Say(isChinese, names, entries.Count - shown);
    }
}

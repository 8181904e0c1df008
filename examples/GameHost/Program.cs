/*
 * The start: plays the host's part for the mod and no more. It loads a home file into the game
 * stand-in, installs the toolkit and Stacking stand-ins (unless left out), loads the plug-in as
 * BepInEx would, runs frames at about 60 a second, and reads one command a line from standard
 * input, each followed by a frame. It prints each script the mod hands the page (the page script
 * itself by its size only), the mod's log lines, and what `look` shows.
 */
using System.Collections.Concurrent;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using GameCore.Stand;
using UnityEngine;

const string Prefix = "slmod|storagehub|";
const string Help = """
    commands, one a line:
      page <line>            the page posts <line> (the slmod|storagehub| prefix is added when missing)
      key <KeyCode>          the key goes down for one frame (Escape, F8, ...); says if the game's hotkeys ran in it
      click                  the player clicks the screen beside the page's elements; says who gets the click
      typing on|off          the player starts or stops typing in a game text field (the toolkit's typing flag)
      wait <seconds>         frames pass for that long
      menu <row id>          a Mods menu row is clicked (storagehub.home, storagehub.putaway, storagehub.floor)
      set <Section.Key> <v>  a setting changes, as from the settings screen
      open <owner id>        the player opens a storage beside the bag
      close                  the player closes the bag screen
      sort A|B               the game's Sort button on the bag (A) or storage (B) side
      tradesort              the trade window's Sort button
      station <kind>         the player opens a station (cooking ratcage brew dye shredder compressor trade workbench)
      drone <drone id>       that drone comes home with its cargo
      basket                 another mod calls BasketApi.PutAwayBasket()
      look <owner id>|floor|bags
      quit
    """;

var files = args.Where(arg => !arg.StartsWith("--")).ToList();
var homeFile = files.FirstOrDefault() ?? Path.Combine("stubs", "sample-home.json");
var run = Path.Combine(Environment.CurrentDirectory, ".gamehost");
Paths.BepInExRootPath = Path.Combine(run, "BepInEx");
Paths.ConfigPath = Path.Combine(run, "BepInEx", "config");

if (!args.Contains("--no-toolkit")) ExiledToolkit.Toolkit.Install();
// The mod finds Stacking by scanning the loaded assemblies, so loading it is all it takes.
if (!args.Contains("--no-stacking")) System.Reflection.Assembly.Load("Stacking");

Home.Load(homeFile);
// The page script and the word table are long, so those are told by their size.
Home.WebView!.ScriptRun += script => Console.WriteLine(script.Contains("window.__storagehubWords=")
    ? $"page <- {(script.Length > 20000 ? "the page script and " : "")}the words, {script.Length} characters"
    : "page <- " + script);
var plugin = (BasePlugin)IL2CPPChainloader.Instance.Load<StorageHub.Plugin>();
// The game runs its hotkey handler every frame too, after the plug-in's components.
Frames.Register(Home.HotKeys);
Console.WriteLine($"home {homeFile} loaded; type help for the commands");

// Lines are read on their own thread; every game call stays on this one.
var lines = new BlockingCollection<string>();
_ = Task.Run(() =>
{
    for (string? line; (line = Console.ReadLine()) != null;) lines.Add(line);
    lines.CompleteAdding();
});

const double FrameSeconds = 1.0 / 60;
while (!lines.IsCompleted)
{
    if (lines.TryTake(out var line, TimeSpan.FromSeconds(FrameSeconds)))
    {
        try
        {
            if (!Do(line.Trim())) break;
        }
        catch (Exception failed)
        {
            Console.WriteLine("! " + failed.Message);
        }
    }
    Frames.Step();
}

bool Do(string line)
{
    var words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    var rest = words.Length > 1 ? words[1].Trim() : "";
    switch (words.FirstOrDefault())
    {
        case null:
            break;
        case "help":
            Console.WriteLine(Help);
            break;
        case "quit":
            return false;
        case "page":
            Home.WebView!.PostMessage(rest.StartsWith(Prefix) ? rest : Prefix + rest);
            break;
        case "key":
            Frames.Press(Enum.Parse<KeyCode>(rest, ignoreCase: true));
            var hotKeysRun = Home.HotKeys.UpdatesRun;
            Frames.Step();
            Console.WriteLine(Home.HotKeys.UpdatesRun > hotKeysRun ? "the game's hotkeys ran" : "the game's hotkeys were held back");
            break;
        case "click":
            Console.WriteLine(Home.Ui.Layer!.ValidateRaycast(false) ? "the web UI takes the click (the panel gets it)" : "the game gets the click");
            break;
        case "typing":
            ExiledToolkit.Typing.IsActive = rest == "on";
            Console.WriteLine(ExiledToolkit.Typing.IsActive ? "typing in a game text field" : "not typing");
            break;
        case "wait":
            for (var until = DateTime.Now.AddSeconds(double.Parse(rest)); DateTime.Now < until;)
            {
                Frames.Step();
                Thread.Sleep(TimeSpan.FromSeconds(FrameSeconds));
            }
            break;
        case "menu":
            Console.WriteLine(ExiledToolkit.ModsMenu.Click(rest) ? $"clicked {rest}" : $"no row {rest} is shown");
            break;
        case "set":
            var setting = rest.Split(' ', 2);
            Console.WriteLine(setting.Length == 2 && plugin.Config.TrySet(setting[0], setting[1])
                ? $"{setting[0]} = {setting[1]}"
                : $"no setting {setting[0]} takes that value");
            if (setting[0] == "Interface.UiScale")
                Console.WriteLine($"the toolkit holds UI size {ExiledToolkit.ModUiSize.Get("StorageHub")} for the mod");
            break;
        case "open":
            var screen = Home.OpenStorage(long.Parse(rest));
            Console.WriteLine(screen is null ? "nothing opened"
                : $"bag screen: {screen.OwnerId_A} beside {screen.OwnerId_B}; bag tabs {screen.ATabsJson?.Value}");
            break;
        case "close":
            Home.CloseBag();
            break;
        case "sort":
            Home.Sort(rest.ToUpperInvariant());
            break;
        case "tradesort":
            Home.TradeSort();
            break;
        case "station":
            Console.WriteLine($"{rest} tabs: {string.Join(", ", Home.OpenStation(rest))}");
            break;
        case "drone":
            Console.WriteLine(Home.DroneComesHome(long.Parse(rest)) ? "the drone is home" : "the drone brought nothing");
            break;
        case "basket":
            Console.WriteLine("PutAwayBasket: " + (StorageHub.BasketApi.PutAwayBasket() ?? "null"));
            break;
        case "look":
            Look(rest);
            break;
        default:
            Console.WriteLine($"unknown command {words[0]}; type help");
            break;
    }
    return true;
}

void Look(string what)
{
    if (what == "bags")
    {
        foreach (var owner in Home.Bags) Look(owner.ToString());
        return;
    }
    var floor = what == "floor";
    var seen = floor ? Home.Floor() : Home.Look(long.Parse(what));
    Console.WriteLine(floor ? "floor:" : $"bag {what}:");
    foreach (var stack in seen)
        Console.WriteLine(floor
            ? $"  {stack.ItemId} {stack.Name} x{stack.Count} (item {stack.ConfigId})"
            : $"  {stack.ItemId} {stack.Name} x{stack.Count} (item {stack.ConfigId}) at {stack.X},{stack.Y}");
}

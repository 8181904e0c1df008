/*
 * Ties the storage panel to the game loop. Update runs once per frame on the main thread. Each
 * frame it drains page messages into Handle, advances the sliced catalog build and the beside-bag
 * steps, tells the page whether a world is live, and reacts to the toggle and Escape keys. Every
 * player action goes through Act: it reads the game fresh with RefreshInventory, plans moves with
 * the planner types and runs them through the logging move callbacks. Views are built by ReadView
 * and kept by a key of the state, so an unchanged state costs only the read. Icon folders are
 * scanned on a background task, and rows show letters until that scan has finished.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using ExiledToolkit;
using StorageHub.Core;
using UnityEngine;

namespace StorageHub.Adapters;

/// <summary>
/// The panel's working parts, held together: the game, the HTML, the keys, and
/// the note of what the player is looking at. This is the only place where one
/// hands the others what they need, so the plugin entry stays small. Every call
/// runs on the game's main thread.
/// </summary>
internal sealed class HubSession
{
    /// <summary>How often the open panel re-reads the game to catch changes made
    /// elsewhere.</summary>
    private const float RefreshSeconds = 1f;

    /// <summary>How often the page is told whether a world is loaded and which
    /// key toggles the panel.</summary>
    private const float LiveCheckSeconds = 1f;

    /// <summary>How long one slice of the catalog job may use before giving the
    /// frame back.</summary>
    private static readonly long SliceTicks = (long)(SliceMilliseconds * Stopwatch.Frequency / 1000.0);

    /// <summary>The job's allowance per frame, in milliseconds.</summary>
    private const double SliceMilliseconds = 2;

    /// <summary>Timer ticks at load.</summary>
    private static readonly long StartTicks = Stopwatch.GetTimestamp();
    /// <summary>
    /// Config id to icon file, with null stored when no icon matched. IconPath fills it only after
    /// _icons is set, and LogIconsOnce reads it for its counts.
    /// </summary>
    private readonly Dictionary<int, string> _iconPaths = [];
    private readonly GameStorages _game;
    private readonly WebPage _page;
    private readonly WebKeyboard _keyboard;
    private readonly Action<string> _log;
    private readonly KeepListKeeper _keep;
    /// <summary>
    /// Given to the catalog job as its stop test. It compares against _sliceEndsAt, which
    /// AdvanceCatalog sets just before each Advance call.
    /// </summary>
    private readonly Func<bool> _isSliceSpent;
    /// <summary>
    /// The last ItemNames dictionary that AddName copied, and that copy. They let later calls
    /// extend the same copy instead of copying once per unnamed id.
    /// </summary>
    private IReadOnlyDictionary<int, string>? _namesCopiedFrom;
    private Dictionary<int, string>? _namesCopy;
    private readonly StatusLine _status = new();
    private IconIndex? _icons;
    private Task<(IconIndex Icons, string Message)>? _iconScan;
    private SlicedJob? _catalogJob;
    /// <summary>
    /// _catalogJobKey belongs to the build in flight, and _catalogKey belongs to _catalogJson, the
    /// last non-empty table sent. They are kept apart so a build for a new key leaves the reusable
    /// text alone until it finishes.
    /// </summary>
    private CatalogKey _catalogJobKey;
    private CatalogKey _catalogKey;
    private string? _catalogJson;
    /// <summary>
    /// Stopwatch tick at which the current catalog slice counts as spent.
    /// </summary>
    private long _sliceEndsAt;

    /// <summary>
    /// The last panel view text, kept under the ViewPrint key it was built for.
    /// </summary>
    private readonly BuiltView _built = new();
    /// <summary>
    /// Time from Now at which the open panel next re-reads the game; ReadView moves it forward on
    /// every read.
    /// </summary>
    private float _nextRefreshAt;
    private bool _isOpen;
    private bool _hasLoggedIcons;
    private KeyCode _toggleKey;
    private string _toggleKeyName = "";
    private bool _isVerbose;
    private bool _isKeepOn;
    private bool _isHomeListOn;
    /// <summary>
    /// The last live state and key text the page accepted. Null means nothing has been accepted
    /// yet, so the next check sends.
    /// </summary>
    private bool? _sentLive;
    private string _sentLiveKey = "";
    private float _nextLiveCheckAt;
    private readonly BuiltView _builtStation = new();
    private readonly StationAnswers _stationAnswers = new();
    /// <summary>
    /// The current step of showing a storage beside the bag; Idle means no step is running.
    /// </summary>
    private BesideBagStep _besideBag = new BesideBagStep.Idle();
    private Inventory _inventory = Inventory.Empty;
    /// <summary>
    /// The view text last handed to the page. PushView compares against it so an unchanged view is
    /// not sent again.
    /// </summary>
    private string _shownView = "";
    private readonly Func<bool> _isToggleKeyDown;
    private readonly Func<bool> _isTyping;

    public HubSession(GameStorages game, WebPage page, WebKeyboard keyboard, Action<string> log, KeepListKeeper keep)
    {
        _game = game;
        _page = page;
        _keyboard = keyboard;
        _log = log;
        _keep = keep;
        // These lambdas read the fields each time they are called, so a key set later by Use, or a
        // new slice deadline, is picked up without rebuilding them.
        _isSliceSpent = () => Stopwatch.GetTimestamp() >= _sliceEndsAt;
        _isToggleKeyDown = () => Input.GetKeyDown(_toggleKey);
        _isTyping = () => _keyboard.IsClaimed || Typing.IsActive;
    }

    /// <summary>Points the session at this round's settings, so the key and the
    /// script agree with the config box.</summary>
    public void Use(KeyCode toggleKey, bool isVerbose, bool isKeepOn, bool isHomeListOn)
    {
        _toggleKey = toggleKey;
        // KeyCode.None means no hotkey, and the page then gets an empty name.
        _toggleKeyName = toggleKey == KeyCode.None ? "" : toggleKey.ToString();
        _isVerbose = isVerbose;
        _isKeepOn = isKeepOn;
        _isHomeListOn = isHomeListOn;
        _page.UseToggleKey(_toggleKeyName);
    }

    /// <summary>The mod's rows in the game's ESC menu.</summary>
    public void AddMenuRows()
    {
        // The home row's second callback reads _isHomeListOn each time it is called, so a later
        // Use is reflected.
        ModsMenu.Add(MenuRows.Home(() => _page.OpenPop(), () => _isHomeListOn));
        // Both put away rows go through HandleSafely, so a failure is logged instead of being
        // thrown into the game's menu code.
        ModsMenu.Add(MenuRows.PutAwayBag(() => HandleSafely(new PageCommand.PutAwayBag())));
        ModsMenu.Add(MenuRows.PutAwayFloor(() => HandleSafely(new PageCommand.PutAwayFloor())));
    }

    public bool IsOpen => _isOpen;

    /// <summary>Called every game frame.</summary>
    public void Update()
    {
        var now = Now();
        // Called every frame, even with the panel closed, with the current time.
        _page.KeepInstalled(now);

        // Polls the background icon scan until it completes; once _icons is set this call is
        // skipped for good.
        if (_icons is null)
            AreIconsIn();

        // All waiting messages are taken as one batch so CommandBatch can drop repeated moves
        // before any of them runs.
        if (PageMessages.HasQueued)
            foreach (var command in CommandBatch.WithoutRepeatedMoves(TakeQueuedCommands()))
                HandleSafely(command);
        // These run whether or not the panel is open. A catalog build, a beside-bag step and the
        // live flag keep moving while the panel is hidden.
        AdvanceCatalog();
        AdvanceBesideBag();
        SendLive(now);

        // Read once, so frames with no key press skip every key check below.
        var gotInput = Input.anyKeyDown;
        // Fires only when a key is set and the player is not typing in the page or the game.
        // Returning here stops the same press from also being handled as Escape.
        if (gotInput && Hotkey.Fires(_toggleKey is not KeyCode.None, _isToggleKeyDown, _isTyping))
        {
            ToggleOpen();
            return;
        }

        // While the pop-up menu is open, Escape closes that menu and the gate, and leaves the
        // panel as it is.
        if (gotInput && InputGate.IsMenuOpen && Input.GetKeyDown(KeyCode.Escape))
        {
            _page.ClosePop();
            InputGate.MenuClosed();
            return;
        }

        // Everything below applies only to the open panel.
        if (!_isOpen) return;

        // While the keyboard is claimed by a page text field, Escape does not close the panel.
        if (gotInput && !_keyboard.IsClaimed && Input.GetKeyDown(KeyCode.Escape))
        {
            Close();
            return;
        }

        // Periodic re-read that catches changes made elsewhere; PushView sends only when the text
        // differs.
        if (now >= _nextRefreshAt) PushView();
    }

    /// <summary>Seconds since load, as a float.</summary>
    private static float Now() =>
        (float)((Stopwatch.GetTimestamp() - StartTicks) / (double)Stopwatch.Frequency);

    private void ToggleOpen()
    {
        if (_isOpen) Close();
        else Open();
    }

    /// <summary>
    /// Tells the page whether an uploaded list can show: hidden when no world is
    /// loaded, so it cannot hover over the pre-game main menu. Checks once a
    /// second and sends only when the state or the toggle hotkey's text has
    /// changed. A failed send waits for the next check.
    /// </summary>
    private void SendLive(float now)
    {
        // Checks at most once per LiveCheckSeconds. The next check time is set before the send, so
        // a refused send is retried a second later, not every frame.
        if (now < _nextLiveCheckAt) return;
        _nextLiveCheckAt = now + LiveCheckSeconds;
        var live = _game.IsWorldLoaded();
        var key = _toggleKeyName;
        if (_sentLive == live && _sentLiveKey == key) return;
        // Remembered only when the page accepts it, so a refused send is tried again at the next
        // check.
        if (_page.Live(live, key))
        {
            _sentLive = live;
            _sentLiveKey = key;
        }
    }

    /// <summary>
    /// All the messages that arrived since the last frame, oldest first. They are
    /// taken back to back, which is what lets adjacent moves be joined before
    /// anything runs.
    /// </summary>
    private static List<PageCommand> TakeQueuedCommands()
    {
        // TryTake is called until it reports nothing left, keeping the order of arrival.
        var taken = new List<PageCommand>();
        while (PageMessages.TryTake(out var next)) taken.Add(next);
        return taken;
    }

    private void HandleSafely(PageCommand command)
    {
        // A failing command is logged, and the rest of the batch still runs.
        try { Handle(command); }
        catch (Exception ex) { _log($"page command {command} failed: {ex}"); }
    }

    private void Open()
    {
        // The result is not checked here: the view uses whatever list _keep then holds.
        _keep.TryRead();
        // If the game cannot be read at all, the panel is never marked open.
        if (!TryReadView("open", out var view, out var notReady)) { GiveUpOnFailedRead(); return; }
        _isOpen = true;
        // Paired with PanelClosed in Close.
        InputGate.PanelOpened();
        _shownView = view;
        _page.Open(view);
        ShowFreshPanelStatus(notReady);
        // The counts come from the _inventory that ReadView just set.
        _log("panel opened: " + _inventory.Storages.Count + " storages, " + _inventory.Stacks.Count + " stacks");
    }

    private void Close()
    {
        // Escape, the hotkey, the page's Close and a failed read can all reach this, so a second
        // call does nothing.
        if (!_isOpen) return;
        _isOpen = false;
        _keyboard.Release();
        InputGate.PanelClosed();
        _page.Close();
        // Like Act and SendStation, this ends with _game.Forget once the panel stops reading the
        // game.
        _game.Forget();
    }

    private void PushView()
    {
        // A failed read closes the panel and shows the failure on the status line.
        if (!TryReadView("refresh", out var view, out var notReady)) { GiveUpOnFailedRead(); return; }
        // Readiness is refreshed even when the view is unchanged, since the reason can change
        // while the view text stays empty.
        ShowReadiness(notReady);
        if (view == _shownView) return;
        _shownView = view;
        _page.Show(view);
    }

    /// <summary>Closes the panel after a read of the game failed, so it is not
    /// left on screen with nothing to show.</summary>
    private void GiveUpOnFailedRead()
    {
        // Close runs first; the failure text is still sent to the page afterwards.
        Close();
        _page.Status(_status.Result(Texts.Failed.Pick(IsChinese)));
    }

    /// <summary>
    /// Reads one view, logging and returning false when the game cannot be read.
    /// </summary>
    private bool TryReadView(string reason, out string view, out string? notReady)
    {
        // Any exception from reading or building is caught. The outs are set to empty text and
        // null so callers can ignore them on false.
        try { view = ReadView(out notReady); return true; }
        catch (Exception ex)
        {
            _log("reading the inventory for " + reason + " failed: " + ex);
            view = "";
            notReady = null;
            return false;
        }
    }

    /// <summary>
    /// A freshly drawn panel earns a clean status line: nothing done this visit,
    /// and a reason to show when the game had nothing to read.
    /// </summary>
    private void ShowFreshPanelStatus(string? notReady)
    {
        // Clears the remembered result so an earlier action's message does not carry into this
        // visit.
        _status.Cleared();
        ShowReadiness(notReady);
    }

    /// <summary>Shows the reason the game could not be read, when there is one and
    /// it is not the one the line already holds. Pass null to clear it.</summary>
    private void ShowReadiness(string? notReady)
    {
        // Refreshed returns null when the line would not change, so the page is not sent the same
        // text again.
        var line = _status.Refreshed(notReady);
        if (line is not null) _page.Status(line);
    }

    /// <summary>
    /// The view's text for the state just read. Reading the hours left for every
    /// item is the slowest of it, so the text is kept by a key of the state and
    /// this work repeats only when the state changed.
    /// </summary>
    private string ReadView(out string? notReady)
    {
        // The one second floor is taken before the read, so a failing read is
        // retried at the floor instead of on every script message.
        _nextRefreshAt = Now() + RefreshSeconds;
        // On a not-ready read the inventory is empty and notReady holds the reason text. The floor
        // and the rotting rows are then skipped, since there is no world to read.
        notReady = RefreshInventory(out var reason) ? null : NotAvailable(reason);
        var floor = notReady is null ? _game.ReadFloor() : [];
        // Names are filled for floor and keep list items before the key is made, so the key and
        // the view see the same names.
        AddNames(floor);
        AddNames(_keep.List);
        // The key covers everything the view draws on: inventory, floor, days left, keep list,
        // keep setting, unit moves and whether icons are ready. A change in any of them rebuilds
        // the view.
        var key = ViewPrint.Of(_inventory, floor, _game.DaysLeft, _keep.List, _isKeepOn, StackingUnits.IsAvailable, _icons is not null);
        // On a hit, the rotting pass and the build are both skipped.
        if (_built.TryGet(key, out var presented)) return presented;

        var rotting = notReady is null ? RottingSoon.Rows(_inventory, floor, _game.DaysLeft) : [];
        presented = _built.Keep(key, HubView.Build(
            _inventory, IconPath, rotting,
            new KeepView(_isKeepOn, BagKeep.Rows(_inventory, _keep.List)), StackingUnits.IsAvailable));
        // Runs only after a build, because the icon cache is filled by IconPath calls made during
        // the build.
        LogIconsOnce();
        return presented;
    }

    /// <summary>Gives unnamed item types a name from the fixed table.</summary>
    private void AddNames(IReadOnlyList<ItemStack> stacks)
    {
        // Stays null until an id needs a name, so a frame where every id is named allocates
        // nothing and keeps the same inventory.
        Dictionary<int, string>? names = null;
        foreach (var stack in stacks) AddName(ref names, stack.ConfigId);
        // The record is replaced by a with-expression, so the dictionary it carried before is not
        // edited.
        if (names is not null) _inventory = _inventory with { ItemNames = names };
    }

    /// <summary>Gives unnamed keep list lines a name from the fixed table.</summary>
    private void AddNames(KeepList keep)
    {
        Dictionary<int, string>? names = null;
        // Same as the stack overload, but walks the ids on the keep list.
        foreach (var configId in keep.Amounts.Keys) AddName(ref names, configId);
        if (names is not null) _inventory = _inventory with { ItemNames = names };
    }

    /// <summary>
    /// Gives one unnamed config id a name from the fixed table, copying the
    /// shared dictionary the first time so every inventory dictionary stays
    /// unchanged. The copy is reused while the inventory still carries it, so a
    /// frame with several unnamed ids copies the dictionary once.
    /// </summary>
    private void AddName(ref Dictionary<int, string>? names, int configId)
    {
        // Before the first copy in this call, the inventory's own names are checked. After it, the
        // working copy is checked, which also holds names added earlier in the loop.
        if (names?.ContainsKey(configId) ?? _inventory.ItemNames.ContainsKey(configId)) return;
        if (names is null)
        {
            // The kept copy is reused when the inventory already carries it, or still carries the
            // dictionary it was copied from. Example: Read hands back dictionary A twice. The
            // first pass copies A into B and names the id there. The next pass sees A again and
            // reuses B.
            if (_namesCopy is not null
                && (ReferenceEquals(_inventory.ItemNames, _namesCopy) || ReferenceEquals(_inventory.ItemNames, _namesCopiedFrom)))
                names = _namesCopy;
            else
            {
                names = new Dictionary<int, string>(_inventory.ItemNames);
                _namesCopiedFrom = _inventory.ItemNames;
                _namesCopy = names;
            }

            // A reused copy may already hold this id from an earlier pass, so no name is looked
            // up.
            if (names.ContainsKey(configId)) return;
        }
        names[configId] = _game.NameOf(configId);
    }

    /// <summary>
    /// Reads the game. When it cannot be read yet, such as while a saved game is
    /// loading, the inventory is emptied and the reason is given back.
    /// </summary>
    private bool RefreshInventory(out string reason, bool withClocks = true)
    {
        // withClocks is passed through to the game read; SendStation passes false.
        switch (_game.Read(withClocks))
        {
            case InventoryRead.Ready ready:
                _inventory = ready.Inventory;
                reason = "";
                return true;
            case InventoryRead.NotReady notReady:
                // Emptied so no action or view works from a read of an earlier state.
                _inventory = Inventory.Empty;
                reason = notReady.Reason;
                return false;
            default:
                // Reached only for an unexpected result type; callers catch it through TryReadView
                // or Act.
                throw new InvalidOperationException("unknown inventory read");
        }
    }

    private void Handle(PageCommand command)
    {
        // Moves and keep edits go through Act, which logs, shows the result and redraws. Panel,
        // focus, menu and page-state commands act directly.
        switch (command)
        {
            case PageCommand.Take take:
                // Matches type and owner, so only that one storage's stacks are taken; TakeAll
                // below matches the type in every storage.
                Act("take", () => Take(stack => stack.ConfigId == take.ConfigId && stack.OwnerId == take.OwnerId));
                break;
            case PageCommand.TakeOne takeOne:
                Act("take one", () => TakeOne(takeOne.ConfigId, takeOne.OwnerId));
                break;
            case PageCommand.TakeSome takeSome:
                Act($"take {takeSome.Count}", () => TakeSome(takeSome.ConfigId, takeSome.OwnerId, takeSome.Count));
                break;
            case PageCommand.KeepFill:
                Act("fill the bag from the keep list", KeepFill);
                break;
            case PageCommand.Toggle:
                ToggleOpen();
                break;
            case PageCommand.PutOne putOne:
                Act("put one", () => PutOne(putOne.ConfigId, putOne.OwnerId, putOne.TargetOwnerId));
                break;
            case PageCommand.TakeAll takeAll:
                Act("take all", () => Take(stack => stack.ConfigId == takeAll.ConfigId));
                break;
            case PageCommand.PutAway putAway:
                Act("put away", () => PutAway(stack => stack.ConfigId == putAway.ConfigId));
                break;
            case PageCommand.PutAwayBag:
                // Every bag stack passes this filter, but PutAway still holds back what the keep
                // list keeps.
                Act("put away whole bag", () => PutAway(_ => true));
                break;
            case PageCommand.PutAwayFloor:
                Act("put away floor items", PutAwayFloor);
                break;
            case PageCommand.SetKeep setKeep:
                Act($"keep {setKeep.Amount} of item {setKeep.ConfigId}", () => ChangeKeep(
                    list => list.With(setKeep.ConfigId, setKeep.Amount), setKeep.ConfigId));
                break;
            case PageCommand.RemoveKeep removeKeep:
                Act($"stop keeping item {removeKeep.ConfigId}", () => ChangeKeep(
                    list => list.Without(removeKeep.ConfigId), removeKeep.ConfigId));
                break;
            case PageCommand.SendCatalog:
                SendCatalog();
                break;
            case PageCommand.StationList list:
                SendStation(list.Kind, list.HasList);
                break;
            case PageCommand.OpenStorage open:
                OpenBesideBag(open.OwnerId);
                break;
            case PageCommand.Close:
                Close();
                break;
            case PageCommand.Focus focus:
                // Claim and Release set IsClaimed, which both the hotkey's typing check and the
                // Escape check in Update read.
                if (focus.IsFocused) _keyboard.Claim();
                else _keyboard.Release();
                break;
            case PageCommand.Menu menu:
                if (menu.IsOpen) InputGate.MenuOpened();
                else InputGate.MenuClosed();
                break;
            case PageCommand.Ready:
                _log("page script ready");
                InputGate.MenuClosed();
                // The push script may have loaded before Tab was pressed, leaving
                // the keyboard claimed with nothing on the page to release it.
                _keyboard.Release();
                // A reloaded page knows nothing of what was sent before, so the
                // live state and the station list are sent again.
                _sentLive = null;
                // Forgetting past answers makes the next station request send again instead of
                // being seen as already known.
                _stationAnswers.Forget();
                ReopenAfterReload();
                break;
            case PageCommand.NoScript:
                // The menu gate is released so the player is not kept out of the
                // game, and the script is installed again.
                InputGate.MenuClosed();
                // The menu gate is closed above before the page script is installed again.
                _page.Install();
                break;
            case PageCommand.Unknown unknown:
                _log("page said: " + unknown.Text);
                break;
            default:
                // Caught and logged by HandleSafely.
                throw new InvalidOperationException("unhandled page command " + command);
        }
    }

    /// <summary>
    /// After the page reloads with the panel open, pushes a fresh view: the
    /// reloaded page keeps no memory of it, and a "ready" from the very page that
    /// failed would otherwise leave nothing to see.
    /// </summary>
    private void ReopenAfterReload()
    {
        // Only an open panel needs a view pushed after a reload.
        if (!_isOpen) return;
        if (!TryReadView("reopen", out var view, out var notReady))
        {
            GiveUpOnFailedRead();
            return;
        }

        _shownView = view;
        _page.Open(view);
        ShowFreshPanelStatus(notReady);
    }

    /// <summary>
    /// Puts everything in the held basket back where it belongs.
    /// </summary>
    public string PutAwayBasketNow() => Act("put away basket", PutAwayBasket);

    /// <summary>
    /// Builds the basket plan from a fresh read and runs it through MoveAndLog.
    /// </summary>
    private string PutAwayBasket()
    {
        if (!RefreshInventory(out var reason)) return NotAvailable(reason);
        var steps = StoragePlan.PutAwayBasket(_inventory, LoggedFacts);
        // A null plan means no basket is held; an empty plan means the basket holds nothing.
        if (steps is null) return Texts.NoBasket.Pick(IsChinese);
        if (steps.Count == 0) return Texts.BasketEmpty.Pick(IsChinese);

        return Execute(steps, MoveAndLog);
    }

    /// <summary>Runs one command, logging it with its result, shows the result on
    /// the page and redraws an open panel.</summary>
    private string Act(string name, Func<string> action)
    {
        // Order: log the name, run the action, always Forget even on a throw, then log and show
        // the message and redraw. A throw becomes the Failed text, so the page still gets a
        // status.
        _log(name);
        string message;
        try { message = action(); }
        catch (Exception ex) { message = Texts.Failed.Pick(IsChinese); _log(name + " failed: " + ex); }
        finally
        {
            _game.Forget();
        }

        _log("  " + message);
        _page.Status(_status.Result(message));
        // PushView reads the game again, so the panel shows the state after the moves.
        if (_isOpen) PushView();
        return message;
    }

    private string Take(Func<ItemStack, bool> wanted)
    {
        if (!RefreshInventory(out var reason)) return NotAvailable(reason);
        // StoragePlan picks the targets for the matching stacks.
        var plan = StoragePlan.Take(_inventory, _inventory.Stacks.Where(wanted));
        return Execute(plan, MoveAndLog);
    }

    /// <summary>
    /// Moves one unit of the exact type and owner out of the open storage, which
    /// splits the stack first when the game supports it.
    /// </summary>
    private string TakeOne(int configId, long ownerId)
    {
        if (!RefreshInventory(out var reason)) return NotAvailable(reason);
        var plan = StoragePlan.TakeOne(_inventory, configId, ownerId);
        // MoveOneAndLog counts a whole-stack move as done, just as it counts a single unit.
        return Execute(plan, MoveOneAndLog);
    }

    /// <summary>Moves the given number of one type and owner from the open storage.</summary>
    private string TakeSome(int configId, long ownerId, int count)
    {
        if (!RefreshInventory(out var reason)) return NotAvailable(reason);
        var steps = UnitTake.Plan(_inventory,
            _inventory.Stacks.Where(stack => stack.ConfigId == configId && stack.OwnerId == ownerId), count);
        // The missing list is empty: TakeSome only reports what moved.
        return UnitTake.Describe(new UnitReport(RunUnits(steps), []), _inventory);
    }

    /// <summary>
    /// Pulls every stored kind on the keep list into the bag, each up to its
    /// amount.
    /// </summary>
    private string KeepFill()
    {
        // The keep list is read fresh first; if that fails, nothing is moved and its own message
        // is returned.
        if (!_keep.TryRead()) return Texts.KeepNotRead.Pick(IsChinese);
        if (!RefreshInventory(out var reason)) return NotAvailable(reason);
        AddNames(_keep.List);
        var steps = UnitTake.Fill(_inventory, _keep.List);
        // Kinds on the list with none stored are reported along with the moves.
        var missing = UnitTake.NoneStored(_inventory, _keep.List);
        // With nothing to move and nothing missing, the KeepFilled text is returned and no report
        // is built.
        if (steps.Count == 0 && missing.Count == 0) return Texts.KeepFilled.Pick(IsChinese);
        return UnitTake.Describe(new UnitReport(RunUnits(steps), missing), _inventory);
    }

    /// <summary>Runs the one-unit moves, logging each when verbose is on.</summary>
    private IReadOnlyDictionary<int, int> RunUnits(IReadOnlyList<UnitStep> steps)
    {
        if (_isVerbose)
            foreach (var step in steps)
                _log($"  plan {step.Units} of {Describe(step.Stack)} -> bag");

        // UnitTake.Run gets a whole-stack move, a one-unit move, and RestOf, which finds the stack
        // left after a split so later units come from it.
        return UnitTake.Run(steps, MoveAndLog, MoveUnitAndLog, RestOf);
    }

    /// <summary>Moves one unit and returns how many units the game moved.</summary>
    private int MoveUnitAndLog(ItemStack stack, long targetOwnerId)
    {
        // Returns the units moved, which the caller counts toward the wanted amount. Example:
        // asking for one unit from a stack of 5 that moved whole returns 5; a refusal returns 0.
        switch (_game.MoveOne(stack, targetOwnerId))
        {
            case UnitMove.One:
                return 1;
            case UnitMove.WholeStack:
                _log("  " + Describe(stack) + " moved whole (Stacking is not installed or could not split it)");
                return stack.Count;
            default:
                _log($"  move one {Describe(stack)} -> {_inventory.StorageName(targetOwnerId)}: refused");
                return 0;
        }
    }

    /// <summary>
    /// The new stack left behind by a split is not the old one, and is not in this
    /// frame's list, so it is read straight from its displayed pile.
    /// </summary>
    private ItemStack? RestOf(ItemStack moved)
    {
        // The rest is matched by type, a count one less than the moved stack, and a different item
        // id. Example: taking one from a stack of 10 with item id 7 looks for a stack of 9 of that
        // type under another id; the first match wins.
        var rest = _game.ReadOwner(moved.OwnerId).FirstOrDefault(stack =>
            stack.ConfigId == moved.ConfigId && stack.Count == moved.Count - 1 && stack.ItemId != moved.ItemId);
        // Null tells UnitTake.Run to stop taking from this stack.
        if (rest is null) _log("  the rest of " + Describe(moved) + " could not be found, so the take stops there");
        return rest;
    }

    private string PutOne(int configId, long ownerId, long targetOwnerId)
    {
        if (!RefreshInventory(out var reason)) return NotAvailable(reason);
        var plan = StoragePlan.PutOne(_inventory, configId, ownerId, targetOwnerId);
        return Execute(plan, MoveOneAndLog);
    }

    private string PutAway(Func<ItemStack, bool> wanted)
    {
        // With the keep list on but unreadable, nothing is put away, and both sentences are
        // returned.
        if (_isKeepOn && !_keep.TryRead()) return Texts.Sentences(IsChinese, Texts.KeepNotRead.Pick(IsChinese), Texts.NothingPutAway.Pick(IsChinese));
        if (!RefreshInventory(out var reason)) return NotAvailable(reason);

        var bag = _inventory.Bag;
        // Without a bag there is nothing to put away.
        if (bag is null) return Texts.NoBag.Pick(IsChinese);

        // Only bag stacks that pass the filter are split into kept and to-put-away, with DaysLeft
        // passed along. With keep off, an empty list is used, so nothing is held back.
        var split = BagKeep.Split(
            _inventory.Stacks.Where(stack => stack.OwnerId == bag.OwnerId && wanted(stack)),
            _isKeepOn ? _keep.List : KeepList.Empty, _game.DaysLeft);
        var keptNote = BagKeep.Describe(split, _inventory);
        if (_isVerbose) LogKept(split.Kept);
        // The put away result and the kept note are joined into one message.
        var put = Execute(StoragePlan.PutAway(_inventory, split.PutAway, LoggedFacts), MoveAndLog);
        return Texts.Sentences(IsChinese, put, keptNote);
    }

    /// <summary>Logs each stack the keep list holds back from a put away.</summary>
    private void LogKept(IEnumerable<ItemStack> kept)
    {
        foreach (var stack in kept) _log("  keep " + Describe(stack));
    }

    /// <summary>Edits the keep list and saves it, returning the confirmation the
    /// page shows.</summary>
    private string ChangeKeep(Func<KeepList, KeepList> edit, int configId) =>
        _keep.Change(edit) switch
        {
            KeepEdit.Saved => KeptStatus(configId),
            KeepEdit.NotRead => Texts.KeepNotRead.Pick(IsChinese),
            KeepEdit.NotSaved => Texts.KeepNotSaved.Pick(IsChinese),
            _ => throw new InvalidOperationException("unknown keep edit"),
        };

    /// <summary>The confirmation after <paramref name="configId"/> changed, with
    /// the item named and the new amount.</summary>
    private string KeptStatus(int configId)
    {
        var name = _game.NameOf(configId);
        // Three outcomes: off the list, kept at zero, or kept at an amount.
        if (!_keep.List.Has(configId)) return Texts.OffKeepList.Say(IsChinese, name);
        var amount = _keep.List.AmountOf(configId);
        return amount == 0 ? Texts.KeepingNone.Say(IsChinese, name) : Texts.Keeping.Say(IsChinese, amount, name);
    }

    // Whether the game shows Chinese, asked each time a text is picked.
    private static bool IsChinese => GameLanguage.IsChinese();

    private static string NotAvailable(string reason) => Texts.NotAvailable.Say(IsChinese, reason);

    /// <summary>Sends the item table, built once per language and key and kept. A
    /// world load rewrites the table, so the key catches that. The build is sliced
    /// across game frames and the kept text is reused by a reopened panel.</summary>
    private void SendCatalog()
    {
        // Outcomes: no table yet sends an empty list; a matching kept text is sent at once; a
        // matching build in flight is left to answer; otherwise a new sliced build starts.
        CatalogKey key;
        try
        {
            var chinese = IsChinese;
            // Null while the game's item table is not loaded.
            var source = GameStorages.CatalogNow(chinese);
            if (source is null)
            {
                _log("the item table is not loaded yet, the page will ask for the catalog again");
                // An empty list does not end the page's open, so it asks again.
                _page.Catalog("[]");
                return;
            }

            // Table, world and language together decide whether kept text can be reused.
            key = new(source.Table, source.World, chinese);
            if (_catalogJson is not null && _catalogKey == key)
            {
                _page.Catalog(_catalogJson);
                return;
            }

            // A build for this key is already running and its callback will send, so a repeat
            // request adds nothing.
            if (_catalogJob is not null && _catalogJobKey == key) return;

            // A new key replaces any build in flight for an older key, and that job is dropped.
            _catalogJobKey = key;
            // The build gets AreIconsIn as its icon check and IconPath for each row's icon; it
            // runs only through AdvanceCatalog.
            _catalogJob = new(CatalogBuild.Steps(AreIconsIn, source.Ids, source.EntryOf, IconPath,
                (items, json) =>
                {
                    // An empty answer is kept for one call only, so a list resolved
                    // a moment later is not hidden behind a kept one.
                    if (items.Count > 0) { _catalogKey = key; _catalogJson = json; }
                    // Sent even when empty, so the page gets an answer and can ask again.
                    _page.Catalog(json);
                    _log("keep list catalog sent: " + items.Count + " items");
                }));
        }
        catch (Exception ex)
        {
            FailCatalog(ex);
        }
    }

    /// <summary>Gives the in-flight catalog build this frame's slice.</summary>
    private void AdvanceCatalog()
    {
        // No build in flight, so there is nothing to advance.
        if (_catalogJob is null) return;
        try
        {
            // A fresh deadline is set just before each Advance. Example: with a 10 MHz Stopwatch,
            // SliceTicks is 2 × 10,000,000 / 1000 = 20,000 ticks.
            _sliceEndsAt = Stopwatch.GetTimestamp() + SliceTicks;
            // Advance returns true when the build has finished, and the job is then dropped.
            if (_catalogJob.Advance(_isSliceSpent)) _catalogJob = null;
        }
        catch (Exception ex)
        {
            FailCatalog(ex);
        }
    }

    private void FailCatalog(Exception ex)
    {
        // Dropping the job lets the next SendCatalog start a new build.
        _catalogJob = null;
        _log("reading the item catalog failed, the page will ask again: " + ex);
        // An empty list does not end the page's open, so it asks again.
        _page.Catalog("[]");
    }

    /// <summary>Sends the list for the station screen the player has open, or
    /// clears it when the list is turned off. Reads the game with the clocks left
    /// out, and sends an answer only when it is new to the page.</summary>
    private void SendStation(StationKind kind, bool pageHasList)
    {
        // With the list off, the page is sent null and past answers are forgotten, so turning the
        // list back on sends again.
        if (!_isHomeListOn)
        {
            _stationAnswers.Forget();
            _page.Station("null");
            return;
        }

        try
        {
            // Clocks are left out. A game that is not ready sends nothing and leaves the page as
            // it was.
            if (!RefreshInventory(out _, withClocks: false)) return;
            var payload = StationAnswer(kind);
            // The page's report of whether it holds a list goes into IsNew together with the
            // payload.
            if (!_stationAnswers.IsNew(payload, pageHasList)) return;
            // Recorded only when the page accepts it.
            if (_page.Station(payload)) _stationAnswers.Sent(payload);
        }
        finally
        {
            // Runs on every path, including an early return or a throw.
            _game.Forget();
        }
    }

    /// <summary>The answer for one station screen, kept by a key of what it shows
    /// when there is one, and freshly built otherwise.</summary>
    private string StationAnswer(StationKind kind)
    {
        List<long>? tabs = null;
        BasketWish? wish = null;
        var isExploring = false;
        // Basket screens read their tabs and wish, storage screens read exploring and the loot
        // tabs, and other kinds read neither.
        if (kind is StationKind.Basket)
            (tabs, wish) = _game.ReadBasketScreen();
        else if (kind is StationKind.Storage)
        {
            isExploring = GameStorages.IsExploring();
            tabs = _game.ReadLootScreen();
        }

        // A null key means this answer is not kept and is built fresh each time.
        var key = ViewPrint.OfStation(_inventory, kind, GameStorages.ItemTable(), tabs, wish, isExploring,
            _icons is not null);
        if (key is { } keyed && _builtStation.TryGet(keyed, out var kept)) return kept;

        var built = BuildStation(kind, tabs, wish, isExploring);
        return key is { } made ? _builtStation.Keep(made, built) : built;
    }

    /// <summary>
    /// Basket lists never offer a take. While exploring, a storage list marks nothing usable and
    /// passes isAway. Other kinds use the defaults.
    /// </summary>
    private string BuildStation(StationKind kind, List<long>? tabs, BasketWish? wish, bool isAway) => kind switch
    {
        StationKind.Basket => StationView.Build(_inventory, kind, _game.Usable(kind), IconPath,
            GameStorages.IsWished(wish), tabs, canTake: false),
        StationKind.Storage => StationView.Build(_inventory, kind,
            isAway ? _ => false : _game.Usable(kind), IconPath, null, tabs, isAway),
        _ => StationView.Build(_inventory, kind, _game.Usable(kind), IconPath),
    };

    /// <summary>
    /// Shows the chosen storage beside the bag, or closes it when the owner id
    /// is -1.
    /// </summary>
    private void OpenBesideBag(long ownerId)
    {
        // -1 is the close request.
        _log(ownerId == -1 ? "close the storage beside the bag" : "open " + _inventory.StorageName(ownerId) + " beside the bag");
        // Start is told whether the backpack is showing.
        Run(BesideBag.Start(ownerId, _game.IsBackpackShowing()));
    }

    /// <summary>
    /// Moves the steps that show a storage beside the bag on by one frame; a
    /// failure resets them and is logged.
    /// </summary>
    private void AdvanceBesideBag()
    {
        // Idle costs nothing per frame.
        if (_besideBag is BesideBagStep.Idle) return;
        try { Run(BesideBag.Advance(_besideBag, _game.IsBackpackShowing())); }
        catch (Exception ex)
        {
            // A throw resets to Idle, so a failed step does not repeat every frame.
            _besideBag = new BesideBagStep.Idle();
            _log("showing a storage beside the bag failed: " + ex);
        }
    }

    private void Run(BesideBagTick tick)
    {
        // The next step is stored before the command runs.
        _besideBag = tick.Next;
        switch (tick.Command)
        {
            case BesideBagCommand.CloseBackpack:
                _game.CloseBackpack();
                break;
            case BesideBagCommand.AskForBags:
                // A false return means the bags could not be asked for, and the no-world reason is
                // shown.
                if (!_game.AskForBags(tick.OwnerId))
                    _page.Status(_status.Result(NotAvailable(Texts.NoWorld.Pick(IsChinese))));
                break;
            case BesideBagCommand.ReportStuck:
                _log("the bag screen did not close within " + BesideBag.CloseFrameLimit
                    + " frames, so the storage was not shown");
                break;
            case BesideBagCommand.None:
                break;
            default:
                throw new InvalidOperationException("unhandled beside-bag command " + tick.Command);
        }
    }

    /// <summary>Puts every loose item on the floor away.</summary>
    private string PutAwayFloor()
    {
        if (!RefreshInventory(out var reason)) return NotAvailable(reason);
        // Floor items are read only after the inventory read succeeds.
        var floor = _game.ReadFloor();
        if (floor.Count == 0) return Texts.NothingOnFloor.Pick(IsChinese);

        // Floor items may be missing from the name table, so they are named before planning and
        // logging.
        AddNames(floor);
        // Floor items are picked up, not moved, so PickUpAndLog is the move callback.
        return Execute(StoragePlan.PutAwayFloor(_inventory, floor, LoggedFacts), PickUpAndLog);
    }

    /// <summary>Moves each stack in order, logging when verbose is on, and returns
    /// the short confirmation for the page.</summary>
    private string Execute(IReadOnlyList<MoveStep> steps, Func<ItemStack, long, bool> tryMove)
    {
        // The plan is logged before any move runs.
        if (_isVerbose) LogPlan(steps);
        // Describe uses _inventory as read before the moves.
        return MoveRunner.Describe(MoveRunner.Run(steps, tryMove), _inventory);
    }

    private void LogPlan(IReadOnlyList<MoveStep> steps)
    {
        foreach (var step in steps)
            _log("  plan " + Describe(step.Stack) + " -> " + (step.Targets.Count == 0 ? "no storage wants it" : string.Join(", ", step.Targets.Select(_inventory.StorageName))));
    }

    private bool MoveAndLog(ItemStack stack, long targetOwnerId)
    {
        var ok = _game.Move(stack, targetOwnerId);
        _log($"  move {Describe(stack)} -> {_inventory.StorageName(targetOwnerId)}: {(ok ? "ok" : "refused")}");
        return ok;
    }

    private bool MoveOneAndLog(ItemStack stack, long targetOwnerId)
    {
        var how = _game.MoveOne(stack, targetOwnerId);
        _log($"  move one {Describe(stack)} -> {_inventory.StorageName(targetOwnerId)}: {
            how switch { UnitMove.One => "ok", UnitMove.WholeStack => "ok, whole stack (Stacking is not installed or could not split it)", _ => "refused" }}");
        // A whole-stack move counts as success; only Refused fails.
        return how is not UnitMove.Refused;
    }

    private bool PickUpAndLog(ItemStack stack, long targetOwnerId)
    {
        var ok = _game.PickUp(stack, targetOwnerId);
        // False covers both a refused and a partial pick up.
        _log($"  pick up {Describe(stack)} -> {_inventory.StorageName(targetOwnerId)}: {(ok ? "ok" : "refused or partial")}");
        return ok;
    }

    /// <summary>The rankings a put away uses, each logging the ranks it gives
    /// when verbose is on.</summary>
    private PutFacts LoggedFacts => new(
        Logged(_game.Rank),
        Logged(_game.RackRank));

    /// <summary>
    /// Logs each non-null rank with its level and specificity when verbose is on, and returns the
    /// rank unchanged.
    /// </summary>
    private Func<ItemStack, Storage, PutRank?> Logged(Func<ItemStack, Storage, PutRank?> rankOf) =>
        (stack, storage) =>
        {
            var rank = rankOf(stack, storage);
            if (_isVerbose && rank is not null)
                _log($"  rank {Describe(stack)} in {storage.Name}: level {rank.Value.Level}, specificity {rank.Value.Specificity}");
            return rank;
        };

    /// <summary>
    /// Used only in log lines.
    /// </summary>
    private string Describe(ItemStack stack) =>
        $"{_inventory.ItemName(stack.ConfigId)} x{stack.Count} (item {stack.ItemId}) from {_inventory.StorageName(stack.OwnerId)}";

    /// <summary>
    /// The icon file for one type id, found once and kept. Null until the icon
    /// folders have been read, or when no icon matches; the item then keeps its
    /// letter.
    /// </summary>
    private string? IconPath(int configId)
    {
        // Before the scan ends this returns null without caching, so those ids are looked up again
        // once icons are in.
        if (_icons is null) return null;
        if (_iconPaths.TryGetValue(configId, out var path)) return path;
        // Null results are cached too, so an unmatched id is looked up only once.
        return _iconPaths[configId] = _icons.Resolve(_game.IconName(configId));
    }

    /// <summary>
    /// Starts reading the icon folders off the game's main thread the first time
    /// they are needed, and returns whether the scan has finished. Until it has,
    /// every row keeps its letter rather than standing still for the scan.
    /// </summary>
    private bool AreIconsIn()
    {
        // Once _icons is set, the scan is never read again.
        if (_icons is not null) return true;
        // The scan starts on the first call only.
        _iconScan ??= StartIconScan();
        // Until the task completes, callers keep showing letters.
        if (!_iconScan.IsCompleted) return false;

        (IconIndex icons, string message) done = _iconScan.Status is TaskStatus.RanToCompletion
            ? _iconScan.Result
            : (IconIndex.Empty, "no web icons, items will show letters instead: "
                + (_iconScan.Exception?.GetBaseException().Message ?? "the read was cancelled"));
        // A failed or cancelled scan leaves an empty index, so icons are never asked for again and
        // every row keeps its letter.
        _icons = done.icons;
        // The task is dropped; later calls return at the _icons check.
        _iconScan = null;
        _log(done.message);
        return true;
    }

    /// <summary>The read, started where a scan that fails is turned into none,
    /// with its message saying why.</summary>
    private static Task<(IconIndex Icons, string Message)> StartIconScan()
    {
        // A throw while starting becomes a completed task with the failure message, so AreIconsIn
        // handles it like any other result.
        try { return WebIcons.StartScan(); }
        catch (Exception ex)
        {
            return Task.FromResult((IconIndex.Empty,
                "no web icons, items will show letters instead: " + ex.Message));
        }
    }

    /// <summary>
    /// Logs, once, how the web icons matched the items this game has, with a few
    /// of the names it could not. Nothing is logged until an icon is first asked
    /// for, which needs the folders to have been read.
    /// </summary>
    private void LogIconsOnce()
    {
        // Waits until at least one icon has been looked up; after the first log it never runs
        // again.
        if (_hasLoggedIcons || _iconPaths.Count == 0) return;
        _hasLoggedIcons = true;
        var unmatched = _iconPaths.Where(entry => entry.Value is null).Select(entry => entry.Key).ToList();
        // The samples are the first three keys in dictionary order, matched or not.
        var samples = _iconPaths.Keys.Take(3).Select(configId =>
            $"{configId}: \"{_game.IconName(configId)}\" -> {_iconPaths[configId] ?? "none"}");
        _log($"icons: {_iconPaths.Count - unmatched.Count} of {_iconPaths.Count} items matched a web icon; samples {string.Join("; ", samples)}");
        if (unmatched.Count > 0)
            _log("  first unmatched: " + string.Join("; ", unmatched.Take(3).Select(configId => $"{configId}: \"{_game.IconName(configId)}\"")));
    }

    /// <summary>What the catalog was built from, so a change of language or of the
    /// loaded item table is built again and nothing else is.</summary>
    private readonly record struct CatalogKey(long Table, long World, bool IsChinese);
}

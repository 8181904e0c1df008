/*
 * Collects drone landings from a supplier, watches one group of them at a time, and puts away what
 * they delivered once the held stacks of their owners differ from the snapshot taken at landing.
 * Each frame, Update queues new landings, merges queued ones into the watched group when
 * Delivery.Absorb allows, and rebuilds the held stacks. Delivery.Check then decides whether to
 * wait, give up, or put away. After a put-away attempt, DroneRetrieves finishes the retrieve of
 * each emptied drone and counts the retrieves that are done, and every step logs its failures
 * instead of throwing. DeliveryTicker calls Update every frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using StorageHub.Core;
using UnityEngine;

namespace StorageHub.Adapters;

/// <summary>Watches drone landings and, once their delivery has arrived, puts it away into the
/// player's storages.</summary>
internal sealed class DeliveryPutAway
{
    /// <summary>
    /// Passed to Delivery.Check together with the unscaled seconds elapsed since the watched group
    /// started, as that group's time budget.
    /// </summary>
    private const float LimitSeconds = 5f;

    /// <summary>
    /// Called until it returns null, so one frame can queue any number of landings.
    /// </summary>
    private readonly Func<Landing?> _takeNext;
    private readonly GameStorages _game;
    private readonly DroneRetrieves _retrieves;
    private readonly WebPage _page;
    private readonly Action<string> _log;
    private readonly Action<string> _note;

    public DeliveryPutAway(Func<Landing?> takeNext, GameStorages game, DroneRetrieves retrieves,
        WebPage page, Action<string> log, Action<string> note)
    {
        _takeNext = takeNext;
        _game = game;
        _retrieves = retrieves;
        _page = page;
        _log = log;
        _note = note;
    }

    /// <summary>Sets the option handed to the put-away plan.</summary>
    public void Use(bool skipRobotPutOff) => _skipRobotPutOff = skipRobotPutOff;

    /// <summary>
    /// The group being watched, or null when idle. _owners and _before mirror it, and Finish clears
    /// all of them together.
    /// </summary>
    private LandingGroup? _group;
    private float _startedAt;
    /// <summary>
    /// A buffer that is cleared and refilled from every owner on each frame.
    /// </summary>
    private readonly List<ItemStack> _held = new();
    private List<Landing> _waiting = new();
    private IReadOnlyList<long> _owners = Array.Empty<long>();
    private IReadOnlyList<ItemStack> _before = Array.Empty<ItemStack>();
    /// <summary>
    /// The delivered stacks from the previous frame, which Check compares against the current ones.
    /// It is emptied when a group starts or finishes.
    /// </summary>
    private IReadOnlyList<ItemStack> _seenLastTime = Array.Empty<ItemStack>();
    private bool _skipRobotPutOff;

    /// <summary>Called once per frame.</summary>
    public void Update()
    {
        // The queue is drained before anything else so that landings arriving this frame can still
        // be merged into the current group below.
        TakeWaiting();

        var group = _group ?? StartNext();
        if (group == null)
            return;

        var world = GameSingleton.Existing<BattleLogicWorld>();
        var items = world?._ItemManager;
        // Without an item manager, or before the prologue ends, the watched group is dropped
        // without any put-away. Its landing is not queued again, because StartNext already removed
        // it.
        if (items == null || !GamePhase.IsPastPrologue(world))
        {
            Finish();
            return;
        }

        if (_waiting.Count > 0)
        {
            // A change in the landing count means Absorb merged some waiting landings. The group
            // is then re-watched with the merged owners and snapshot, and only the spare landings
            // stay queued. _startedAt is not reset, so the merged group keeps the original group's
            // timer.
            var (merged, spare) = Delivery.Absorb(group, _waiting);
            if (merged.Landings.Count != group.Landings.Count)
            {
                group = Watch(merged);
                _waiting = spare.ToList();
            }
        }

        _held.Clear();
        foreach (var owner in _owners)
            GameStorages.AddHeld(items, owner, _held);

        // Derived from the current held stacks against the snapshot of the watched group, so
        // stacks that were already held at landing do not count.
        var delivered = Delivery.Delivered(_before, _held);
        switch (Delivery.Check(_seenLastTime, delivered, Time.unscaledTime - _startedAt, LimitSeconds))
        {
            case DeliveryCheck.Wait:
                _seenLastTime = delivered;
                break;
            case DeliveryCheck.NothingLanded:
                // Nothing arrived, but a retrieve may already have completed, so it is still
                // counted.
                _note($"{Drones(group)}: nothing new arrived");
                CountDoneRetrieves(group);
                Finish();
                break;
            case DeliveryCheck.Landed:
                PutAwaySafely(group);
                Finish();
                break;
            default:
                // This exception reaches DeliveryTicker, which logs only the first one.
                throw new InvalidOperationException("unknown delivery check");
        }
    }

    private void TakeWaiting()
    {
        for (var next = _takeNext(); next != null; next = _takeNext())
            _waiting.Add(next);
    }

    /// <summary>Starts watching the first waiting landing, if there is one.</summary>
    private LandingGroup? StartNext()
    {
        if (_waiting.Count == 0)
            return null;

        // Only the first queued landing starts a group. Any others join it later through Absorb.
        var group = Watch(new LandingGroup(new[] { _waiting[0] }));
        _waiting.RemoveAt(0);
        // The timer starts here and nowhere else, so a merge never restarts it.
        _startedAt = Time.unscaledTime;
        _seenLastTime = Array.Empty<ItemStack>();
        return group;
    }

    /// <summary>
    /// Switches the watched group, its owners and its snapshot, but leaves the timer and
    /// _seenLastTime alone.
    /// </summary>
    private LandingGroup Watch(LandingGroup group)
    {
        _group = group;
        _owners = group.Owners;
        _before = group.Before;
        return group;
    }

    private void Finish()
    {
        _group = null;
        _owners = Array.Empty<long>();
        _before = Array.Empty<ItemStack>();
        _held.Clear();
        _seenLastTime = Array.Empty<ItemStack>();
    }

    private static string Drones(LandingGroup group) =>
        string.Join(", ", group.Landings.Select(landing => $"drone {landing.DroneId} (trip type {landing.TripType})"));

    /// <summary>
    /// A failed put-away leaves the items where they landed. The finally block still runs retrieve
    /// finishing, counting and _game.Forget on every path.
    /// </summary>
    private void PutAwaySafely(LandingGroup group)
    {
        try
        {
            var answer = PutAway(group);
            _note($"{Drones(group)}: {answer}");
            _page.Status(answer);
        }
        catch (Exception caught)
        {
            _log($"putting away the delivery of {Drones(group)} failed, it stays where it landed: {caught}");
        }
        finally
        {
            FinishEmptiedRetrieves(group);
            _game.Forget();
        }
    }

    /// <summary>Runs after every put-away attempt: finishes the retrieve of each drone left empty,
    /// then counts the retrieves that are done.</summary>
    private void FinishEmptiedRetrieves(LandingGroup group)
    {
        try
        {
            // If the world is gone, the method returns here, yet its own finally block still
            // counts the retrieves.
            var items = GameSingleton.Existing<BattleLogicWorld>()?._ItemManager;
            if (items == null)
                return;
            // The stacks still held by the landed drones themselves after the put-away. The drone
            // ids serve as owner ids here.
            var still = group.Landings.SelectMany(landing => GameStorages.ReadHeld(items, landing.DroneId)).ToList();
            foreach (var drone in Delivery.RetrievesToFinish(group, still, _retrieves.IsAwaiting))
                _retrieves.Finish(drone);
        }
        catch (Exception caught)
        {
            _log($"could not check whether {Drones(group)} were left empty, their retrieve stays: {caught}");
        }
        finally
        {
            // Counting runs after finishing on every path, so a drone closed just above can be
            // counted in the same pass.
            CountDoneRetrieves(group);
        }
    }

    /// <summary>Counts each surely retrieved drone toward events, with its own guard and log.</summary>
    private void CountDoneRetrieves(LandingGroup group)
    {
        try
        {
            foreach (var drone in Delivery.RetrievesDone(group, _retrieves.IsSurelyRetrieved))
                _retrieves.CountRetrieve(drone);
        }
        catch (Exception caught)
        {
            _log($"could not count the retrieve of {Drones(group)} toward events: {caught}");
        }
    }

    /// <summary>Reads the inventory at the moment of writing, not at landing.</summary>
    private string PutAway(LandingGroup group)
    {
        // When the read is not Ready, the localized text becomes the answer, which is still noted
        // and shown on the page.
        if (_game.Read(withClocks: true) is not InventoryRead.Ready ready)
            return Texts.DeliveryUnread.Pick(GameLanguage.IsChinese());

        // The owners are read again now rather than reusing _held, so the plan sees the stacks as
        // they are at this moment.
        var owned = group.Owners.SelectMany(_game.ReadOwner).ToList();
        var delivered = Delivery.Delivered(group.Before, owned);
        // The drones and hubs must exist as storages before Plan runs, because Plan works from
        // this inventory.
        var inventory = Named(ready.Inventory, group, delivered);
        var plan = Delivery.Plan(inventory, delivered, group.Owners, _game.Facts, _skipRobotPutOff);
        // Place performs the moves through _game.Move, and Describe turns its result into the
        // status text.
        return Delivery.Describe(Delivery.Place(plan, _game.Move), inventory);
    }

    /// <summary>Adds the landed drones and their hubs as storages where the inventory lacks them,
    /// and names every delivered item the inventory has no name for.</summary>
    private Inventory Named(Inventory inventory, LandingGroup group, IEnumerable<ItemStack> delivered)
    {
        // The storages and names are copied, and the with expression below builds a new inventory,
        // so the inventory that was passed in is never changed.
        var storages = inventory.Storages.ToList();
        var names = inventory.ItemNames.ToDictionary(entry => entry.Key, entry => entry.Value);

        foreach (var landing in group.Landings)
        {
            // The list grows inside this loop, so two landings sharing hub 7 add storage 7 only
            // once.
            if (landing.HubId is { } hub && storages.All(storage => storage.OwnerId != hub))
                storages.Add(new Storage(
                    hub, Texts.DroneHub.Pick(inventory.IsChinese),
                    StorageKind.Furniture, DroneBay.Hub, false, false));

            if (storages.All(storage => storage.OwnerId != landing.DroneId))
                storages.Add(new Storage(
                    landing.DroneId, Texts.Drone.Pick(inventory.IsChinese),
                    StorageKind.Furniture, DroneBay.Drone, false, false));
        }

        // TryAdd keeps every name the inventory already has and asks the game only for ids it
        // lacks.
        foreach (var stack in delivered)
            names.TryAdd(stack.ConfigId, _game.NameOf(stack.ConfigId));

        return inventory with { Storages = storages, ItemNames = names };
    }
}

/// <summary>Drives the put-away every frame and logs only its first failure.</summary>
public sealed class DeliveryTicker : MonoBehaviour
{
    /// <summary>Set by the plugin.</summary>
    internal static DeliveryPutAway? Deliveries;

    /// <summary>
    /// Il2CppInterop needs this pointer constructor for a MonoBehaviour defined in managed code.
    /// </summary>
    public DeliveryTicker(IntPtr pointer) : base(pointer) { }

    /// <summary>
    /// Static, so once one failure is logged, every later failure from any ticker stays silent for
    /// the rest of the process.
    /// </summary>
    private static bool _hasReportedFailure;

    private void Update()
    {
        try
        {
            // Does nothing until the plugin sets Deliveries.
            Deliveries?.Update();
        }
        catch (Exception caught)
        {
            if (_hasReportedFailure)
                return;
            _hasReportedFailure = true;
            Log("delivery update failed (only the first failure is logged): " + caught);
        }
    }

    /// <summary>Where the first failure is written; does nothing until set.</summary>
    internal static Action<string> Log = _ => { };
}

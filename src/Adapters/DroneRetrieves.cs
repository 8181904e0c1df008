/*
 * Closes a drone's retrieve and reports it to events through the game's stranger-trade and
 * dynamic-event managers. Each check reads live state on every call and answers false when the
 * manager is missing, locked, or throws. DeliveryPutAway consults IsAwaiting before calling
 * Finish, and IsSurelyRetrieved before calling CountRetrieve. Every public method catches its own
 * exceptions and logs them.
 */
using System;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using StorageHub.Core;

namespace StorageHub.Adapters;

/// <summary>
/// Finishes a drone's retrieve once its delivery has been put away, through the game's own calls,
/// and reports done retrieves to the game's events. Every check reads the game's live state and
/// refuses when it cannot be read.
/// </summary>
internal sealed class DroneRetrieves
{
    /// <summary>The tag set once a drone's cargo has been retrieved.</summary>
    private const string CargoRetrievedTag = "StrangerTradeCargoRetrieved";

    private readonly Action<string> _log;
    private readonly Action<string> _note;

    public DroneRetrieves(Action<string> log, Action<string> note)
    {
        _log = log;
        _note = note;
    }

    /// <summary>Whether the drone has returned and its retrieve is still open.</summary>
    public bool IsAwaiting(long droneId)
    {
        try
        {
            var manager = GameSingleton.Existing<BattleLogicWorld>()?._StrangerTradeActiveManager;
            // True only when the manager exists, is unlocked, and reports the drone as returned.
            // IsSurelyRetrieved differs only in negating the last test, so a missing or locked
            // manager makes both answer false.
            return manager != null && !manager.IsLocked && manager.IsDroneReturned(droneId);
        }
        catch (Exception caught)
        {
            _log($"could not tell whether drone {droneId} waits for a retrieve, it is left as it is: {caught.Message}");
            return false;
        }
    }

    /// <summary>Whether the drone is readably no longer in its returned state; anything that
    /// cannot be read answers false.</summary>
    public bool IsSurelyRetrieved(long droneId)
    {
        try
        {
            var manager = GameSingleton.Existing<BattleLogicWorld>()?._StrangerTradeActiveManager;
            return manager != null && !manager.IsLocked && !manager.IsDroneReturned(droneId);
        }
        catch (Exception caught)
        {
            _log($"could not tell whether drone {droneId} was retrieved, it does not count toward events: {caught.Message}");
            return false;
        }
    }

    /// <summary>Best effort per drone: the delivery itself is already in the game's save.</summary>
    public void Finish(long droneId)
    {
        try
        {
            if (TryFinish(droneId))
                _note($"drone {droneId} is empty, its retrieve is done");
        }
        catch (Exception caught)
        {
            _log($"finishing the retrieve of drone {droneId} failed, it may still offer one: {caught}");
        }
    }

    private bool TryFinish(long droneId)
    {
        var world = GameSingleton.Existing<BattleLogicWorld>();
        var manager = world?._StrangerTradeActiveManager;
        // The drone lookup is static, so it runs even when the world is absent. The trip is read
        // only when a drone was found.
        var drone = StrangerTradeActiveManager.GetDroneById(droneId);
        var trip = drone == null ? null : StrangerTradeActiveManager.TripOf(drone);
        // Any missing piece, or a locked manager, leaves the game untouched.
        if (world == null || manager == null || manager.IsLocked || drone == null || trip == null)
            return false;
        // Only a drone still in its returned state is finished. Otherwise nothing is written.
        if (!manager.IsDroneReturned(droneId))
            return false;

        // The trip's HubLogId is read here, before ResetTrip runs on the same trip.
        manager.RecordHubUnloaded(trip.HubLogId, true);
        trip.ResetTrip();
        manager.SyncBusyTags();
        var tagManager = world._TagManager;
        // Without a tag manager the tag is skipped, but the remaining steps still run.
        if (tagManager != null)
            StrangerTradeActiveManager.SetTag(tagManager, CargoRetrievedTag, true);

        // HideDroneCue catches its own failure, so the roster cue and hub update still follow it.
        HideDroneCue(drone, droneId);
        world._PhoneSMSManager?.TryRestoreRosterCue(drone);
        manager.PushDroneHubUpdate();
        // True only if every call ran. If one throws midway, the earlier steps stay applied, and
        // Finish logs the exception.
        return true;
    }

    /// <summary>Reports one retrieve to the game's event manager as a completed action.</summary>
    public void CountRetrieve(long droneId)
    {
        try
        {
            var manager = GameSingleton.Existing<BattleLogicWorld>()?._DynamicEventManager;
            if (manager == null)
                return;
            // Reports one completed action per drone counted.
            manager.OnActionCompleted(RetrieveSuppliesActionId);
            _note($"drone {droneId}: reported its retrieve (action {RetrieveSuppliesActionId}) to events");
        }
        catch (Exception caught)
        {
            _log($"counting the retrieve of drone {droneId} toward events failed, an event asking for one may stay open: {caught.Message}");
        }
    }

    /// <summary>The game's action id for retrieving a drone's supplies.</summary>
    private const int RetrieveSuppliesActionId = 9010;

    /// <summary>Hides the cargo cue shown over the drone; best effort.</summary>
    private void HideDroneCue(Furniture drone, long droneId)
    {
        try
        {
            // The drone is cast to BaseAgent to reach the ShowInstanceId that the notification is
            // addressed to.
            EventDispatcherTools.NotifyInstance(
                ((BaseAgent)drone).ShowInstanceId, EnumNotify_Furniture.CarryItem, GameKey.StrangerTrade_DroneCue);
        }
        catch (Exception caught)
        {
            _log($"hiding the cue over drone {droneId} failed, it may stay shown:{caught.Message}");
        }
    }
}

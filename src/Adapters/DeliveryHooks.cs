/*
 * Installs a Harmony prefix on StrangerTradeActiveManager.SettleDroneReturn once. While switched
 * on, that prefix checks whether a returning trip hands over its cargo, takes a snapshot of what
 * every bag of the landing held before the settle and queues the landing. TakeNext hands queued
 * landings out in arrival order, and both sides touch the queue only under Gate. Each call to Use
 * replaces the switch and the log writer, but the patch stays once installed.
 */
using System;
using System.Collections.Generic;
using GameCore.HotUpdate.Battle.Logic;
using HarmonyLib;
using StorageHub.Core;

namespace StorageHub.Adapters;

/// <summary>
/// Watches a drone return so a delivery can be put away. Before the game settles
/// a trip, this asks Delivery whether the cargo is to be handed over, and if so
/// queues the landing together with what the dock hub's bags held beforehand.
/// </summary>
internal static class DeliveryHooks
{
    /// <summary>
    /// Every read and write of Landings happens inside a lock on this object, since the hook fills
    /// the queue and TakeNext empties it.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly Queue<Landing> Landings = new();

    /// <summary>Where a refusal is written, replaced once the log file is open.</summary>
    private static Action<string> _log = _ => { };
    /// <summary>
    /// Set on the first failure in the hook and never cleared, so at most one failure is logged for
    /// the life of the process.
    /// </summary>
    private static bool _hasReportedHookFailure;
    private static bool _isOn;
    private static bool _isHooked;

    /// <summary>Hooks the drone's landing. The hook says what it did, so a missing one is visible.</summary>
    public static void Use(Harmony harmony, bool isOn, Action<string> log)
    {
        _log = log;
        _isOn = isOn;
        // _isOn is stored before this check, so a later call with false makes the installed prefix
        // return early without unpatching.
        if (!isOn || _isHooked)
        {
            return;
        }

        // Marked before patching, so a patch that throws is not tried again on a later call.
        _isHooked = true;

        // Runs before the game settles a returning drone's trip.
        try
        {
            harmony.Patch(
                AccessTools.Method(typeof(StrangerTradeActiveManager), nameof(StrangerTradeActiveManager.SettleDroneReturn)),
                prefix: new HarmonyMethod(typeof(DeliveryHooks), nameof(BeforeSettle)));
            _log("drone deliveries are put away");
        }
        catch (Exception exception)
        {
            _log(
                $"could not hook {nameof(StrangerTradeActiveManager)}.{nameof(StrangerTradeActiveManager.SettleDroneReturn)}, "
                + $"drone deliveries stay where they land: {exception.Message}");
        }
    }

    /// <summary>The landing to put away next, or null.</summary>
    public static Landing? TakeNext()
    {
        lock (Gate)
        {
            // Landings come out in the order the hook queued them.
            return Landings.Count == 0 ? null : Landings.Dequeue();
        }
    }

    private static void BeforeSettle(StrangerTradeActiveManager __instance, Furniture drone, DroneTripComponent trip)
    {
        if (!_isOn)
        {
            return;
        }

        try
        {
            ItemManager? items = GameSingleton.Existing<BattleLogicWorld>()?._ItemManager;

            // Harmony fills these parameters by name from the patched call; if any is missing, or
            // there is no item manager, the trip is left to the game.
            if (__instance is null || drone is null || trip is null || items is null)
            {
                return;
            }

            // Only a trip whose cargo is to be handed over is taken.
            if (!Delivery.HandsOverCargo(
                    new TripAtSettle(
                        __instance.IsLocked,
                        trip.IsBusy(),
                        trip.IsCharity,
                        !string.IsNullOrEmpty(trip.CargoJson))))
            {
                return;
            }

            // Read before SettleDroneReturn runs.
            Furniture? hub =
                StrangerTradeActiveManager.GetDockHub(drone);

            // Built first with no contents, because Owners is read from the landing itself; Before
            // is filled in afterwards.
            Landing landing = new(
                drone.InstanceId,
                hub?.InstanceId,
                trip.TripType,
                Array.Empty<ItemStack>());

            // Accumulated per owner: what every bag of the landing held before the settle.
            List<ItemStack> before = new();
            foreach (long ownerId in landing.Owners)
            {
                // Every owner's items go into one list, so Before holds all the landing's bags
                // together.
                GameStorages.AddHeld(items, ownerId, before);
            }

            landing = landing with
            {
                Before = before,
            };

            lock (Gate)
            {
                Landings.Enqueue(landing);
            }
        }
        catch (Exception exception)
        {
            if (_hasReportedHookFailure)
            {
                return;
            }

            _hasReportedHookFailure = true;
            _log(
                "the drone landing hook failed (only the first failure is logged): " + exception);
        }
    }
}

/*
 * Attaches Harmony postfixes to the game's bag screen and trade screen reducers and turns what
 * they return into requests on one shared OrganizeRequests. Use installs only the hooks the two
 * settings need and never installs one twice. The hooks read only owner ids, sizes and the trade
 * offer from the returned state, and they change nothing in it. Every access to Requests, from the
 * hooks and from TakeDue, which the organizer calls to collect work, goes under Gate.
 */
using GameCore.HotUpdate.ReduxUI;
using HarmonyLib;
using StorageHub.Core;
using UnityEngine;

namespace StorageHub.Adapters;

// What the game already does to a storage, hooked rather than re-run: opening the bag screen, its Sort button, the trade window's Sort
// button, and closing or clearing the screen. Each hook only records a request, which the organizer takes later through TakeDue.
internal static class OrganizeHooks
{
    public static void Use(Harmony harmony, bool organizeOnOpen, bool compactSort, Action<string> log)
    {
        _log = log;
        _isOrganizeOnOpen = organizeOnOpen;
        _isCompactSort = compactSort;
        // The two flags are refreshed on every call, but each hook is attached at most once. A
        // feature turned off later keeps its hook, and the postfix returns early instead.
        if (organizeOnOpen && !_isOpenHooked)
        {
            _isOpenHooked = true;
            Patch(harmony, nameof(Reducer_Web_BackpackUI.RA_OpenUI), nameof(AfterOpen),
                "storages are tidied when opened", "storages will not be tidied when opened");
        }
        if (compactSort && !_isSortHooked)
        {
            _isSortHooked = true;
            Patch(harmony, nameof(Reducer_Web_BackpackUI.RA_Sort), nameof(AfterSort),
                "the Sort button packs small items into a square", "the Sort button stays as the game made it");
            Patch(harmony, typeof(Reducer_Web_TradeUI), nameof(Reducer_Web_TradeUI.RA_Sort), nameof(AfterTradeSort),
                "the trade window's Sort button tidies the bag too", "the trade window's Sort button stays as the game made it");
        }
        // Both features need close and clear, so these are attached when either feature is on.
        // Because && binds before ||, this reads as "neither is on, or they are already hooked".
        if (!organizeOnOpen && !compactSort || _isCloseHooked)
        {
            return;
        }
        _isCloseHooked = true;
        Patch(harmony, nameof(Reducer_Web_BackpackUI.Trigger_RA_Close), nameof(AfterClose),
            "closing the bag screen is noticed", "a storage is tidied only on its first opening");
        // Clearing the screen goes to the same postfix as closing it.
        Patch(harmony, nameof(Reducer_Web_BackpackUI.Trigger_RA_ClearUI), nameof(AfterClose),
            "clearing the bag screen is noticed", "a storage may not be tidied again after the screen is cleared");
    }

    /// <summary>
    /// Returns null when nothing is due; what counts as due is decided inside OrganizeRequests.
    /// </summary>
    public static OrganizeRequest? TakeDue()
    {
        lock (Gate)
        {
            return Requests.TakeDue();
        }
    }

    private static void Patch(Harmony harmony, string method, string postfix, string done, string consequence)
        => Patch(harmony, typeof(Reducer_Web_BackpackUI), method, postfix, done, consequence);

    private static void Patch(Harmony harmony, Type reducer, string method, string postfix, string done, string consequence)
    {
        try
        {
            // Any failure to attach is logged with its consequence and does not stop the other
            // hooks or the mod.
            harmony.Patch(AccessTools.Method(reducer, method), postfix: new HarmonyMethod(typeof(OrganizeHooks), postfix));
            _log(done);
        }
        catch (Exception ex)
        {
            _log($"could not hook {reducer.Name}.{method}, {consequence}: {ex.Message}");
        }
    }

    /// <summary>
    /// __result is the screen state the RA_OpenUI reducer returned, and a null state leaves nothing
    /// to record.
    /// </summary>
    private static void AfterOpen(State_Web_BackpackUI __result)
    {
        if (!_isOrganizeOnOpen || __result is null)
        {
            return;
        }
        try
        {
            var screen = ReadScreen(__result);
            lock (Gate)
            {
                Requests.Opened(screen);
            }
        }
        catch (Exception ex)
        {
            ReportFailure(ex);
        }
    }

    private static void AfterSort(Ac_BackpackUI_Sort ac, State_Web_BackpackUI __result)
    {
        if (!_isCompactSort || __result is null)
        {
            return;
        }
        try
        {
            var screen = ReadScreen(__result);
            lock (Gate)
            {
                // ac can be null, and then the request is recorded with a null side.
                Requests.Sorted(ac?.Side, screen);
            }
        }
        catch (Exception ex)
        {
            ReportFailure(ex);
        }
    }

    private static void AfterTradeSort(State_Web_TradeUI __result)
    {
        if (!_isCompactSort || __result is null)
        {
            return;
        }
        try
        {
            // The offer is read from the state's GiveJson. When it cannot be read, the trade sort
            // is left to the game and a line is logged on every such press.
            var offer = OfferedStacks.Read(__result.GiveJson);
            if (offer is null)
            {
                _log("the trade window's offer list could not be read, so its Sort button only sorts the game's way");
                return;
            }
            lock (Gate)
            {
                Requests.TradeSorted(__result.BagOwnerId, new GridSize(__result.BagW, __result.BagH), offer);
            }
        }
        catch (Exception ex)
        {
            ReportFailure(ex);
        }
    }

    private static void AfterClose()
    {
        try
        {
            lock (Gate)
            {
                Requests.Closed();
            }
        }
        catch (Exception ex)
        {
            ReportFailure(ex);
        }
    }

    // Caught around every patch body rather than thrown into the game's screen code, since a failure here would otherwise take the screen
    // down with it. Only the first is reported.
    private static void ReportFailure(Exception ex)
    {
        if (_hasReportedHookFailure)
        {
            return;
        }
        _hasReportedHookFailure = true;
        _log("a bag screen hook failed (only the first failure is logged): " + ex);
    }

    /// <summary>
    /// Copies both halves, with owner and columns by rows for A and B, whether or not the screen is
    /// dual.
    /// </summary>
    private static BagScreen ReadScreen(State_Web_BackpackUI state)
        => new(state.IsDualBag,
               state.OwnerId_A, new GridSize(state.BagCols_A, state.BagRows_A),
               state.OwnerId_B, new GridSize(state.BagCols_B, state.BagRows_B));

    /// <summary>
    /// Gate serializes the hooks and TakeDue over the one Requests instance.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly OrganizeRequests Requests = new();

    private static bool _isOrganizeOnOpen;
    private static bool _isCompactSort;
    private static bool _isOpenHooked;
    private static bool _isSortHooked;
    private static bool _isCloseHooked;
    private static Action<string> _log = _ => { };
    private static bool _hasReportedHookFailure;
}

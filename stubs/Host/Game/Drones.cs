// Stand-in for the game: trade drones, their trips and the hub they dock at (GameCore.HotUpdate.Battle.Logic).
// A returning drone's cargo lands in its hub's bag, else in its own, else on the floor.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes;

namespace GameCore.HotUpdate.Battle.Logic;

/// <summary>A drone's trip. CargoJson is a JSON array of {"item": config id, "count": n}.</summary>
public sealed class DroneTripComponent : Il2CppObjectBase
{
    public long HubLogId { get; set; }

    public bool IsCharity { get; set; }

    public string? CargoJson { get; set; }

    public int TripType { get; set; }

    /// <summary>The hub the drone docks at, 0 for none.</summary>
    public long HubId { get; set; }

    /// <summary>Out on a trip or back with it and not yet retrieved.</summary>
    public bool Busy { get; set; }

    /// <summary>Back home with its retrieve open.</summary>
    public bool Returned { get; set; }

    public bool IsBusy() => Busy;

    public void ResetTrip()
    {
        Busy = false;
        Returned = false;
        CargoJson = null;
    }
}

public sealed class StrangerTradeActiveManager : Il2CppObjectBase
{
    public bool IsLocked { get; set; }

    /// <summary>Every RecordHubUnloaded call, oldest first.</summary>
    public List<long> UnloadedHubLogs { get; } = new();

    public bool IsDroneReturned(long droneId) => GetDroneById(droneId) is { } drone && TripOf(drone) is { Returned: true };

    public void RecordHubUnloaded(long hubLogId, bool unloaded)
    {
        if (unloaded)
            UnloadedHubLogs.Add(hubLogId);
    }

    /// <summary>Busy tags and the hub's screen are drawn by the game; nothing to do here.</summary>
    public void SyncBusyTags()
    {
    }

    public void PushDroneHubUpdate()
    {
    }

    public static Furniture? GetDroneById(long droneId) =>
        GameNow.Furniture(droneId) is { } furniture && TripOf(furniture) is not null ? furniture : null;

    /// <summary>A drone's trip, whether it is out or idle; null for furniture that is no drone.</summary>
    public static DroneTripComponent? TripOf(Furniture furniture) => AgentTools.GetAgentComponent<DroneTripComponent>(furniture);

    public static void SetTag(TagManager tags, string tag, bool on)
    {
        if (on)
            tags.Tags.Add(tag);
        else
            tags.Tags.Remove(tag);
    }

    public static bool IsDroneHub(int furnitureConfigId) =>
        GameNow.Config?._Config_Furniture_Dict is { } rows && rows.TryGetValue(furnitureConfigId, out var row) && row.DroneHub;

    public static Furniture? GetDockHub(Furniture drone) => TripOf(drone) is { HubId: not 0 } trip ? GameNow.Furniture(trip.HubId) : null;

    /// <summary>A drone comes home: its cargo is unloaded and its retrieve opens. A charity trip just ends.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SettleDroneReturn(Furniture drone, DroneTripComponent trip)
    {
        var world = GameNow.World;
        if (IsLocked || !trip.IsBusy() || trip.Returned || world?._ItemManager is not { } items)
            return;
        if (trip.IsCharity || string.IsNullOrEmpty(trip.CargoJson))
        {
            trip.ResetTrip();
            return;
        }
        trip.Returned = true;
        var hub = GetDockHub(drone);
        using var cargo = JsonDocument.Parse(trip.CargoJson);
        foreach (var entry in cargo.RootElement.EnumerateArray())
        {
            var configId = entry.GetProperty("item").GetInt32();
            var limit = System.Math.Max(1, GameNow.Config?.Row(configId)?.StackLimit ?? 1);
            for (var left = entry.GetProperty("count").GetInt32(); left > 0; left -= limit)
            {
                var stack = items.NewItem(configId, System.Math.Min(limit, left));
                if ((hub is null || items.Put(stack, hub.InstanceId, whole: true, merge: false) == 0)
                    && items.Put(stack, drone.InstanceId, whole: true, merge: false) == 0)
                    world._DropItemManager?.Drop(stack, items.NewId());
            }
        }
    }
}

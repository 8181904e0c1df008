// Stand-in for the game: the logic world of one home and its small managers (GameCore.HotUpdate.Battle.Logic).
// It holds plain state that the managers change and a test can read back.
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using Il2Cpp = Il2CppSystem.Collections.Generic;

namespace GameCore.HotUpdate.Battle.Logic;

public sealed class BattleLogicWorld : BaseSingleton<BattleLogicWorld>
{
    public ItemManager? _ItemManager;
    public AgentManager? _AgentManager;
    public GameTimeManager? _GameTimeManager;
    public DropItemManager? _DropItemManager;
    public StrangerTradeActiveManager? _StrangerTradeActiveManager;
    public TagManager? _TagManager;
    public PhoneSMSManager? _PhoneSMSManager;
    public DynamicEventManager? _DynamicEventManager;
    public FoodPollutionManager? _FoodPollutionManager;

    /// <summary>Whether the player is away in an exploration instance.</summary>
    public bool IsExploring { get; set; }

    /// <summary>What the neighbour wishes for, shown when the basket is opened; null for no wish.</summary>
    public ReduxUI.NeighborWishSnapshot? NeighborWish { get; set; }
}

public sealed class GameTimeManager : Il2CppObjectBase
{
    public float TotalSeconds { get; set; }

    public WorldStateType WorldStateType { get; set; }

    public float GetTotalSeconds() => TotalSeconds;
}

public class BaseAgent : Il2CppObjectBase
{
    public long InstanceId { get; set; }

    public long ShowInstanceId { get; set; }

    /// <summary>The components the agent carries.</summary>
    public List<Il2CppObjectBase> Components { get; } = new();
}

public sealed class Furniture : BaseAgent
{
    public int AgentConfigId { get; set; }

    // What the home file says of this furniture besides its config.
    public bool IsFridge { get; set; }
    public bool IsCabinet { get; set; }
    public bool IsExcludedFromCostPool { get; set; }

    /// <summary>"cooking", "compost", "synthetic", "locked" or "hotpot" for a bag with its own rules.</summary>
    public string? OwnRules { get; set; }

    /// <summary>The clock in hours.</summary>
    public static float GetCompressorNowHours() => GameNow.NowHours;
}

public sealed class AgentManager : Il2CppObjectBase
{
    public BaseAgent? LeadingRole { get; set; }

    public int HomeMapId { get; set; } = 1;

    /// <summary>The home's furniture with a bag, in home file order.</summary>
    public List<Furniture> Furnitures { get; } = new();

    public BaseAgent? GetLeadingRole() => LeadingRole;

    public int GetHomeMapId() => HomeMapId;

    public Il2Cpp.List<Furniture>? GetFurnituresWithBag(int mapId, bool withPlayer, bool withPet, bool excludeInRv)
    {
        var found = new Il2Cpp.List<Furniture>();
        if (mapId == HomeMapId)
            foreach (var furniture in Furnitures)
                found.Add(furniture);
        return found;
    }

    public BaseAgent? GetAgent(long instanceId) =>
        LeadingRole is { } role && role.InstanceId == instanceId ? role : FurnitureOf(instanceId);

    public Furniture? FurnitureOf(long instanceId) => Furnitures.FirstOrDefault(furniture => furniture.InstanceId == instanceId);
}

public static class AgentTools
{
    public static T? GetAgentComponent<T>(BaseAgent agent) where T : Il2CppObjectBase =>
        agent?.Components.OfType<T>().FirstOrDefault();
}

/// <summary>One put rule of a storage: the items, subcategories or categories it asks for, at a level (lower is better).</summary>
public sealed class PutTag
{
    public int[] Items { get; set; } = [];
    public int[] SubCategories { get; set; } = [];
    public int[] Categories { get; set; } = [];
    public int Level { get; set; } = 1;

    /// <summary>How specifically this tag asks for the item: 3 by id, 2 by subcategory, 1 by category, 0 not at all.</summary>
    public int Specificity(Config_Item item) =>
        Items.Contains(item.ID) ? 3 : SubCategories.Contains(item.SubCategory) ? 2 : Categories.Contains(item.Category) ? 1 : 0;

    /// <summary>The most specific tag asking for the item, the lowest level among equals.</summary>
    public static bool TryRank(IEnumerable<PutTag> tags, Config_Item item, out int level, out int specificity)
    {
        var best = tags.Where(tag => tag.Specificity(item) > 0)
            .OrderByDescending(tag => tag.Specificity(item)).ThenBy(tag => tag.Level).FirstOrDefault();
        level = best?.Level ?? 0;
        specificity = best?.Specificity(item) ?? 0;
        return best is not null;
    }
}

public sealed class FurnitureTagComponent : Il2CppObjectBase
{
    public List<PutTag> Tags { get; } = new();

    public bool TryGetPutRank(int furnitureConfigId, Config_Item item, float daysLeft, out int level, out int specificity) =>
        PutTag.TryRank(Tags, item, out level, out specificity);
}

public sealed class MaterialRackComponent : Il2CppObjectBase
{
    public List<PutTag> Tags { get; } = new();

    public bool AllowRobotPut { get; set; } = true;

    public bool TryGetPutRank(int furnitureConfigId, Config_Item item, float daysLeft, out int level, out int specificity) =>
        PutTag.TryRank(Tags, item, out level, out specificity);

    public bool GetAllowRobotPut() => AllowRobotPut;
}

public sealed class FoodPollutionManager : Il2CppObjectBase
{
    /// <summary>Mouldy cells by bag owner.</summary>
    public Dictionary<long, Il2Cpp.HashSet<Vector2Int>> Cells { get; } = new();

    public Il2Cpp.IReadOnlyCollection<Vector2Int>? GetPollutedCells(long ownerId) =>
        Cells.TryGetValue(ownerId, out var cells) ? cells : null;
}

public sealed class TagManager : Il2CppObjectBase
{
    public HashSet<string> Tags { get; } = new();
}

public sealed class PhoneSMSManager : Il2CppObjectBase
{
    /// <summary>The roster cue is drawn by the game; nothing to do here.</summary>
    public void TryRestoreRosterCue(Furniture drone)
    {
    }
}

public sealed class DynamicEventManager : Il2CppObjectBase
{
    /// <summary>Every action reported as completed, oldest first.</summary>
    public List<int> CompletedActions { get; } = new();

    public void OnActionCompleted(int actionId) => CompletedActions.Add(actionId);
}

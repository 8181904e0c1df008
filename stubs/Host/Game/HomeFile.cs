// Stand-in for the game: the shape of a home file (JSON, camelCase names), read by GameCore.Stand.Home.
// Times are game hours, the clock is in seconds, sizes and cells are [cols, rows] / [x, y].
using System.Collections.Generic;

namespace GameCore.Stand;

internal sealed class HomeFile
{
    public float ClockSeconds { get; set; }
    public bool Chinese { get; set; }
    public bool PrologueOver { get; set; } = true;
    public bool Exploring { get; set; }
    public List<ItemRowJson> Items { get; set; } = new();
    public List<FurnitureRowJson> Furniture { get; set; } = new();
    public List<RecipeJson> Recipes { get; set; } = new();
    public BagJson Player { get; set; } = new();
    public List<StorageJson> Storages { get; set; } = new();
    public BagJson? Drawer { get; set; }
    public NeighborJson? Neighbor { get; set; }

    /// <summary>Floor drops; a drop's id is the id it is picked up by.</summary>
    public List<StackJson> Floor { get; set; } = new();
}

internal sealed class ItemRowJson
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? NameZh { get; set; }
    public string? Icon { get; set; }
    public int Life { get; set; }
    public int Category { get; set; }
    public int SubCategory { get; set; }
    public int Stack { get; set; } = 1;
    public int[]? Size { get; set; }
    public int Trade { get; set; }
    public bool Cookable { get; set; }
    public bool Plant { get; set; }
    public bool Shreddable { get; set; }
    public bool Brew { get; set; }
    public bool CompressProduct { get; set; }
    public bool CompressBanned { get; set; }
    public bool BasketForbid { get; set; }
    public bool LiveMouse { get; set; }
}

internal sealed class FurnitureRowJson
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? NameZh { get; set; }
    public bool MaterialRack { get; set; }
    public bool DroneHub { get; set; }
}

internal sealed class RecipeJson
{
    public int Id { get; set; }
    public bool Usable { get; set; } = true;
    public int[] Materials { get; set; } = [];
}

internal class BagJson
{
    public long Id { get; set; }
    public int[] Size { get; set; } = [4, 4];
    public List<StackJson> Items { get; set; } = new();

    /// <summary>Mouldy cells of this bag.</summary>
    public int[][]? Mould { get; set; }
}

internal sealed class StorageJson : BagJson
{
    /// <summary>The furniture config id.</summary>
    public int Config { get; set; }

    /// <summary>Shown by the game as a fridge tab at food stations and in drone trade.</summary>
    public bool Fridge { get; set; }

    /// <summary>Shown by the game as a tool cabinet tab at the workbench, shredder, press and drone trade.</summary>
    public bool Cabinet { get; set; }

    public List<TagJson>? Tags { get; set; }
    public bool RobotPut { get; set; } = true;

    /// <summary>"cooking", "compost", "synthetic", "locked" or "hotpot".</summary>
    public string? OwnRules { get; set; }

    public bool Excluded { get; set; }

    /// <summary>For a drone: the hub it docks at.</summary>
    public long? Hub { get; set; }

    /// <summary>For a drone: its trip.</summary>
    public TripJson? Trip { get; set; }
}

internal sealed class TagJson
{
    public int[]? Items { get; set; }
    public int[]? SubCategories { get; set; }
    public int[]? Categories { get; set; }
    public int Level { get; set; } = 1;
}

internal sealed class StackJson
{
    public long? Id { get; set; }
    public int Item { get; set; }
    public int Count { get; set; } = 1;

    /// <summary>The top-left cell; the first free cell when left out.</summary>
    public int[]? At { get; set; }

    /// <summary>The hour the clock started; now when left out.</summary>
    public int? Start { get; set; }

    /// <summary>Hours of shelf life from Start; the item's life when left out.</summary>
    public int? Left { get; set; }

    public float Scale { get; set; } = 1f;
    public bool Polluted { get; set; }

    /// <summary>On the floor: wave loot, which is not picked up.</summary>
    public bool Wave { get; set; }
}

internal sealed class TripJson
{
    public bool Busy { get; set; } = true;
    public bool Charity { get; set; }
    public int Type { get; set; }
    public long HubLogId { get; set; }
    public List<StackJson> Cargo { get; set; } = new();
}

internal sealed class NeighborJson
{
    public int BasketConfigId { get; set; }
    public WishJson? Wish { get; set; }
}

internal sealed class WishJson
{
    public bool Active { get; set; }
    public bool WishPending { get; set; }
    public bool BasketAway { get; set; }
    public bool Dying { get; set; }
    public bool CrisisActive { get; set; }
    public int[] WishCats { get; set; } = [];
    public int CrisisCat { get; set; }
}

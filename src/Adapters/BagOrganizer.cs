/*
 * Runs at most one queued organize request per frame for an open bag screen. It first checks the
 * game singletons and refuses bags that have their own placement rules or whose grid differs from
 * the screen's. It then reads the bag's mould cells and stops if they cannot be read. With merging
 * on, stackable foods are merged through StackMerge and written through GameStackCounts; then the
 * whole bag is read, planned by Organizer over a BagSpace and written with SetBagPosSafe. A failed
 * move is undone through the same writes, the screens are redrawn with SyncBothBags, and repeated
 * outcomes are logged once through sets kept for the organizer's life.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using StorageHub.Core;
using UnityEngine;
using ItemDataList = Il2CppSystem.Collections.Generic.List<GameCore.HotUpdate.Battle.Logic.ItemData>;

namespace StorageHub.Adapters;

/// <summary>
/// Puts a bag's items back into rows and columns when the bag screen asks for
/// it, optionally stacking identical foods first. This file only reads and
/// writes through the game's own methods.
/// </summary>
internal sealed class BagOrganizer
{
    /// <summary>The game clock counts seconds; the merge works in hours.</summary>
    private const float SecondsPerHour = 3600f;
    /// <summary>
    /// Hands out the next due request or null; Update calls it once per frame, so at most one bag
    /// is handled each frame.
    /// </summary>
    private readonly Func<OrganizeRequest?> _takeDue;
    private readonly Action<string> _log;
    /// <summary>
    /// Off until Use turns it on; Organize reads it to decide whether MergeStacks runs at all.
    /// </summary>
    private bool _mergeStacks;

    /// <summary>Bags already reported, so a refusal is logged once.</summary>
    private readonly HashSet<string> _reported = new();

    /// <summary>Items already reported as kept apart, so the note is logged once.</summary>
    private readonly HashSet<int> _keptApartLogged = new();
    /// <summary>
    /// The packing settings used until Use supplies the ones the screen was showing.
    /// </summary>
    private PackOptions _options = new(2, true);

    /// <summary>The queue the bag screen fills, and the writer it logs through.</summary>
    public BagOrganizer(Func<OrganizeRequest?> takeDue, Action<string> log)
    {
        _takeDue = takeDue;
        _log = log;
    }

    /// <summary>Takes the settings the screen was showing and whether to stack identical foods.</summary>
    public void Use(PackOptions options, bool mergeStacks)
    {
        _options = options;
        _mergeStacks = mergeStacks;
    }

    /// <summary>Called once per frame: does the job the screen asked for, if there is one.</summary>
    public void Update()
    {
        // The request is taken before the game is checked, so on a frame where the world, item
        // manager or config is not available the request is dropped rather than kept for later.
        OrganizeRequest? request = _takeDue();
        if (request == null)
        {
            return;
        }

        BattleLogicWorld? world = GameSingleton.Existing<BattleLogicWorld>();
        ItemManager? items = world?._ItemManager;
        ConfigManager? config = GameSingleton.Existing<ConfigManager>();
        if (world == null || items == null || config == null)
        {
            return;
        }

        // A refused bag is logged once per bag and reason, so asking again on later frames writes
        // nothing new.
        string? why = WhyLeaveAlone(items, request);
        if (why != null)
        {
            ReportOnce(request.OwnerId, "left as it is: " + why);
            return;
        }

        Organize(world, items, config, request);
    }

    private void Organize(
        BattleLogicWorld world, ItemManager items, ConfigManager config, OrganizeRequest request)
    {
        // When the bag's mould cells cannot be read there is no safe layout, so
        // there is nothing to do and nothing is put anywhere.
        IReadOnlyCollection<Cell>? mold = ReadMold(world, request);
        if (mold is null)
        {
            return;
        }

        // Stacking runs first so the rearranging below lays out what is actually
        // left in the bag. When the rearranging does not redraw, a merge that
        // wrote something still forces the screen to redraw, because what it
        // wrote is no longer what the open screen shows.
        bool merged = _mergeStacks && MergeStacks(world, items, config, request, mold);
        // The layout runs on its own line, so it always runs, whether merging was off, wrote
        // nothing or failed.
        bool sorted = Rearrange(items, config, request, mold);
        if (merged && !sorted)
        {
            // Apply already redraws after a move, so this covers only the case where stacking
            // wrote and the layout left the bag as it was.
            Redraw(items, request);
        }
    }

    private bool Rearrange(ItemManager items, ConfigManager config, OrganizeRequest request, IReadOnlyCollection<Cell> mold)
    {
        // The whole bag or none of it: a layout that holds only some of the items would leave the
        // rest lying over the bag, so an item the game will not read back is left as it is.
        List<Held>? bag = ReadBag(items, config, request.OwnerId);
        if (bag == null)
        {
            return false;
        }

        // The same space is handed to Apply, so a put-back plans against the same grid and mould
        // cells as the layout did.
        BagSpace space = new(request.ShownGrid, mold);
        // The planner sees only the plain forms, in the bag's read order; the Held list keeps the
        // game's ItemData beside each one so the plan can be written back.
        OrganizePlan plan = Organizer.Plan(space, bag.Select(held => held.Placed).ToList(), _options);

        if (plan is OrganizePlan.Move move)
        {
            Apply(items, request, space, bag, move);
            return true;
        }

        // NoRoom is the only refusal that is reported; any other plan that is not a Move means
        // there is nothing to write and no redraw follows.
        if (plan is OrganizePlan.NoRoom)
        {
            ReportOnce(request.OwnerId, "left as it is: no layout holds every item");
            return false;
        }

        return false;
    }

    /// <summary>
    /// Adds the stackable foods of one bag together, skipping items on offer.
    /// <para>Returns whether it wrote anything, so a redraw is forced when the grid
    /// then does nothing.</para>
    /// </summary>
    private bool MergeStacks(
        BattleLogicWorld world, ItemManager items, ConfigManager config, OrganizeRequest request,
        IReadOnlyCollection<Cell> mold)
    {
        // Before the prologue is over nothing is merged, and returning false leaves the layout
        // alone to decide whether to redraw.
        if (!GamePhase.IsPastPrologue(world))
        {
            return false;
        }

        // A game read or a write that fails is caught here, so the rearranging the
        // screen asked for still proceeds, and what went wrong is logged once
        // rather than every frame.
        try
        {
            List<MergeStack>? stacks = ReadStacks(items, config, request, mold);
            if (stacks == null)
            {
                return false;
            }

            // The game time in hours, or null when there is no time manager, is what the merge
            // compares freshness against.
            IReadOnlyList<MergeStep> steps = StackMerge.Plan(stacks, NowHours(world));
            LogKeptApart(config, StackMerge.WhyKeptApart(stacks, steps));
            // Kept-apart items are logged before this check, so a bag with nothing to merge still
            // explains why.
            if (steps.Count == 0)
            {
                return false;
            }

            MergeReport report = StackMerge.Run(steps, new GameStackCounts(items, request.OwnerId));
            // A clean merge is logged every time because each one changes the bag; a failure goes
            // through ReportOnce so the same failure is not repeated every frame.
            if (report.Failure == null)
            {
                _log($"organize, bag {request.OwnerId}: {StackMerge.Describe(report)}");
            }
            else
            {
                ReportOnce(request.OwnerId, StackMerge.Describe(report));
            }

            // A run that failed part-way still returns true when it wrote something, so the screen
            // is redrawn.
            return report.WroteAnything;
        }
        catch (Exception exception)
        {
            ReportOnce(request.OwnerId, "merging stacks failed: " + exception.Message);
            // True forces a redraw, because the exception may have come after a write.
            return true;
        }
    }

    /// <summary>
    /// Says once which items could not be stacked and why, so a stack that does
    /// not grow is explained rather than silent.
    /// </summary>
    /// <param name="config">Names the foods in the note.</param>
    /// <param name="reasons">Items that could have stacked and did not, and why.</param>
    private void LogKeptApart(ConfigManager config, IReadOnlyList<(int ItemId, string Why)> reasons)
    {
        foreach ((int itemId, string why) in reasons)
        {
            // Keyed only by the id, for all bags and the organizer's whole life, so the same id is
            // never explained twice.
            if (_keptApartLogged.Add(itemId))
            {
                // A missing config row leaves the name blank in the note rather than failing.
                _log($"organize, item {itemId} ({GameStorages.ItemRow(config, itemId)?.ItemName}): {why}");
            }
        }
    }

    /// <summary>The stackable foods this bag holds that the screen shows, in the merge's plain form.</summary>
    private static List<MergeStack>? ReadStacks(
        ItemManager items, ConfigManager config, OrganizeRequest request, IReadOnlyCollection<Cell> mold)
    {
        ItemDataList? list = items.GetItemDataList(request.OwnerId);
        if (list == null)
        {
            return null;
        }

        // Whether an item lies on a mould cell is passed to the merge with it.
        HashSet<Cell> moldy = new(mold);
        List<MergeStack> stacks = new();
        for (int i = 0; i < list.Count; i++)
        {
            ItemData? data = list[i];
            // One unreadable entry abandons the whole read, so the merge never works from a
            // partial view of the bag.
            if (data == null)
            {
                return null;
            }

            Config_Item? row = GameStorages.ItemRow(config, data.ItemConfigId);
            Vector2Int size = data.ItemSize;
            // BagPos is the corner that Holds and Covers count the item's width and height from.
            Cell at = new(data.BagPos.x, data.BagPos.y);

            // No config row means the item cannot be merged into with confidence, so it is left alone.
            if (row == null || !request.ShownGrid.Holds(at, size.x, size.y)
                              || request.IsOnOffer(data.InstanceId))
            {
                // Items partly outside the shown grid and items on offer are skipped as well, so
                // the merge touches only what the screen shows.
                continue;
            }

            StackFreshness freshness = new(
                data.StartTime, data.TimeLeft, data.TimeLeftFrac, data.TimeScale,
                data.UseTimes, data.MaxUseTimes);
            // The never-spoils flag comes from the config row's Life and goes both into the key
            // and into the stack on its own.
            bool neverSpoils = MergeRule.IsNeverSpoiling(row.Life);
            stacks.Add(new MergeStack(
                data.InstanceId, data.ItemConfigId, data.ItemCount, row.StackLimit,
                freshness, Traits(data).Key(neverSpoils), neverSpoils,
                Covers(moldy, at, size.x, size.y)));
        }

        return stacks;
    }

    /// <summary>
    /// Everything about the item that is not its config row, read off the item
    /// itself: pollution, origin, packaging, burn value, weight and effects.
    /// </summary>
    private static ItemTraits Traits(ItemData data)
    {
        return new ItemTraits(
            data.Polluted,
            data.IsMapPreset,
            data.NoPackage,
            data.InstanceBurnValue,
            data.InstanceWeight,
            Floats(data.InstanceVD),
            Floats(data.InstanceEffectEnd));
    }

    /// <summary>A float array as part of a key, written with round-trip precision.</summary>
    private static string? Floats(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>? values)
    {
        if (values is null)
        {
            // A missing array gets its own marker, so it never makes the same key as an array with
            // no values.
            return "-";
        }

        string[] parts = new string[values.Length];
        for (int i = 0; i < values.Length; i++)
        {
            // "R" with the invariant culture writes each float so it parses back to the same value
            // and never uses a comma as decimal mark, which would clash with the joining commas.
            parts[i] = values[i].ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }

        return string.Join(",", parts);
    }

    /// <summary>
    /// True when any cell of the width-by-height rectangle starting at the given cell is mouldy; an
    /// item at 1,0 of size 2x2 checks 1,0, 2,0, 1,1 and 2,1.
    /// </summary>
    private static bool Covers(HashSet<Cell> mold, Cell at, int width, int height)
    {
        for (int y = at.Y; y < at.Y + height; y++)
        {
            for (int x = at.X; x < at.X + width; x++)
            {
                if (mold.Contains(new Cell(x, y)))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Game seconds divided by 3600, so 7200 seconds become 2 hours; null when the world has no
    /// time manager.
    /// </summary>
    private static float? NowHours(BattleLogicWorld world)
    {
        GameTimeManager? time = world._GameTimeManager;
        return time is null ? null : time.GetTotalSeconds() / SecondsPerHour;
    }

    /// <summary>
    /// What about this bag means leaving it alone, as a sentence for the log, or null when it may be organized.
    /// </summary>
    private static string? WhyLeaveAlone(ItemManager items, OrganizeRequest request)
    {
        // Bags that place items by their own rules would overwrite a hand-made order.
        if (HasOwnRules(items, request.OwnerId))
        {
            return "it places items by its own rules (rack, cooking, compost, hot pot, synthetic or locked)";
        }

        // When the grid the screen shows is not the grid the bag has, a layout would land on the wrong cells.
        Vector2Int size = items.GetOwnerBagSize(request.OwnerId);
        GridSize shown = request.ShownGrid;
        // A zero or negative screen size is refused too; a 4x3 screen over a 4x4 bag logs "the
        // screen shows a 4x3 grid but the bag is 4x4".
        if (shown.Cols <= 0 || shown.Rows <= 0 || size.x != shown.Cols || size.y != shown.Rows)
        {
            return $"the screen shows a {shown.Cols}x{shown.Rows} grid but the bag is {size.x}x{size.y}";
        }

        return null;
    }

    /// <summary>
    /// True when any one of the game's checks marks the owner as a cooking, compost, material rack,
    /// synthetic, locked or hot pot bag.
    /// </summary>
    private static bool HasOwnRules(ItemManager items, long ownerId) =>
        items.IsCookingFurnitureBag(ownerId)
        || items.IsInCompostBin(ownerId)
        || ItemManager.IsMaterialRackOwner(ownerId)
        || ItemManager.IsSyntheticBagOwner(ownerId)
        || ItemManager.IsLockedBagOwner(ownerId)
        || ItemManager.IsHotPotWorkbench(ownerId);

    /// <summary>
    /// Which cells of this bag grow mould, within the grid the screen shows.
    /// Null stops the whole job, because an empty read would mean "no mould"
    /// while the real grid may have some.
    /// </summary>
    private IReadOnlyCollection<Cell>? ReadMold(BattleLogicWorld world, OrganizeRequest request)
    {
        // Any exception while reading becomes a refusal that stops the job, the same as the other
        // unreadable cases.
        try
        {
            FoodPollutionManager? pollution = world._FoodPollutionManager;
            if (pollution is null)
            {
                return LeftAloneForMold(request, "the mold manager is missing");
            }

            Il2CppSystem.Collections.Generic.IReadOnlyCollection<Vector2Int>? cells =
                pollution.GetPollutedCells(request.OwnerId);
            if (cells is null)
            {
                // A null collection from the game is taken as a bag with no mould cells, and the
                // job goes on.
                return Array.Empty<Cell>();
            }

            // Only the game's HashSet form is accepted; any other collection type stops the job.
            Il2CppSystem.Collections.Generic.HashSet<Vector2Int>? set = cells.TryCast<Il2CppSystem.Collections.Generic.HashSet<Vector2Int>>();
            if (set is null)
            {
                return LeftAloneForMold(request, "the game returned them in a form this version cannot read");
            }

            return MoldInGrid(set, request.ShownGrid);
        }
        catch (Exception exception)
        {
            return LeftAloneForMold(request, "reading them failed: " + exception.Message);
        }
    }

    /// <summary>
    /// Walks every cell of the shown grid and keeps those in the game's set, so mould outside the
    /// grid is dropped; a 3x2 grid asks about six cells.
    /// </summary>
    private static List<Cell> MoldInGrid(Il2CppSystem.Collections.Generic.HashSet<Vector2Int> cells, GridSize grid)
    {
        List<Cell> mold = new();
        for (int y = 0; y < grid.Rows; y++)
        {
            for (int x = 0; x < grid.Cols; x++)
            {
                if (cells.Contains(new Vector2Int(x, y)))
                {
                    mold.Add(new Cell(x, y));
                }
            }
        }

        return mold;
    }

    /// <summary>
    /// Always returns null, so a caller can return its result directly to stop the job after the
    /// refusal is logged.
    /// </summary>
    private IReadOnlyCollection<Cell>? LeftAloneForMold(OrganizeRequest request, string why)
    {
        ReportOnce(request.OwnerId, "left as it is: its mold cells are unknown, " + why);
        return null;
    }

    /// <summary>
    /// What is in the bag, as a pairing of the data to rewrite and the plain form the planner reads.
    /// <para>Null unless every item could be read, because a layout that drops an unreadable item's cells would leave that item lying on top of another once it is moved.</para>
    /// </summary>
    private static List<Held>? ReadBag(ItemManager items, ConfigManager config, long ownerId)
    {
        ItemDataList? list = items.GetItemDataList(ownerId);
        if (list == null)
        {
            return null;
        }

        List<Held> held = new();
        for (int i = 0; i < list.Count; i++)
        {
            ItemData? data = list[i];
            if (data == null)
            {
                // A null entry makes the whole bag unreadable, under the all-or-nothing rule
                // above.
                return null;
            }

            Vector2Int size = data.ItemSize;
            Vector2Int at = data.BagPos;

            // The row's category is what the packing options sort by.
            int category = GameStorages.ItemRow(config, data.ItemConfigId)?.Category ?? 0;

            // Each Held pairs the live ItemData, which the writes go through, with the planner's
            // plain copy of size, ids, category and cell.
            held.Add(new Held(
                data,
                new BagItem(new PackItem(data.InstanceId, size.x, size.y, data.ItemConfigId, category), new Cell(at.x, at.y))));
        }

        return held;
    }

    private void Apply(
        ItemManager items, OrganizeRequest request, BagSpace space,
        IReadOnlyList<Held> bag, OrganizePlan.Move move)
    {
        // Planned positions are written item by item, so a failure part-way leaves some items
        // already moved.
        string? moveFailure = MoveAll(items, bag, move.Positions, space.Grid);
        if (moveFailure == null)
        {
            _log($"organized bag {request.OwnerId} ({request.Reason}, {move.Style} layout, {bag.Count} items)");
        }
        else
        {
            // A move that failed part-way is undone: the items go back to where they were, through the same calls.
            ReportOnce(request.OwnerId, moveFailure + "; " + PutBack(items, request, space, bag));
        }

        // The redraw follows both a success and a put-back, because either way items were written.
        Redraw(items, request);
    }

    /// <summary>
    /// Puts the items back where they were after a failed layout, and reports
    /// what became of each item that was saved off the grid.
    /// </summary>
    private string? PutBack(
        ItemManager items, OrganizeRequest request, BagSpace space, IReadOnlyList<Held> bag)
    {
        // Each item's wanted cell is where it was read before the layout.
        IReadOnlyList<BagItem> wanted = bag.Select(held => held.Placed).ToList();
        // Organizer.PutBack works out, from the original cells and the cells the game reports now,
        // which writes undo the layout; only those are written.
        IReadOnlyDictionary<long, Cell> writes = Organizer.PutBack(space, wanted, ReadPositions(bag));
        string? failure = MoveAll(items, bag, writes, space.Grid);

        // Items whose original cell lay outside the grid get their own log line explaining what
        // became of them.
        foreach (BagItem placed in wanted.Where(placed => !space.Grid.Holds(placed.At, placed.Item.W, placed.Item.H)))
        {
            ReportOnce(request.OwnerId, WhatBecameOf(placed, writes));
        }

        // Always returns a sentence, which Apply joins after the move failure in one log line.
        return failure == null ? "every item saved on the grid was put back" : "putting the items back also failed: " + failure;
    }

    /// <summary>
    /// What happened to an item that was saved off the grid, as a phrase for the log
    /// naming the item and the cell.
    /// </summary>
    private static string WhatBecameOf(BagItem placed, IReadOnlyDictionary<long, Cell> writes)
    {
        long id = placed.Item.Id;
        string opening = $"item {id} was saved off the grid at {placed.At.X},{placed.At.Y}";
        // The log wording tells three cases apart: no write at all, a write back to the original
        // cell, and a write to a different cell.
        if (!writes.TryGetValue(id, out Cell at))
        {
            return opening + ", so it was left where it is rather than written back there";
        }

        return at == placed.At
            ? opening + " and no cell was free, so it was handed back to the game, which repairs such a cell by its own rules"
            : opening + $", so it was moved to {at.X},{at.Y} out of another item's way"
              + " rather than written back there";
    }

    /// <summary>The cells the game puts each item on now.</summary>
    private static Dictionary<long, Cell> ReadPositions(IReadOnlyList<Held> bag)
    {
        Dictionary<long, Cell> positions = new();
        foreach (Held held in bag)
        {
            // A read that throws drops only that item, so Organizer.PutBack still gets positions
            // for the rest.
            try
            {
                Vector2Int at = held.Data.BagPos;
                positions[held.Placed.Item.Id] = new Cell(at.x, at.y);
            }
            catch (Exception)
            {
                // An item whose position cannot be read is left out.
            }
        }

        return positions;
    }

    /// <summary>
    /// Writes every planned cell, then confirms each result for the items that
    /// land inside the grid.
    /// <para>Null on success, or a sentence for the log.</para>
    /// </summary>
    private static string? MoveAll(
        ItemManager items, IReadOnlyList<Held> bag, IReadOnlyDictionary<long, Cell> positions, GridSize grid)
    {
        // Items with no planned cell are never written and never checked.
        List<Held> planned = bag.Where(held => positions.ContainsKey(held.Placed.Item.Id)).ToList();

        try
        {
            foreach (Held held in planned)
            {
                Cell at = positions[held.Placed.Item.Id];
                // The first refusal stops the writes, so items later in the list stay where they
                // were, and the caller then puts back.
                if (!items.SetBagPosSafe(held.Data, new Vector2Int(at.X, at.Y), false))
                {
                    return $"the game refused to move item {held.Placed.Item.Id} to {at.X},{at.Y}";
                }
            }

            // Positions are confirmed only after every write, so each item is checked where it
            // ended up once all the moves are done.
            foreach (Held held in planned)
            {
                PackItem placed = held.Placed.Item;
                Cell cell = positions[placed.Id];

                // A planned cell outside the grid is written, but its final cell is not compared.
                if (!grid.Holds(cell, placed.W, placed.H))
                {
                    continue;
                }

                Vector2Int final = held.Data.BagPos;
                if (final.x != cell.X || final.y != cell.Y)
                {
                    return $"item {placed.Id} is at {final.x},{final.y} instead of {cell.X},{cell.Y}";
                }
            }

            return null;
        }
        catch (Exception exception)
        {
            // Any exception during the writes or the checks becomes a log sentence, so Apply still
            // puts back and redraws.
            return "moving items failed: " + exception.Message;
        }
    }

    /// <summary>
    /// Makes both open screens show what was just written. A failed redraw never
    /// unwrites the items, so it is reported and the write stands.
    /// </summary>
    private void Redraw(ItemManager items, OrganizeRequest request)
    {
        try
        {
            // Syncs both the partner's bag and the owner's bag, so both open screens redraw.
            items.SyncBothBags(request.PartnerId, request.OwnerId);
        }
        catch (Exception exception)
        {
            ReportOnce(request.OwnerId, "redrawing the bag screen failed: " + exception.Message);
        }
    }

    /// <summary>
    /// Reports an outcome once per bag, so a refusal that repeats every second
    /// does not fill the log. Keyed by the bag too, so a later success is never
    /// swallowed by an earlier message.
    /// </summary>
    private void ReportOnce(long ownerId, string message)
    {
        // The key joins bag id and message, such as "12: left as it is: …", so the same text for
        // another bag is still logged.
        if (_reported.Add($"{ownerId}: {message}"))
        {
            _log($"organize, bag {ownerId}: {message}");
        }
    }

    /// <summary>An item of the bag, as the game sees it and as the planner sees it, read in one pass.</summary>
    private readonly record struct Held(ItemData Data, BagItem Placed);
}

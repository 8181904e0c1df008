/*
 * Searches for layouts that fit every item into a bag grid, yielding each as a map from item id to
 * the cell it starts at. Items above SmallMaxArea go first, in each distinct big-item order,
 * leaning bottom-right. Each big layout that fits is then copied and tried with every distinct
 * small-item order and lean. ContactGrid holds taken cells and their owning items, and puts each
 * item at the free spot with the most touching sides, then the most same-kind neighbours. An order
 * that leaves any item without a spot is dropped, and layouts are produced lazily as the caller
 * enumerates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace StorageHub.Core;

/// <summary>
/// Which corner an item is drawn to when spots tie: the scan order that breaks the tie.
/// </summary>
internal enum Lean
{
    BottomRight,
    TopLeftByRow,
    TopLeftByColumn,
}

/// <summary>
/// Places each item beside the space and items already there when the whole set fits.
/// </summary>
internal static class ContactPacking
{
    private static readonly Lean[] SmallLeans = { Lean.TopLeftByRow, Lean.TopLeftByColumn, Lean.BottomRight };

    /// <summary>Yields every layout where the whole set fits, big items placed first.</summary>
    public static IEnumerable<IReadOnlyDictionary<long, Cell>> Layouts(
        BagSpace space,
        IReadOnlyList<PackItem> items,
        PackOptions options)
    {
        var big = items.Where(item => item.Area > options.SmallMaxArea).ToList();
        var small = items.Where(item => item.Area <= options.SmallMaxArea).ToList();
        var smallOrders = DistinctOrders(SmallOrders(small));
        // With no small items every lean would give the same big-only layout, so a single lean
        // yields it once.
        var leans = small.Count == 0 ? new[] { SmallLeans[0] } : SmallLeans;

        foreach (var bigOrder in DistinctOrders(BigOrders(big)))
        {
            // Each big order starts from a fresh grid; null means some big item found no free
            // spot.
            var withBig = Placed(new ContactGrid(space), bigOrder, Lean.BottomRight);
            if (withBig == null) continue;
            foreach (var smallOrder in smallOrders)
                foreach (var lean in leans)
                {
                    // Copying leaves the big layout untouched for the next attempt and gives each
                    // yielded layout its own Positions dictionary, so later attempts cannot change
                    // one already returned.
                    var layout = Placed(withBig.Copy(), smallOrder, lean);
                    if (layout != null) yield return layout.Positions;
                }
        }
    }

    /// <summary>Big items by area, by height, by width, then grouped by kind.</summary>
    private static IEnumerable<List<PackItem>> BigOrders(List<PackItem> big)
    {
        yield return big.OrderByDescending(item => item.Area).ThenBy(item => item.Id).ToList();
        yield return big.OrderByDescending(item => item.H).ThenByDescending(item => item.W).ThenBy(item => item.Id).ToList();
        yield return big.OrderByDescending(item => item.W).ThenByDescending(item => item.H).ThenBy(item => item.Id).ToList();
        yield return GroupedByKind(big);
    }

    private static IEnumerable<List<PackItem>> SmallOrders(List<PackItem> small)
    {
        yield return Packing.GameOrder(small);
        yield return GroupedByKind(small);
        yield return small.OrderByDescending(item => item.H).ThenByDescending(item => item.W).ThenBy(item => item.Id).ToList();
    }

    /// <summary>
    /// Kinds whose largest item is biggest come first, ties broken by ConfigId, and items within a
    /// kind by Id; e.g. kind A with areas 4 and 2 and kind B with area 6 gives B, then A's two
    /// items.
    /// </summary>
    private static List<PackItem> GroupedByKind(IEnumerable<PackItem> items) =>
        items.GroupBy(item => item.ConfigId)
            .OrderByDescending(kind => kind.Max(item => item.Area))
            .ThenBy(kind => kind.Key)
            .SelectMany(kind => kind.OrderBy(item => item.Id))
            .ToList();

    /// <summary>Not every order has to be tried once two are equal.</summary>
    private static List<List<PackItem>> DistinctOrders(IEnumerable<List<PackItem>> orders)
    {
        // If all big items share one size, the area, height and width orders are all by Id alone,
        // so only one of them is kept.
        var distinct = new List<List<PackItem>>();
        foreach (var order in orders)
            if (!distinct.Any(seen => seen.SequenceEqual(order))) distinct.Add(order);
        return distinct;
    }

    private static ContactGrid Placed(ContactGrid bag, List<PackItem> order, Lean lean)
    {
        // Mutates the given grid and stops at the first item with no spot, so the partial grid is
        // thrown away.
        foreach (var item in order)
            if (!bag.TryPlace(item, lean)) return null;
        return bag;
    }
}

internal sealed class ContactGrid
{
    /// <summary>
    /// Negative grid sizes become empty arrays; only blocked cells the grid holds are marked taken,
    /// and they get no owner.
    /// </summary>
    public ContactGrid(BagSpace space)
        : this(Math.Max(0, space.Grid.Cols), Math.Max(0, space.Grid.Rows))
    {
        foreach (var cell in space.Blocked)
            if (space.Grid.Holds(cell, 1, 1)) _taken[cell.X, cell.Y] = true;
    }

    private ContactGrid(int cols, int rows)
        : this(new bool[cols, rows], new PackItem[cols, rows], new Dictionary<long, Cell>())
    {
    }

    private ContactGrid(bool[,] taken, PackItem[,] owners, Dictionary<long, Cell> positions)
    {
        _cols = taken.GetLength(0);
        _rows = taken.GetLength(1);
        _taken = taken;
        _owners = owners;
        _positions = positions;
    }

    private readonly int _cols;
    private readonly int _rows;
    private readonly bool[,] _taken;
    private readonly PackItem[,] _owners;
    private readonly Dictionary<long, Cell> _positions;
    public IReadOnlyDictionary<long, Cell> Positions => _positions;
    public ContactGrid Copy() => new((bool[,])_taken.Clone(), (PackItem[,])_owners.Clone(), new Dictionary<long, Cell>(_positions));

    public bool TryPlace(PackItem item, Lean lean)
    {
        if (BestSpot(item, lean) is not { } cell) return false;
        // Owners are stored per cell so ContactAt can spot same-kind neighbours for later items.
        for (var x = cell.X; x < cell.X + item.W; x++)
            for (var y = cell.Y; y < cell.Y + item.H; y++)
            {
                _taken[x, y] = true;
                _owners[x, y] = item;
            }
        _positions[item.Id] = cell;
        return true;
    }

    private Cell? BestSpot(PackItem item, Lean lean)
    {
        // Last valid start positions: 5 columns and W 2 give lastLeft 3, so left runs 0 to 3; an
        // item larger than the grid makes these negative, no spot is tried and TryPlace returns
        // false.
        var lastLeft = _cols - item.W;
        var lastTop = _rows - item.H;
        Cell? best = null;
        // Starting below zero lets any free spot win, even one touching nothing.
        var bestContact = new Contact(-1, -1);

        void Consider(int left, int top)
        {
            if (!IsFree(left, top, item.W, item.H)) return;
            var contact = ContactAt(item, left, top);
            if (!contact.Beats(bestContact)) return;
            best = new Cell(left, top);
            bestContact = contact;
        }

        // A full tie keeps the earlier spot, so scan order breaks ties: BottomRight favours lower
        // rows then right columns, TopLeftByRow upper rows then left, TopLeftByColumn left columns
        // then upper rows.
        switch (lean)
        {
            case Lean.BottomRight:
                for (var top = lastTop; top >= 0; top--)
                    for (var left = lastLeft; left >= 0; left--) Consider(left, top);
                break;
            case Lean.TopLeftByRow:
                for (var top = 0; top <= lastTop; top++)
                    for (var left = 0; left <= lastLeft; left++) Consider(left, top);
                break;
            case Lean.TopLeftByColumn:
                for (var left = 0; left <= lastLeft; left++)
                    for (var top = 0; top <= lastTop; top++) Consider(left, top);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(lean), lean, "unknown lean");
        }

        return best;
    }

    private bool IsFree(int left, int top, int w, int h)
    {
        for (var x = left; x < left + w; x++)
            for (var y = top; y < top + h; y++)
                if (_taken[x, y]) return false;
        return true;
    }

    /// <summary>
    /// Walks the ring of cells just outside the item; off-grid cells and taken cells each add a
    /// side. E.g. a 2 by 1 item at (0,0) in an empty 5 by 5 grid has two cells above and one left
    /// off-grid, so Sides is 3.
    /// </summary>
    private Contact ContactAt(PackItem item, int left, int top)
    {
        var sides = 0;
        var sameKind = 0;

        void Count(int x, int y)
        {
            if (x < 0 || y < 0 || x >= _cols || y >= _rows) { sides++; return; }
            if (!_taken[x, y]) return;
            sides++;
            // Blocked cells are taken but have no owner, so the null check comes before reading
            // ConfigId.
            if (_owners[x, y]?.ConfigId == item.ConfigId) sameKind++;
        }

        for (var x = left; x < left + item.W; x++)
        {
            Count(x, top - 1);
            Count(x, top + item.H);
        }
        for (var y = top; y < top + item.H; y++)
        {
            Count(left - 1, y);
            Count(left + item.W, y);
        }

        return new Contact(sides, sameKind);
    }

    private readonly record struct Contact(int Sides, int SameKind)
    {
        // More touching sides wins; on a tie, more same-kind neighbours; a full tie keeps the earlier spot.
        public bool Beats(Contact other) => Sides > other.Sides || (Sides == other.Sides && SameKind > other.SameKind);
    }
}

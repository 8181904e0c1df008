/*
 * Rule tests for tidying a bag: every item placed off blocked cells, the style used, PutBack.
 */
using StorageHub.Core;
using Xunit;

namespace StorageHub.Tests.Rules;

public class OrganizerTests
{
    private static readonly Cell[] SomeBlocked = { new(0, 0), new(3, 2), new(5, 4) };

    /// <summary>A mixed bag: big and small items, several kinds, some sharing a kind.</summary>
    private static List<PackItem> Mixed() => new()
    {
        new(1, 2, 2, 10, 1), new(2, 1, 1, 11, 2), new(3, 1, 2, 11, 2), new(4, 3, 2, 12, 1),
        new(5, 1, 1, 13, 3), new(6, 2, 1, 11, 2), new(7, 1, 3, 14, 1), new(8, 1, 1, 13, 3),
        new(9, 2, 2, 10, 1),
    };

    /// <summary>The items on the grid's first cells, one row after another, as they might lie.</summary>
    private static List<BagItem> Lying(BagSpace space, IEnumerable<PackItem> items) =>
        items.Select((item, i) => new BagItem(item, new Cell(i % space.Grid.Cols, i / space.Grid.Cols))).ToList();

    /// <summary>Checks a layout on its own terms: every item, in the grid, off blocked cells, no overlap.</summary>
    private static void AssertPlacesEveryItem(BagSpace space, IReadOnlyList<PackItem> items, IReadOnlyDictionary<long, Cell> positions)
    {
        Assert.Equal(items.Select(item => item.Id).Order(), positions.Keys.Order());
        var used = new HashSet<Cell>(space.Blocked);
        foreach (var item in items)
        {
            var at = positions[item.Id];
            Assert.True(space.Grid.Holds(at, item.W, item.H), $"item {item.Id} at {at} leaves the grid");
            for (var dx = 0; dx < item.W; dx++)
                for (var dy = 0; dy < item.H; dy++)
                    Assert.True(used.Add(new Cell(at.X + dx, at.Y + dy)), $"item {item.Id} at {at} lands on a taken cell");
        }
    }

    [Theory]
    [InlineData(true, PackStyle.Compact)]
    [InlineData(false, PackStyle.GameOrder)]
    public void Plan_MovesEveryItemOffBlockedCellsInTheStyleAsked(bool smallCluster, PackStyle style)
    {
        var space = new BagSpace(new GridSize(6, 5), SomeBlocked);
        var items = Mixed();

        var plan = Organizer.Plan(space, Lying(space, items), new PackOptions(2, smallCluster));

        var move = Assert.IsType<OrganizePlan.Move>(plan);
        Assert.Equal(style, move.Style);
        AssertPlacesEveryItem(space, items, move.Positions);
    }

    [Fact]
    public void Plan_GameOrderFillsFromTopLeftLargestFirst()
    {
        var space = new BagSpace(new GridSize(4, 3), new[] { new Cell(0, 0) });
        var items = new List<PackItem> { new(1, 1, 1, 5, 0), new(2, 2, 2, 9, 0), new(3, 1, 1, 4, 0) };

        var move = Assert.IsType<OrganizePlan.Move>(Organizer.Plan(space, Lying(space, items), new PackOptions(SmallCluster: false)));

        Assert.Equal(new Dictionary<long, Cell> { [2] = new(1, 0), [3] = new(3, 0), [1] = new(0, 1) }, move.Positions);
    }

    [Fact]
    public void Plan_BagAlreadyInItsLayoutIsTidy()
    {
        var space = new BagSpace(new GridSize(6, 5), SomeBlocked);
        var items = Mixed();
        var options = new PackOptions();
        var move = Assert.IsType<OrganizePlan.Move>(Organizer.Plan(space, Lying(space, items), options));

        var tidy = Organizer.Plan(space, items.Select(item => new BagItem(item, move.Positions[item.Id])).ToList(), options);

        Assert.IsType<OrganizePlan.AlreadyTidy>(tidy);
    }

    [Theory]
    // Every 2x2 spot of a 3x3 bag needs its blocked centre.
    [InlineData(1, 1)]
    // An item wider than the bag.
    [InlineData(4, 1)]
    public void Plan_NoRoomWhenTheItemsCannotAllFit(int w, int h)
    {
        var space = new BagSpace(new GridSize(3, 3), new[] { new Cell(1, 1) });
        var items = new List<PackItem> { new(1, w, h, 1, 0), new(2, 2, 2, 2, 0), new(3, 1, 1, 3, 0) };

        Assert.IsType<OrganizePlan.NoRoom>(Organizer.Plan(space, Lying(space, items), new PackOptions()));
        Assert.IsType<OrganizePlan.NoRoom>(Organizer.Plan(space, Lying(space, items), new PackOptions(SmallCluster: false)));
    }

    [Fact]
    public void ContactPacking_EveryLayoutPlacesEveryItemOffBlockedCells()
    {
        var space = new BagSpace(new GridSize(6, 5), SomeBlocked);
        var items = Mixed();

        var layouts = ContactPacking.Layouts(space, items, new PackOptions()).ToList();

        Assert.NotEmpty(layouts);
        Assert.All(layouts, layout => AssertPlacesEveryItem(space, items, layout));
    }

    [Fact]
    public void Score_RanksStrandedCellsFirstSoAnItemGoesToACornerNotTheMiddle()
    {
        var space = BagSpace.Unblocked(new GridSize(3, 3));
        var items = new[] { new PackItem(1, 1, 1, 1, 0) };
        var options = new PackOptions();

        var corner = Packing.Score(space, items, new Dictionary<long, Cell> { [1] = new(0, 0) }, options);
        var middle = Packing.Score(space, items, new Dictionary<long, Cell> { [1] = new(1, 1) }, options);

        Assert.Equal(new LayoutScore(0, 4 + 6 + 6, 6, 1, 0), corner);
        Assert.Equal(new LayoutScore(8, 0, 3, 1, 0), middle);
        Assert.True(new LayoutScore(2, 0, 0, 9, 0).CompareTo(new LayoutScore(3, 99, 99, 0, 99)) > 0);
        var packed = Assert.IsType<PackResult.Fits>(Packing.Pack(space, items, options));
        Assert.Equal(corner, Packing.Score(space, items, packed.Positions, options));
    }

    [Fact]
    public void PutBack_KeepsSavedCellsAndResettlesWhatNoLongerFits()
    {
        var space = BagSpace.Unblocked(new GridSize(4, 3));
        var saved = new List<BagItem>
        {
            new(new PackItem(1, 2, 1, 1, 0), new Cell(0, 0)),
            // Saved off the grid and now on a free cell: stays where it is.
            new(new PackItem(2, 2, 1, 1, 0), new Cell(3, 0)),
            // Saved off the grid and now on item 1: the first free fit.
            new(new PackItem(3, 1, 1, 1, 0), new Cell(4, 0)),
            // Saved off the grid and no longer in the bag: its saved cell.
            new(new PackItem(4, 1, 1, 1, 0), new Cell(0, 3)),
            // Saved off the grid and off it now too: left alone.
            new(new PackItem(5, 1, 1, 1, 0), new Cell(9, 9)),
        };
        var now = new Dictionary<long, Cell> { [1] = new(2, 2), [2] = new(0, 2), [3] = new(1, 0), [5] = new(7, 7) };

        var placed = Organizer.PutBack(space, saved, now);

        Assert.Equal(new Dictionary<long, Cell> { [1] = new(0, 0), [3] = new(2, 0), [4] = new(0, 3) }, placed);
    }
}

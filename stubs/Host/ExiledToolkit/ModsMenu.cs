// Stand-in for the toolkit mod's Mods menu: rows other mods add, which a host lists and clicks.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ExiledToolkit;

/// <summary>A row in the Mods menu.</summary>
public sealed class ModsMenuEntry
{
    public ModsMenuEntry(string id, string label, Action onClick)
    {
        Id = id;
        Label = label;
        OnClick = onClick;
    }

    public string Id { get; }

    public string Label { get; }

    public Action OnClick { get; }

    public string? ChineseLabel { get; set; }

    /// <summary>The tooltip.</summary>
    public string? Title { get; set; }

    public string? ChineseTitle { get; set; }

    /// <summary>An SVG path.</summary>
    public string? Icon { get; set; }

    /// <summary>Rows are listed by Order, then by when they were added.</summary>
    public int Order { get; set; }

    /// <summary>The row shows on station screens too.</summary>
    public bool Stations { get; set; }

    /// <summary>Whether the row shows now; null means always.</summary>
    public Func<bool>? IsShown { get; set; }
}

public static class ModsMenu
{
    private static readonly List<ModsMenuEntry> Entries = new();

    /// <summary>Every row, in menu order, shown or not.</summary>
    public static IReadOnlyList<ModsMenuEntry> Rows => Entries.OrderBy(e => e.Order).ToList();

    /// <summary>Adds a row; a row with the same id is replaced.</summary>
    public static void Add(ModsMenuEntry entry)
    {
        int index = Entries.FindIndex(e => e.Id == entry.Id);
        if (index >= 0)
        {
            Entries[index] = entry;
        }
        else
        {
            Entries.Add(entry);
        }
    }

    /// <summary>Clicks the row with this id. False when there is none or it is hidden now.</summary>
    public static bool Click(string id)
    {
        ModsMenuEntry? entry = Entries.Find(e => e.Id == id);
        if (entry == null || entry.IsShown?.Invoke() == false)
        {
            return false;
        }
        entry.OnClick();
        return true;
    }
}

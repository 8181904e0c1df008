/*
 * Moves stacks by trying each step's targets through a caller-supplied callback, then turns the
 * count of moved and unplaced stacks into a message in Chinese or the other language.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace StorageHub.Core;

public sealed record MoveReport(int Moved, IReadOnlyList<ItemStack> Unplaced);

public static class MoveRunner
{
    public static MoveReport Run(IEnumerable<MoveStep> steps, Func<ItemStack, long, bool> tryMove)
    {
        var moved = 0;
        var unplaced = new List<ItemStack>();
        foreach (var step in steps)
        {
            // Any stops at the first target the callback accepts, so targets are tried in order
            // and a stack moves at most once.
            if (step.Targets.Any(target => tryMove(step.Stack, target)))
                moved++;
            else
                unplaced.Add(step.Stack);
        }

        return new MoveReport(moved, unplaced);
    }

    public static string Describe(MoveReport report, Inventory inventory)
    {
        var zh = inventory.IsChinese;
        if (report.Moved == 0 && report.Unplaced.Count == 0) return Texts.NothingToMove.Pick(zh);

        var movedPart = Texts.Moved.Say(zh, report.Moved);
        if (report.Unplaced.Count == 0) return movedPart;

        // Unplaced.Count counts stacks, while the names are made distinct and passed with a limit
        // of five.
        var names = report.Unplaced
            .Select(stack => inventory.ItemName(stack.ConfigId))
            .Distinct()
            .ToList();
        return Texts.Sentences(zh,
            movedPart,
            Texts.Nowhere.Say(zh, report.Unplaced.Count, Texts.List(zh, names, shown: 5)));
    }
}

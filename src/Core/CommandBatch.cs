/*
 * Drops repeated move commands from a batch, keeping the first of each and every non-move command
 * in the original order.
 */
using System.Collections.Generic;
using System.Linq;

namespace StorageHub.Core;

/// <summary>Keeps one batch from reusing the same move request twice.</summary>
public static class CommandBatch
{
    /// <summary>Keeps the first of each repeated move; other commands pass through.</summary>
    public static IReadOnlyList<PageCommand> WithoutRepeatedMoves(IEnumerable<PageCommand> commands)
    {
        var seenMoves = new HashSet<PageCommand>();
        // HashSet.Add returns false for a command equal to one already added, so later copies of a
        // move are filtered out.
        return commands.Where(command => !IsMove(command) || seenMoves.Add(command)).ToList();
    }

    private static bool IsMove(PageCommand command) => command is PageCommand.Take or PageCommand.TakeAll or PageCommand.PutAway or PageCommand.PutAwayBag or PageCommand.PutAwayFloor or PageCommand.KeepFill;
}

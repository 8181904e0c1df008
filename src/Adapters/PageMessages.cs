/*
 * Hooks the web view's message handler with a prefix that sorts incoming page messages. This mod's
 * commands are parsed into PageCommand values and queued, and everything else goes on to the game.
 * The mod polls HasQueued and takes commands with TryTake in arrival order. The queue is a
 * ConcurrentQueue, so enqueueing and dequeuing need no lock.
 */
using System.Collections.Concurrent;
using HarmonyLib;
using StorageHub.Core;
using Vuplex.WebView.Internal;

namespace StorageHub.Adapters;

// Panel button presses arrive as page messages on the Unity thread. Only page commands are claimed, so the game's own page keeps every
// other message exactly as it was.
internal static class PageMessages
{
    public static void Apply(Harmony harmony, Action<string> log)
    {
        _log = log;
        try
        {
            harmony.Patch(
                AccessTools.Method(typeof(BaseWebView), "HandleMessageEmitted"),
                prefix: new HarmonyMethod(typeof(PageMessages), nameof(TakeOurs)));
            log("listening for panel messages");
        }
        catch (Exception ex)
        {
            log($"could not hook panel messages, its buttons will do nothing: {ex.Message}");
        }
    }

    // A cheap check for whether a command waits to be taken.
    public static bool HasQueued => !Queue.IsEmpty;

    /// <summary>
    /// On an empty queue, command is set to a shared Unknown with empty text, so the out value is
    /// never null.
    /// </summary>
    public static bool TryTake(out PageCommand command)
    {
        if (Queue.TryDequeue(out var taken))
        {
            command = taken;
            return true;
        }
        command = Nothing;
        return false;
    }

    // Runs the claim path once with a message that is not ours, so the first real message does not pay for it.
    public static void WarmUp() => TakeOurs("warm-up");

    // Claimed or not is the entire return value, nothing else about a message is inspected or changed. Anything that is not this mod's
    // own command goes on to the game.
    private static bool TakeOurs(string serializedMessage)
    {
        try
        {
            // Returning true lets the original HandleMessageEmitted run; returning false stops it,
            // so a claimed message never reaches the game.
            if (!PageCommand.IsOurs(serializedMessage))
            {
                return true;
            }
            Queue.Enqueue(PageCommand.Parse(serializedMessage));
            return false;
        }
        catch (Exception ex)
        {
            // A message that fails to be checked or parsed is passed on to the game unchanged
            // rather than dropped.
            ReportFailureOnce(ex);
            return true;
        }
    }

    // Once per run.
    private static void ReportFailureOnce(Exception ex)
    {
        if (_hasReportedFailure)
        {
            return;
        }
        _hasReportedFailure = true;
        _log("reading a panel message failed, the game handles it instead: " + ex.Message);
    }

    private static readonly ConcurrentQueue<PageCommand> Queue = new();

    private static Action<string> _log = _ => { };
    private static bool _hasReportedFailure;
    private static readonly PageCommand Nothing = new PageCommand.Unknown("");
}

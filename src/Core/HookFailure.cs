/*
 * Uses an ordinal prefix match, so case and culture never change whether a log message counts.
 */
namespace StorageHub.Core;

/// <summary>
/// How a failed method hook announces itself to the log. The prefix keys the message,
/// so it can be recognised whatever reason text follows.
/// </summary>
public static class HookFailure
{
    public const string Prefix = "could not hook";

    public static bool Is(string message) =>
        message.StartsWith(Prefix, StringComparison.Ordinal);
}

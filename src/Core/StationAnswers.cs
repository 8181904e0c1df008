/*
 * Keeps the last answer sent, but IsNew compares against it only when the page has a list. Sent
 * must follow each send, and Forget clears the answer so the next one counts as new.
 */
namespace StorageHub.Core;

/// <summary>
/// Remembers the last answer sent towards the hub's Menu, so the same answer is not sent again
/// every tick.
/// </summary>
public sealed class StationAnswers
{
    /// <remarks>null when nothing has been sent.</remarks>
    private string? _sent;

    /// <summary>
    /// Whether to send this answer towards the hub's Menu: always when the page has no list, otherwise
    /// only when it differs from the last one sent.
    /// </summary>
    public bool IsNew(string answer, bool pageHasList) => !pageHasList || answer != _sent;

    public void Sent(string answer) => _sent = answer;

    public void Forget() => _sent = null;
}

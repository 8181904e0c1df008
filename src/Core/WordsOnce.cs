/*
 * Keeps the last words sent so Pending yields "" for a repeat. Sent must follow each send, and
 * Forget makes the next Pending return the words again.
 */
namespace StorageHub.Core;

/// <summary>
/// Words the page wants sent once rather than every tick: the same words are not handed out
/// again until they change or are forgotten.
/// </summary>
public sealed class WordsOnce
{
    private string? _sent;

    /// <summary>
    /// What to send this tick, "" when these words were already sent.
    /// </summary>
    public string Pending(string words) => words == _sent ? "" : words;

    public void Sent(string words) => _sent = words;

    public void Forget() => _sent = null;
}

/*
 * The private constructor lets only the nested records derive, so a switch over Missing, Found and
 * Failed covers every case.
 */
namespace StorageHub.Core;

/// Result of reading a text file that may not be there yet.
public abstract record StoredText
{
    private StoredText() { }

    public sealed record Missing : StoredText;
    public sealed record Found(string Text) : StoredText;
    public sealed record Failed(string Why) : StoredText;
}

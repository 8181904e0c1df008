/*
 * Caches one composed page against the fingerprint it came from. Callers ask TryGet first and call
 * Keep with a fresh view only when the fingerprint differs.
 */
namespace StorageHub.Core;

/// <summary>
/// The view this page last composed, against the print of what it was
/// composed from, so a rebuild can be skipped while the print is unchanged.
/// </summary>
public sealed class BuiltView
{
    private long _print;
    private string? _view;

    // Whether a view was composed and the source it was composed from is the
    // one asked about now.
    public bool TryGet(long print, out string view)
    {
        // Before the first Keep there is no view, so even a matching print of 0 misses.
        view = _view ?? "";
        return _view != null && print == _print;
    }

    /// Remembers what the view was composed from.
    public string Keep(long print, string view)
    {
        _print = print;
        return _view = view;
    }
}

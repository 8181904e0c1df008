/*
 * Builds a case-insensitive lookup from filename stem to every shipped icon path with that stem,
 * then answers icon names by stem. Build fills the whole index once, and Resolve only reads it
 * afterwards. Stored paths are normalized to forward slashes, and the queried name is normalized
 * the same way before the suffix test, so either separator matches.
 */
using System;
using System.Collections.Generic;

namespace StorageHub.Core;

/// <summary>
/// Maps an item's icon name to a <c>resources/</c>-relative path of a shipped icon file, so
/// the panel can build the icon's URL itself.
/// </summary>
/// <remarks>
/// Matching is by filename stem, and stems are not unique across folders.
/// <see cref="Resolve"/> therefore prefers the candidate path the given name ends with,
/// and only falls back to the first match otherwise.
/// </remarks>
public sealed class IconIndex
{
    /// <summary>
    /// With no paths indexed, Resolve returns null for every name.
    /// </summary>
    public static readonly IconIndex Empty = new(new Dictionary<string, List<string>>());

    private readonly IReadOnlyDictionary<string, List<string>> _pathsByName;

    private IconIndex(IReadOnlyDictionary<string, List<string>> pathsByName)
    {
        _pathsByName = pathsByName;
    }

    /// <param name="relativePaths"><c>resources/</c>-relative icon paths; backslashes are
    /// stored as <c>/</c>.</param>
    public static IconIndex Build(IEnumerable<string> relativePaths)
    {
        var index = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in relativePaths)
        {
            var name = FileStem(path);
            // Paths sharing a stem keep their insertion order, and that order decides which path
            // the list[0] fallback in Resolve returns.
            if (!index.TryGetValue(name, out var list))
                index[name] = list = new List<string>();
            list.Add(path.Replace('\\', '/'));
        }
        return new IconIndex(index);
    }

    /// <summary>The chosen <c>resources/</c>-relative path for an item's named icon, or
    /// null when the name is blank or no shipped icon matches it.</summary>
    public string? Resolve(string? named)
    {
        if (string.IsNullOrWhiteSpace(named) ||
            !_pathsByName.TryGetValue(FileStem(named), out var list))
            return null;

        var hint = named.Replace('\\', '/');
        return list.Find(path => hint.EndsWith(path, StringComparison.OrdinalIgnoreCase))
               ?? list[0];
    }

    /// <summary>The file name without folders and without its extension; a name whose only
    /// dot is its first character is kept whole.</summary>
    private static string FileStem(string path)
    {
        // Positions found in the slash-normalized copy are valid in path because a one-for-one
        // character replace keeps the length.
        var slash = path.Replace('\\', '/').LastIndexOf('/');
        var file = slash < 0 ? path : path[(slash + 1)..];
        var dot = file.LastIndexOf('.');
        // Example: "a/b/icon.v2.png" gives "icon.v2", ".hidden" stays ".hidden", and "readme"
        // stays "readme".
        return dot <= 0 ? file : file[..dot];
    }
}

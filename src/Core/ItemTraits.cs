/*
 * Turns an item's traits into a text key that tells apart stacks of one kind, and finds which
 * named pieces vary across a set of keys. Key writes name=value pieces joined by '|'. Differing
 * splits them back and gathers the distinct values for each name.
 */
namespace StorageHub.Core;

public readonly record struct ItemTraits(bool Polluted, bool IsMapPreset, bool NoPackage, int BurnValue, int Weight, string Values,
                                         string EffectEnds)
{
    private const char PieceSeparator = '|';
    private const char NameSeparator = '=';

    public string Key(bool neverSpoils)
    {
        // Booleans format as True or False, so traits (false, _, true, 5, 2, "a", "b") give
        // polluted=False|noPackage=True|burn=5|weight=2|values=a|effectEnds=b.
        var pieces = new List<string> { Piece("polluted", Polluted), Piece("noPackage", NoPackage), Piece("burn", BurnValue),
                                        Piece("weight", Weight), Piece("values", Values), Piece("effectEnds", EffectEnds) };
        // The mapPreset piece appears only when the item can spoil, and it goes second, right
        // after polluted.
        if (!neverSpoils)
            pieces.Insert(1, Piece("mapPreset", IsMapPreset));
        return string.Join(PieceSeparator, pieces);
    }

    private static string Piece(string name, object value) => $"{name}{NameSeparator}{value}";

    /// The piece names (everything before '=') that take more than one
    /// value among the keys, in the order they first appear.
    public static IReadOnlyList<string> Differing(IEnumerable<string> keys)
    {
        var valuesByName = new Dictionary<string, HashSet<string>>();
        var names = new List<string>();
        foreach (var piece in keys.SelectMany(key => key.Split(PieceSeparator)))
        {
            var separator = piece.IndexOf(NameSeparator);
            // A piece without '=' counts as a name whose value is empty.
            var name = separator < 0 ? piece : piece[..separator];
            var value = separator < 0 ? "" : piece[(separator + 1)..];
            if (!valuesByName.TryGetValue(name, out var values))
            {
                values = new HashSet<string>();
                valuesByName[name] = values;
                names.Add(name);
            }
            values.Add(value);
        }
        // Keys burn=5|weight=2 and burn=5|weight=3 give ["weight"]. A name that appears in only
        // some keys is flagged only if it takes two or more distinct values.
        return names.Where(name => valuesByName[name].Count > 1).ToList();
    }
}

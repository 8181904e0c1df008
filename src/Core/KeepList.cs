/*
 * An immutable map from config id to amount. With and Without copy the dictionary and return a new
 * list, so an existing list, including Empty, never changes.
 */
namespace StorageHub.Core;

/// Named item kinds, each with an amount to keep (clamped to 0..MaxAmount).
public sealed class KeepList
{
    public const int MaxAmount = 9999;

    private readonly Dictionary<int, int> _amounts;

    private KeepList(Dictionary<int, int> amounts) => _amounts = amounts;

    public IReadOnlyDictionary<int, int> Amounts => _amounts;

    public bool Has(int configId) => _amounts.ContainsKey(configId);

    /// <summary>
    /// Kinds not on the list read as 0, the same as a kept 0; use Has to tell them apart.
    /// </summary>
    public int AmountOf(int configId) => _amounts.TryGetValue(configId, out var amount) ? amount : 0;

    /// <summary>
    /// An id that is already listed gets its amount replaced; With(7, 12000) stores 9999 and
    /// With(7, -3) stores 0.
    /// </summary>
    public KeepList With(int configId, int amount) => new(new Dictionary<int, int>(_amounts)
    {
        [configId] = Math.Clamp(amount, 0, MaxAmount),
    });

    public KeepList Without(int configId)
    {
        var amounts = new Dictionary<int, int>(_amounts);
        // Removing an id that is not listed still returns a new, equal list.
        amounts.Remove(configId);
        return new KeepList(amounts);
    }

    public static readonly KeepList Empty = new(new Dictionary<int, int>());
}

/*
 * Caches values for a single table and language pair, and Use must run before any read so that a
 * change of table id or language empties the cache. Phrase and Counted hold fixed two-language
 * sentences and fill their slots using invariant-culture formatting.
 */
using System.Collections.Generic;
using System.Globalization;

namespace StorageHub.Core;

/// <summary>
/// One table's text per registered language, caught where its Il2Cpp singleton is built and
/// answered from there on: text that cannot change while its table is registered and its
/// language stands is not worth refetching on every open. A new table id is a new entry, so
/// switching between the game's tables is answered from memory as well.
/// </summary>
public sealed class TableCache<TKey, TValue> where TKey : notnull
{
	private readonly Dictionary<TKey, TValue> _values = new();
	/// <summary>
	/// The table and language that the stored values belong to; both start at their defaults.
	/// </summary>
	private long _table;
	private bool _isChinese;

	public int Count => _values.Count;

	/// <summary>Drops everything cached once the table or the language has changed.</summary>
	public void Use(long table, bool isChinese)
	{
		// The same table and language keep everything; any change drops all the entries.
		if (table == _table && isChinese == _isChinese) return;
		_values.Clear();
		_table = table;
		_isChinese = isChinese;
	}

	/// <summary>
	/// When the key is missing, value is left at its default, so read it only when this returns
	/// true.
	/// </summary>
	public bool TryGet(TKey key, out TValue value) => _values.TryGetValue(key, out value!);

	/// <summary>
	/// Overwrites any earlier value for the key and returns the new one, so a caller can store and
	/// use it in one expression.
	/// </summary>
	public TValue Set(TKey key, TValue value) => _values[key] = value;

	/// <summary>For a rewrite that keys on something the cache itself cannot see.</summary>
	public void Clear() => _values.Clear();
}

/// <summary>One fixed sentence per language: written once here, shared by every consumer.</summary>
public readonly record struct Phrase(string En, string Zh)
{
	public string Pick(bool isChinese) => isChinese ? Zh : En;

	/// <summary>The sentence with its counts filled in, in the game's invariant number form.</summary>
	public string Say(bool isChinese, params object[] args) =>
		string.Format(CultureInfo.InvariantCulture, Pick(isChinese), args);
}

/// <summary>A sentence that comes in two sizes, past one and any other count.</summary>
public readonly record struct Counted(Phrase One, Phrase Many)
{
	/// <summary>
	/// Example: a count of 1 picks One, while 0 and 2 pick Many, and the count itself fills slot
	/// {0}.
	/// </summary>
	public string Say(bool isChinese, int count) => (count == 1 ? One : Many).Say(isChinese, count);
}

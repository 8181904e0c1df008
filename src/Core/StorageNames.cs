/*
 * Gives each repeated storage name the next running number, so that every entry in one list reads
 * differently.
 */
using System.Collections.Generic;
using System.Linq;

namespace StorageHub.Core;

/// <summary>The hub's storage names: distinct wherever the game's own are not.</summary>
public static class StorageNames
{
	/// <summary>Two chairs and two crates would each read by their own name on their own tab,
	/// but pour into one list together - so each repeat takes the next number of its kind.</summary>
	public static IReadOnlyList<string> Distinct(IReadOnlyList<string> names)
	{
		var seen = new Dictionary<string, int>();
		// Example: chair, crate, chair becomes chair, crate, chair 2, and the first occurrence
		// keeps its bare name; matching is case-sensitive.
		return names.Select(name => (seen[name] = seen.GetValueOrDefault(name) + 1) == 1
			? name : $"{name} {seen[name]}").ToList();
	}
}

namespace StorageHub.Core;

/// <summary>
/// One row of the keep list: an item and how many of it to leave in the bag.
/// </summary>
/// <param name="ConfigId">The game's item id, the row's identity between lists.</param>
/// <param name="Name">The game's name for the item.</param>
/// <param name="Amount">How many of the item to keep.</param>
/// <param name="Held">How many of the item are held.</param>
public sealed record KeepRow(int ConfigId, string Name, int Amount, int Held);

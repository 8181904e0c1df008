namespace StorageHub.Adapters;

/// <summary>
/// The outcome of reading the inventory: ready with what was read, or not ready with a reason.
/// </summary>
internal abstract record InventoryRead
{
    /// <summary>The inventory as read.</summary>
    public sealed record Ready(Core.Inventory Inventory) : InventoryRead;

    /// <summary>Why the inventory could not be read, in the game's current language.</summary>
    public sealed record NotReady(string Reason) : InventoryRead;
}

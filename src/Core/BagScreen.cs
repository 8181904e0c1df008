namespace StorageHub.Core;

/// <summary>
/// What the organizer needs to know about an open bag window — whether it shows two bags, and whose grids
/// they are.
/// </summary>
/// <param name="IsDual">The window shows a backpack grid and a storage grid side by side.</param>
/// <param name="OwnerA">The backpack side's owner id, or 0 when there is none.</param>
/// <param name="GridA">The grid on the backpack side.</param>
/// <param name="OwnerB">The storage side's owner id, or 0 when there is none.</param>
/// <param name="GridB">The grid on the storage side.</param>
public sealed record BagScreen(
    bool IsDual,
    long OwnerA,
    GridSize GridA,
    long OwnerB,
    GridSize GridB);

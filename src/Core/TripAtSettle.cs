namespace StorageHub.Core;

/// <summary>
/// Snapshot of a trip's state taken when it settles.
/// </summary>
public sealed record TripAtSettle(
    bool IsSettleLocked,
    bool IsBusy,
    bool IsCharity,
    bool HasCargo);

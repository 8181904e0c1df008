namespace StorageHub.Core;

/// <summary>A grid cell, in the game's own coordinates: items sit at their top-left.</summary>
public readonly record struct Cell(int X, int Y);

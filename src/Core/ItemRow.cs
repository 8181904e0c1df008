/*
 * One matched item kind: its summed count and each storage holding it, in storage order.
 */
namespace StorageHub.Core;

public sealed record ItemRow(int ConfigId, string Name, int Total, IReadOnlyList<Location> Locations);

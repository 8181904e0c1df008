/*
 * Records for catalog items and the state the keep section shows.
 */
namespace StorageHub.Core;

public sealed record CatalogItem(int ConfigId, string Name);

/// <summary>The state the keep section shows.</summary>
public sealed record KeepView(bool IsOn, IReadOnlyList<KeepRow> Rows);

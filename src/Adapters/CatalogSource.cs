using System;
using System.Collections.Generic;
using StorageHub.Core;

namespace StorageHub.Adapters;

/// <summary>
/// A source of catalog entries: its table and world, the item ids it holds, and how to build the
/// entry for one of them.
/// </summary>
internal sealed record CatalogSource(long Table, long World, IEnumerable<int> Ids,
    Func<int, CatalogItem?> EntryOf);

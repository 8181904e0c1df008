/*
 * The outcome of looking one owner up in the owner cache before its items are read.
 */
namespace StorageHub.Core;

/// <summary>
/// Found: the owner has a bag of items to read. Absent: the owner is not in the cache, or is
/// filed with no bag, which adds nothing, as on the object path.
/// </summary>
public enum OwnerResolution
{
    Found,
    Absent,
}

/*
 * Looks up a public static MoveOne(long, long, long) returning bool? on a type found by name in
 * the loaded assemblies, and wraps it as a delegate. The search runs once through Lazy, on the
 * first use of IsAvailable or MoveOne. An assembly loaded after that first search is never looked
 * at.
 */
using System.Reflection;

namespace StorageHub.Adapters;

// Stacking's unit move, found by scanning loaded assemblies for the type that names it, so installing or not installing Stacking changes
// nothing else, and every caller is quiet while it is absent.
internal static class StackingUnits
{
    public static bool IsAvailable => Mover.Value is not null;

    /// <summary>
    /// Returns null both when no mover was found and when the mover itself answers null.
    /// </summary>
    public static bool? MoveOne(long itemId, long fromOwnerId, long toOwnerId) => Mover.Value?.Invoke(itemId, fromOwnerId, toOwnerId);

    private static Func<long, long, long, bool?>? Find()
    {
        const string typeName = "Stacking.UnitMoves";
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            var method = assembly.GetType(typeName, false)?.GetMethod(
                "MoveOne", BindingFlags.Public | BindingFlags.Static, null, [typeof(long), typeof(long), typeof(long)], null);
            // The return type must match exactly so that CreateDelegate fits Func<long, long,
            // long, bool?>. The first assembly with a match wins.
            if (method is not null && method.ReturnType == typeof(bool?))
            {
                return (Func<long, long, long, bool?>)Delegate.CreateDelegate(typeof(Func<long, long, long, bool?>), method);
            }
        }
        return null;
    }

    private static readonly Lazy<Func<long, long, long, bool?>?> Mover = new(Find);
}

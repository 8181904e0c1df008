/*
 * Holds the state of a basket's wish and answers whether a given food category would meet it.
 */
namespace StorageHub.Core;

/// <summary>
/// What the wish-basket is wishing for, pure so the evaluator reads it without the game's
/// classes: the food categories asked for, and a crisis, which calls for a category outright.
/// An empty wish asks for nothing.
/// </summary>
public sealed record BasketWish(
    bool IsActive,
    bool IsPending,
    bool IsAway,
    bool IsDying,
    IReadOnlyCollection<int> Categories,
    int? CrisisCategory)
{
    public static readonly BasketWish None = new(
        IsActive: false,
        IsPending: false,
        IsAway: false,
        IsDying: false,
        Categories: new List<int>(),
        CrisisCategory: null);

    /// <summary>The category wanted by one who is dying.</summary>
    public const int FoodCategory = 1;

    /// <summary>
    /// An inactive, pending or away wish wants nothing. A dying wish wants only FoodCategory, so
    /// with Categories {3} Wants(3) is false and Wants(1) is true.
    /// </summary>
    public bool Wants(int category) =>
        IsActive
        && !IsPending
        && !IsAway
        && (IsDying
            ? category == FoodCategory
            : Categories.Contains(category) || CrisisCategory == category);
}

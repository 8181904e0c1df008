/*
 * Converts a stack's stored spoil timing into whole-day units of freshness left, scaled by a
 * preset.
 */
namespace StorageHub.Core;

/// <summary>
/// What a stack's remaining freshness means in days.
/// </summary>
public static class Freshness
{
    /// <summary>
    /// The marker for an item that does not spoil.
    /// </summary>
    public const float NeverSpoils = 9999f;

    /// <summary>
    /// Freshness days left at absolute hour <paramref name="nowHours"/>. Items without
    /// spoil return the same marker the model uses. A non-positive shelf scale reads as
    /// the default.
    /// </summary>
    public static float DaysLeft(
        int life, float startTime, float timeLeft, float presetShelfScale, float nowHours)
    {
        // A life below 1 marks an item that never spoils.
        if (life < 1) return NeverSpoils;
        var scale = presetShelfScale > 0f ? presetShelfScale : 1f;
        // Hours left are startTime plus timeLeft minus now, scaled, then divided by 24 and floored
        // at zero. Start 100, left 48 and now 124 give 24 hours, so 1 day, or 2 days at scale 2.
        return Math.Max(0f, (timeLeft + startTime - nowHours) * scale / 24f);
    }
}

namespace StorageHub.Core;

/// <summary>
/// What a stack says about its own shelf life.
/// </summary>
public readonly record struct StackFreshness(
    int StartTime,
    int TimeLeft,
    float TimeLeftFrac,
    float TimeScale,
    int UseTimes,
    int MaxUseTimes)
{
    /// <summary>Whether the stack spoils at all. Zero-timed stacks never do.</summary>
    public bool Spoils => TimeLeft != 0;

    /// <summary>Absolute expiry: acquisition time plus the effective lifetime. Only meaningful for stacks that spoil.</summary>
    public float ExpiresAt => StartTime + TimeLeft + TimeLeftFrac;

    /// <summary>Whether the stack holds, or can hold, more than one use.</summary>
    public bool HoldsSeveralUses => UseTimes > 1 || MaxUseTimes > 1;
}

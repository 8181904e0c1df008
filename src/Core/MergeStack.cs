namespace StorageHub.Core;

/// <summary>One stack as the algorithm sees it.</summary>
public sealed record MergeStack(
    long Id,
    int ConfigId,
    int Count,
    int Cap,
    StackFreshness Freshness,
    string Traits,
    bool NeverSpoils,
    bool TouchesMold);

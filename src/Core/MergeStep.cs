namespace StorageHub.Core;

/// <summary>
/// One unit of work: move <see cref="Units"/> from <paramref name="SourceId"/>
/// into <paramref name="TargetId"/>.
/// </summary>
public sealed record MergeStep(
    long SourceId,
    long TargetId,
    int ConfigId,
    int Units,
    int SourceBefore,
    int TargetBefore,
    int Cap)
{
    /// <summary>Whether this step moves every unit the source held.</summary>
    public bool EmptiesSource => Units == SourceBefore;
}

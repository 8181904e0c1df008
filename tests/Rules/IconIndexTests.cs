/*
 * Rule tests for IconIndex: lookup by stem, preferring the path the name ends with.
 */
using StorageHub.Core;
using Xunit;

namespace StorageHub.Tests.Rules;

/// <summary>
/// Checks IconIndex built from paths in both slash styles, which it returns with forward slashes. A
/// path the name ends with wins, compared without case; otherwise the first path with the same stem
/// wins, where only the last extension is dropped. Blank or null names find nothing.
/// </summary>
public class IconIndexTests
{
    private static readonly IconIndex Index = IconIndex.Build(new[]
    {
        "Res/Tools/apple.png", "Res\\Food\\apple.png", "Res/Food/icon.v2.png", "Res/.hidden",
    });

    [Theory]
    [InlineData("Res/Food/apple.png", "Res/Food/apple.png")]
    [InlineData("Assets\\Res\\Food\\APPLE.PNG", "Res/Food/apple.png")]
    [InlineData("Other/apple.jpg", "Res/Tools/apple.png")]
    [InlineData("Icons/icon.v2.png", "Res/Food/icon.v2.png")]
    [InlineData(".hidden", "Res/.hidden")]
    [InlineData("pear.png", null)]
    [InlineData("  ", null)]
    [InlineData(null, null)]
    public void Resolve_PrefersThePathTheNameEndsWith(string? named, string? expected)
    {
        Assert.Equal(expected, Index.Resolve(named));
    }
}

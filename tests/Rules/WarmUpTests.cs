/*
 * Rule test for the background warm-up: it builds a view for every station kind.
 */
using StorageHub.Core;
using Xunit;

namespace StorageHub.Tests.Rules;

public class WarmUpTests
{
    [Fact]
    public void Run_CompletesWithAViewForEveryStationKind()
    {
        var lines = WarmUp.Run().Split('\n');

        var kinds = Enum.GetValues<StationKind>().Where(kind => kind != StationKind.None);
        Assert.All(kinds, kind => Assert.Contains(lines, line => line.StartsWith("{\"kind\":\"" + StationView.KindName(kind) + "\"")));
        Assert.StartsWith("{\"storages\":", lines[0]);
    }
}

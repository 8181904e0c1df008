/*
 * Rule tests for the status line: its tone, and the idle refresh of StatusLine.
 */
using StorageHub.Core;
using Xunit;

namespace StorageHub.Tests.Rules;

public class StatusTests
{
    [Theory]
    [InlineData("Moved 3 stacks. Kept in your bag: 3 Apple.", "ok")]
    [InlineData("Keeping 5 Apple in your bag.", "ok")]
    [InlineData("Rope is off the keep list.", "ok")]
    [InlineData("移动了 3 堆。", "ok")]
    [InlineData("That failed, see BepInEx/storage-hub.log.", "bad")]
    [InlineData("Not available right now: the game world is not loaded", "bad")]
    [InlineData("暂时无法使用：游戏世界还没有载入", "bad")]
    // A failure beside a success is a failure; a warning beside a success is a warning.
    [InlineData("Moved 5 stacks. That failed, see BepInEx/storage-hub.log.", "bad")]
    [InlineData("Moved 2 stacks. 1 had nowhere to go: Rope.", "warn")]
    [InlineData("Drone delivery: no storage takes any of it. Stayed in Drone: 1 Apple.", "warn")]
    [InlineData("1 堆无处可放：绳子。", "warn")]
    [InlineData("Nothing to move.", "")]
    [InlineData(null, "")]
    public void Tone_IsReadFromTheWordsFailureFirst(string? text, string tone)
    {
        Assert.Equal(tone, StatusTone.Of(text));
    }

    [Fact]
    public void Refreshed_BlanksAStandingNotReadyLineOnceButNeverAResult()
    {
        var line = new StatusLine();

        Assert.Equal("not loaded", line.Refreshed("not loaded"));
        Assert.Null(line.Refreshed("not loaded"));
        Assert.Equal("", line.Refreshed(null));
        Assert.Null(line.Refreshed(null));
        Assert.Equal("Moved 1 stack.", line.Result("Moved 1 stack."));
        Assert.Null(line.Refreshed(null));
        // A not-ready text equal to the shown result is adopted, not resent, and later blanked.
        line.Result("not loaded");
        Assert.Null(line.Refreshed("not loaded"));
        Assert.Equal("", line.Refreshed(null));
        line.Refreshed("not loaded");
        line.Cleared();
        Assert.Null(line.Refreshed(null));
    }
}

/*
 * Rule tests for BesideBag: ask at once, or close the backpack and wait up to 60 frames.
 */
using StorageHub.Core;
using Xunit;

namespace StorageHub.Tests.Rules;

/// <summary>
/// Tests the BesideBag step machine, which asks for bags at once or first closes the backpack and
/// polls it frame by frame. Start makes the first tick. Each later frame feeds the previous tick's
/// Next into Advance along with whether the backpack still shows. A tick carries the step, a
/// command and the owner id.
/// </summary>
public class BesideBagTests
{
    [Fact]
    public void Start_AsksForBagsAtOnceWhenTheBackpackIsNotShowing()
    {
        var tick = BesideBag.Start(300, isBackpackShowing: false);

        Assert.Equal(new BesideBagTick(new BesideBagStep.Idle(), BesideBagCommand.AskForBags, 300), tick);
    }

    [Fact]
    public void Advance_AsksForBagsOnceTheBackpackHasClosedEvenOnTheLastFrame()
    {
        var tick = BesideBag.Start(300, isBackpackShowing: true);
        Assert.Equal(new BesideBagStep.WaitingForClose(300, BesideBag.CloseFrameLimit), tick.Next);
        Assert.Equal(BesideBagCommand.CloseBackpack, tick.Command);

        // Start counts as frame one, so 59 showing frames here still leave the closing frame
        // inside the limit.
        for (var frame = 1; frame < BesideBag.CloseFrameLimit; frame++)
        {
            tick = BesideBag.Advance(tick.Next, isBackpackShowing: true);
            Assert.Equal(BesideBagCommand.None, tick.Command);
        }
        tick = BesideBag.Advance(tick.Next, isBackpackShowing: false);

        Assert.Equal(new BesideBagTick(new BesideBagStep.Idle(), BesideBagCommand.AskForBags, 300), tick);
    }

    [Fact]
    public void Advance_GivesUpAfterSixtyFramesAndThenStaysIdle()
    {
        var tick = BesideBag.Start(300, isBackpackShowing: true);
        var commands = new List<BesideBagCommand>();

        // All 60 frames see the backpack showing: 59 give None and the last reports stuck, still
        // carrying owner 300; one more Advance returns Idle with owner -1.
        for (var frame = 0; frame < BesideBag.CloseFrameLimit; frame++)
        {
            tick = BesideBag.Advance(tick.Next, isBackpackShowing: true);
            commands.Add(tick.Command);
        }

        Assert.Equal(Enumerable.Repeat(BesideBagCommand.None, 59).Append(BesideBagCommand.ReportStuck), commands);
        Assert.Equal(300, tick.OwnerId);
        Assert.Equal(new BesideBagTick(new BesideBagStep.Idle(), BesideBagCommand.None, -1), BesideBag.Advance(tick.Next, false));
    }
}

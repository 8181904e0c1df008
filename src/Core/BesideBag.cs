/*
 * Runs a small state machine, one step per frame, that closes a showing backpack before the bags
 * are asked for. Start gives the first tick. The caller then passes each tick's Next back into
 * Advance once per frame and carries out the Command it returns, until the step is Idle.
 */
namespace StorageHub.Core;

/// <summary>
/// Asking for bags while the backpack may be in the way.
///
///   WaitingForClose — the backpack was showing and has been told to close; once it is gone
///                     the bags are asked for.
///   Idle            — done.
///
/// A close that never comes is reported as stuck rather than waited on forever.
/// </summary>
public abstract record BesideBagStep
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so the two steps are the whole
    /// set that Advance's switch handles.
    /// </summary>
    private BesideBagStep()
    {
    }

    public sealed record WaitingForClose(long OwnerId, int FramesLeft) : BesideBagStep;
    public sealed record Idle : BesideBagStep;
}

/// <summary>What the caller carries out this frame.</summary>
public enum BesideBagCommand
{
    None,
    CloseBackpack,
    AskForBags,
    ReportStuck,
}

/// <summary>What to do this frame, and where it leaves the machine.</summary>
public sealed record BesideBagTick(BesideBagStep Next, BesideBagCommand Command, long OwnerId);

public static class BesideBag
{
    /// <summary>
    /// How many frames the backpack is given to close — one second at 60 fps.
    /// </summary>
    public const int CloseFrameLimit = 60;

    public static BesideBagTick Start(long ownerId, bool isBackpackShowing)
    {
        if (!isBackpackShowing)
        {
            return Done(BesideBagCommand.AskForBags, ownerId);
        }

        return new BesideBagTick(
            new BesideBagStep.WaitingForClose(ownerId, CloseFrameLimit),
            BesideBagCommand.CloseBackpack,
            ownerId);
    }

    /// <summary>
    /// Advancing an Idle step does nothing more and reports owner -1.
    /// </summary>
    public static BesideBagTick Advance(BesideBagStep step, bool isBackpackShowing) =>
        step switch
        {
            BesideBagStep.Idle => Done(BesideBagCommand.None, -1L),
            BesideBagStep.WaitingForClose waiting => AwaitClose(waiting, isBackpackShowing),
            _ => throw new InvalidOperationException($"unhandled beside-bag step {step}"),
        };

    static BesideBagTick AwaitClose(BesideBagStep.WaitingForClose waiting, bool isBackpackShowing)
    {
        if (!isBackpackShowing)
        {
            return Done(BesideBagCommand.AskForBags, waiting.OwnerId);
        }

        // From Start's 60 frames, 59 calls made while the backpack still shows count down to 1 and
        // return None. The 60th call reports stuck.
        return waiting.FramesLeft <= 1
            ? Done(BesideBagCommand.ReportStuck, waiting.OwnerId)
            : new BesideBagTick(
                waiting with { FramesLeft = waiting.FramesLeft - 1 },
                BesideBagCommand.None,
                waiting.OwnerId);
    }

    /// <summary>
    /// Every finishing path returns to Idle, so a finished machine only gives None after that.
    /// </summary>
    static BesideBagTick Done(BesideBagCommand command, long ownerId) =>
        new BesideBagTick(new BesideBagStep.Idle(), command, ownerId);
}

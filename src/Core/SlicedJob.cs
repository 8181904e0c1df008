/*
 * Drives an iterator of steps across ticks. Each Advance resumes where the last one stopped, so
 * the steps' own state carries over between ticks.
 */
using System;
using System.Collections.Generic;

namespace StorageHub.Core;

/// <summary>
/// A job done in budgeted steps, run each tick until it is done or has spent the slice.
/// </summary>
/// <remarks>
/// A step returns whether the job may go on within the same tick; false ends this tick's run.
/// </remarks>
public sealed class SlicedJob
{
    private readonly IEnumerator<bool> _steps;

    public SlicedJob(IEnumerable<bool> steps) => _steps = steps.GetEnumerator();

    public bool IsDone { get; private set; }

    /// <summary>
    /// Run steps until one asks to stop for this tick, the job is done, or the slice is spent.
    /// </summary>
    /// <returns>Whether the job is done.</returns>
    public bool Advance(Func<bool> isSliceSpent)
    {
        while (!IsDone)
        {
            if (!_steps.MoveNext())
            {
                IsDone = true;
                break;
            }
            // The step just taken stands even when the slice is spent, because the check comes
            // after it, so each Advance on an unfinished job runs at least one step.
            if (!_steps.Current || isSliceSpent())
            {
                break;
            }
        }
        return IsDone;
    }
}

/*
 * A Unity component whose Update calls the static BagOrganizer once per frame. It does nothing
 * until Bags is assigned. A failure is logged only the first time and then swallowed, so the
 * component keeps running.
 */
using UnityEngine;

namespace StorageHub.Adapters;

// Drives the bag organizer once a frame.
public sealed class OrganizeTicker(IntPtr pointer) : MonoBehaviour(pointer)
{
    internal static BagOrganizer? Bags;

    private void Update()
    {
        try
        {
            Bags?.Update();
        }
        catch (Exception ex)
        {
            if (_hasReportedFailure)
            {
                return;
            }
            _hasReportedFailure = true;
            Log("organize update failed (only the first failure is logged): " + ex);
        }
    }

    internal static Action<string> Log = _ => { };
    private static bool _hasReportedFailure;
}

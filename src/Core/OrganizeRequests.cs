/*
 * Turns bag-window events into a single pending OrganizeRequest and hands it out one poll later.
 * Opened, Sorted and TradeSorted all go through Ask, which overwrites the one slot, so only the
 * latest request survives. TakeDue must be called twice before anything comes out, and Closed
 * clears both the slot and the per-open dedupe.
 */
using System.Collections.Generic;

namespace StorageHub.Core;

/// <summary>
/// Decides which bag should be tidied next and holds that request until it is due. Instance-scoped: nothing static.
/// </summary>
public sealed class OrganizeRequests
{
    private const string StorageSide = "B";

    private OrganizeRequest? _pending;
    private bool _isPendingDue;

    /// <summary>
    /// Storage owner already asked for on this open; repeated Opened calls for that owner ask
    /// nothing until Closed runs.
    /// </summary>
    private long? _tidiedSinceOpen;

    public void Opened(BagScreen screen)
    {
        // Single-grid windows and a storage side with no owner never ask for a tidy on open.
        if (!screen.IsDual || screen.OwnerB == 0 || screen.OwnerB == _tidiedSinceOpen)
        {
            return;
        }

        _tidiedSinceOpen = screen.OwnerB;
        Ask(StorageRequest(screen, OrganizeReason.Opened));
    }

    /// <param name="side">Which grid's button was pressed — <c>"B"</c> for the storage side, anything else for
    /// the backpack side.</param>
    public void Sorted(string side, BagScreen screen)
    {
        if (side == StorageSide)
        {
            if (screen.IsDual && screen.OwnerB != 0)
            {
                Ask(StorageRequest(screen, OrganizeReason.Sorted));
            }

            return;
        }

        if (screen.OwnerA == 0)
        {
            return;
        }

        // The storage owner is the partner when one is shown; otherwise the backpack owner is its
        // own partner.
        var partner = screen.IsDual && screen.OwnerB != 0 ? screen.OwnerB : screen.OwnerA;
        Ask(new OrganizeRequest(screen.OwnerA, partner, screen.GridA, OrganizeReason.Sorted));
    }

    /// <param name="onOffer">Stack ids currently on either trade desk — none of them are tidied.</param>
    public void TradeSorted(long ownerId, GridSize shownGrid, IReadOnlySet<long> onOffer)
    {
        if (ownerId == 0)
        {
            return;
        }

        // In a trade the owner is also the partner, and the on-offer ids travel with the request.
        Ask(new OrganizeRequest(ownerId, ownerId, shownGrid, OrganizeReason.Sorted, onOffer));
    }

    /// <summary>
    /// A bag shut. The pending request, if there is one, is dropped, and so is the per-open dedupe, so the next
    /// open is tidied even when the same bag came back.
    /// </summary>
    public void Closed()
    {
        _pending = null;
        _tidiedSinceOpen = null;
    }

    /// <summary>
    /// Surface the pending request once, on the call after the one that first saw it. <c>null</c> when nothing
    /// is pending or it is not yet due.
    /// </summary>
    public OrganizeRequest? TakeDue()
    {
        if (_pending is null)
        {
            return null;
        }

        if (!_isPendingDue)
        {
            // The first poll only arms the request: after Ask, TakeDue returns null and then the
            // request. A new Ask in between restarts that delay.
            _isPendingDue = true;
            return null;
        }

        var request = _pending;
        _pending = null;
        return request;
    }

    private void Ask(OrganizeRequest request)
    {
        _pending = request;
        _isPendingDue = false;
    }

    private static OrganizeRequest StorageRequest(BagScreen screen, OrganizeReason reason)
    {
        // The partner is the backpack owner, falling back to the storage owner when the backpack
        // side has no owner.
        return new OrganizeRequest(screen.OwnerB, screen.OwnerA != 0 ? screen.OwnerA : screen.OwnerB, screen.GridB, reason);
    }
}

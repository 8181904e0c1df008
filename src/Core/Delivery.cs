/*
 * Turns a drone landing into put-away moves and a report of them. Absorb folds landings that share
 * an owner into one group, so their before-snapshots merge, and Delivered compares that snapshot
 * with a later look. Check repeats the look until two in a row match or the time limit passes.
 * Plan filters the settlement's storages and passes them to StoragePlan.PutAway, Place runs each
 * step through a move the caller supplies, and Describe turns the placements into the message. The
 * retrieve helpers pick which of the group's drones to finish or count as done.
 */
namespace StorageHub.Core;

/// <summary>One drone's landing: the drone, the hub it serves if any, and what its owners held before.</summary>
public sealed record Landing(long DroneId, long? HubId, int TripType, IReadOnlyList<ItemStack> Before)
{
    /// <summary>Whose storages the landing touches: the hub's first, if there is one, then the drone's.</summary>
    public IReadOnlyList<long> Owners =>
        HubId is { } hub ? new[] { hub, DroneId } : new[] { DroneId };
}

/// <summary>Landings handed over together because they share storages.</summary>
public sealed record LandingGroup(IReadOnlyList<Landing> Landings)
{
    /// <summary>
    /// Owners come in landing order, hub before drone within each landing, with repeats dropped
    /// after their first appearance; landings (drone 7, hub 3) and (drone 9, hub 3) give 3, 7, 9.
    /// </summary>
    public IReadOnlyList<long> Owners =>
        Landings.SelectMany(landing => landing.Owners).Distinct().ToList();

    /// <summary>What each owner held before, taken from the first landing that names it.</summary>
    public IReadOnlyList<ItemStack> Before =>
        Owners.SelectMany(owner =>
                Landings.First(landing => landing.Owners.Contains(owner)).Before
                    .Where(stack => stack.OwnerId == owner))
            .ToList();
}

/// <summary>
/// After a landing, puts the drone's delivered cargo away into the settlement's storages
/// and reports what happened.
/// </summary>
public static class Delivery
{
    /// <summary>
    /// Whether a trip hands its cargo over now: not held by a settle lock, busy, not a
    /// charity trip, and carrying cargo.
    /// </summary>
    public static bool HandsOverCargo(TripAtSettle trip) =>
        !trip.IsSettleLocked && trip.IsBusy && !trip.IsCharity && trip.HasCargo;

    /// <summary>
    /// Folds every waiting landing that shares an owner with the group into it. Returns the
    /// grown group and what still waits. A landing folded in leaves the waiting list, so the
    /// walk terminates.
    /// </summary>
    public static (LandingGroup Group, IReadOnlyList<Landing> Waiting) Absorb(
        LandingGroup group,
        IReadOnlyList<Landing> waiting)
    {
        // The group and waiting list are copied, so the caller's lists are never changed.
        var landings = group.Landings.ToList();
        var rest = waiting.ToList();
        // The search starts again from the front after every addition, because a landing skipped
        // earlier may share an owner with the member just added.
        var next = rest.FindIndex(landing => SharesABag(landing, landings));
        while (next >= 0)
        {
            // With group owner 2 and waiting A(owner 5) then B(owners 2, 5), A is skipped and B
            // joins. The next search then finds A through owner 5, and the loop ends with nothing
            // waiting.
            landings.Add(rest[next]);
            rest.RemoveAt(next);
            next = rest.FindIndex(landing => SharesABag(landing, landings));
        }
        return (new LandingGroup(landings), rest);
    }

    /// <summary>
    /// The stacks seen after the landing that were not there before, or whose count grew.
    /// </summary>
    public static IReadOnlyList<ItemStack> Delivered(
        IEnumerable<ItemStack> before, IEnumerable<ItemStack> after)
    {
        // Keyed by ItemId alone, so a later before-stack with the same ItemId overwrites the
        // earlier count.
        var had = new Dictionary<long, int>();
        foreach (var stack in before) had[stack.ItemId] = stack.Count;
        // The whole after-stack is returned, not the growth: a count of 3 before and 5 after
        // yields the stack with 5.
        return (from stack in after
                where !had.TryGetValue(stack.ItemId, out var count) || stack.Count > count
                select stack).ToList();
    }

    /// <summary>
    /// Waits until two looks in a row agree, then calls the cargo landed. Once the limit
    /// is reached, whatever is seen counts, and nothing seen means nothing landed.
    /// </summary>
    public static DeliveryCheck Check(
        IReadOnlyList<ItemStack> seenLastTime, IReadOnlyList<ItemStack> seenNow,
        float secondsWaited, float limitSeconds) =>
        secondsWaited >= limitSeconds
            ? seenNow.Count == 0 ? new DeliveryCheck.NothingLanded() : new DeliveryCheck.Landed(seenNow)
            : seenNow.Count == 0 || !IsSame(seenLastTime, seenNow) ? new DeliveryCheck.Wait()
                : new DeliveryCheck.Landed(seenNow);

    /// <summary>
    /// Plans where the <paramref name="delivered"/> stacks go: any storage but a drone bay
    /// or one belonging to the landing's owners. <paramref name="skipRobotPutOff"/> keeps
    /// the robot put-off storages out as well.
    /// </summary>
    public static IReadOnlyList<MoveStep> Plan(
        Inventory inventory, IReadOnlyList<ItemStack> delivered,
        IReadOnlyCollection<long> landingOwners, PutFacts facts,
        bool skipRobotPutOff = false) =>
        StoragePlan.PutAway(
            inventory with
            {
                Storages = inventory.Storages
                    .Where(storage => IsTarget(storage, landingOwners, skipRobotPutOff))
                    .ToList(),
            },
            delivered, facts);

    /// <summary>
    /// Leaves out drone bays and every storage owned by a landing owner, so cargo never goes back
    /// to the hub or drone it came from. Robot put-off storages are left out only when asked.
    /// </summary>
    private static bool IsTarget(
        Storage storage, IReadOnlyCollection<long> landingOwners, bool skipRobotPutOff) =>
        !storage.IsDroneBay && !landingOwners.Contains(storage.OwnerId)
        && !(skipRobotPutOff && storage.IsRobotPutOff);

    /// <summary>
    /// Tries each step's targets in order and records the first that takes the stack,
    /// or no target when none does.
    /// </summary>
    public static IReadOnlyList<Placement> Place(
        IEnumerable<MoveStep> steps, Func<ItemStack, long, bool> tryMove) =>
        steps.Select(step =>
        {
            // Targets are tried in the order the plan gives. The first true return from tryMove
            // ends the loop, so later targets are never attempted for that stack.
            foreach (var target in step.Targets)
                if (tryMove(step.Stack, target)) return new Placement(step.Stack, target);
            // A step with no targets, or whose targets all refuse, is recorded with a null target,
            // which Describe reports as stayed.
            return new Placement(step.Stack, null);
        }).ToList();

    /// <summary>
    /// The group's drones that hold nothing of their own now and still await a retrieve.
    /// </summary>
    public static IReadOnlyList<long> RetrievesToFinish(
        LandingGroup group, IReadOnlyList<ItemStack> heldNow,
        Func<long, bool> isAwaitingRetrieve) =>
        group.Landings.Select(landing => landing.DroneId).Distinct()
            .Where(drone => heldNow.All(stack => stack.OwnerId != drone)
                && isAwaitingRetrieve(drone))
            .ToList();

    /// <summary>
    /// The group's drones that are surely retrieved already.
    /// </summary>
    public static IReadOnlyList<long> RetrievesDone(
        LandingGroup group, Func<long, bool> isSurelyRetrieved) =>
        group.Landings.Select(landing => landing.DroneId).Distinct()
            .Where(isSurelyRetrieved).ToList();

    /// <summary>
    /// Says what was moved where and what stayed behind in its owner's storage, naming the
    /// place once when everything that stayed sits in one.
    /// </summary>
    public static string Describe(IReadOnlyList<Placement> placements, Inventory inventory)
    {
        var isChinese = inventory.IsChinese;
        // An empty list gets its own sentence before any grouping.
        if (placements.Count == 0) return Texts.DeliveryNothing.Pick(isChinese);

        // Moved units are grouped by target storage, and units that stayed are grouped by the
        // stack's owner, the storage they stayed in.
        var moved = Totals(placements.Where(placement => placement.Target is not null),
            placement => placement.Target!.Value, inventory);
        var stayed = Totals(placements.Where(placement => placement.Target is null),
            placement => placement.Stack.OwnerId, inventory);
        // When every stack stayed, the moved sentence is replaced by the no-taker one.
        var sentence = moved.Count == 0
            ? Texts.DeliveryNoTaker.Pick(isChinese)
            : Texts.DeliveryMoved.Say(isChinese, Listing(moved, Texts.UnitsTo, isChinese));
        if (stayed.Count == 0) return sentence;

        // Places are compared by storage name, so two storages with the same name count as one
        // place here and are named once.
        var places = stayed.Select(total => total.Place).Distinct().ToList();
        var remark = places.Count == 1
            ? Texts.StayedIn.Say(isChinese, places[0], Listing(stayed, Texts.Units, isChinese))
            : Texts.Stayed.Say(isChinese, Listing(stayed, Texts.UnitsIn, isChinese));
        return Texts.Sentences(isChinese, sentence, remark);
    }

    /// <summary>A landing shares a bag with the group when one of its owners is an owner of a member.</summary>
    private static bool SharesABag(
        Landing landing, IReadOnlyList<Landing> group) =>
        landing.Owners.Any(owner => group.Any(member => member.Owners.Contains(owner)));

    /// <summary>
    /// Both lists are sorted by ItemId and compared with ItemStack's default equality. OrderBy is
    /// stable, so stacks sharing an ItemId keep their relative order.
    /// </summary>
    private static bool IsSame(IReadOnlyList<ItemStack> a, IReadOnlyList<ItemStack> b) =>
        a.Count == b.Count
        && a.OrderBy(stack => stack.ItemId).SequenceEqual(b.OrderBy(stack => stack.ItemId));

    /// <summary>Units of a stack per item per storage, first-seen order preserved.</summary>
    private static List<(string Name, int Count, string Place)> Totals(
        IEnumerable<Placement> placements, Func<Placement, long> placeOf, Inventory inventory) =>
        placements
            .GroupBy(placement => (placement.Stack.ConfigId, OwnerId: placeOf(placement)))
            .Select(group => (inventory.ItemName(group.Key.ConfigId),
                group.Sum(placement => placement.Stack.Count),
                inventory.StorageName(group.Key.OwnerId)))
            .ToList();

    /// <summary>
    /// Builds one phrase per total in the order Totals produced and joins them through Texts.List.
    /// </summary>
    private static string Listing(
        List<(string Name, int Count, string Place)> totals, Phrase entry, bool isChinese)
    {
        var parts = totals.Select(total => entry.Say(isChinese, total.Count, total.Name, total.Place));
        return Texts.List(isChinese, parts.ToList(), 6);
    }
}

/*
 * Turns one overlay console line into exactly one command record and never throws on bad input.
 * IsOurs filters lines by prefix. Parse strips the prefix, splits the rest on pipes, and matches
 * the operation name together with the exact field count. Numeric fields are checked by TryInt and
 * TryLong inside the when guards. Any line whose name, arity or numbers fail every arm becomes
 * Unknown. The nested records are plain data for a separate dispatcher to act on.
 */
using System;
using System.Globalization;

namespace StorageHub.Core;

/// <summary>
/// A request from the HUD page, decoded from its <c>console.log</c> line.
///
/// The page's encoder and this decoder are two ends of one wire format;
/// changing either without the other is a silent wrong-request bug.
///
/// The wire is <c>slmod|storagehub|&lt;op&gt;|&lt;field&gt;|…</c>. The prefix
/// keeps our lines apart from the game's own <c>console.log</c> chatter.
///
/// Decoding is split from dispatch so it is testable without the game running.
/// </summary>
public abstract record PageCommand
{
    /// <summary>
    /// The trailing pipe belongs to the prefix, so Parse's slice starts right at the operation
    /// name; for example, slmod|storagehub|take|12|-5 leaves take|12|-5, which splits into three
    /// fields and yields Take(12, -5).
    /// </summary>
    public const string Prefix = "slmod|storagehub|";

    /// <summary>
    /// Because the constructor is private, only the records nested in this type can derive from it,
    /// so the set of commands is closed to the cases declared below.
    /// </summary>
    private PageCommand()
    {
    }

    /// <summary>True when <paramref name="message"/> is one of ours at all.</summary>
    public static bool IsOurs(string? message)
        => message is not null && message.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>
    /// Decodes one console line. A line that does not decode comes back as
    /// <see cref="Unknown"/> rather than throwing — a half-updated HUD must cost
    /// one click, not an exception thrown on the game's own console thread.
    /// </summary>
    public static PageCommand Parse(string? message)
    {
        // A null line or a line from the game itself stops here and comes back as Unknown holding
        // whatever text was passed in.
        if (!IsOurs(message))
            return new Unknown(message!);

        // The switch matches the name and field count together, so the arity must be exact: a
        // trailing pipe adds an empty field and a missing one shortens the array, and both fall
        // through to Unknown. A bare prefix splits into a single empty field, and no arm names an
        // empty operation. Names are compared case-sensitively. A failed when guard falls through
        // to the later arms rather than stopping the match, so a garbled number ends at Unknown.
        // TakeSome also rejects a count of zero, so takeSome|3|9|0 becomes Unknown. keepSet
        // accepts an amount of zero, but TryInt allows no sign, so keepSet|7|-1 becomes Unknown.
        string[] f = message![Prefix.Length..].Split('|');

        // ConfigId | OwnerId are numbers; a garbled one is caught by TryParse.
        return (f[0], f.Length) switch
        {
            ("take", 3)
                when TryInt(f[1], out var configId) && TryLong(f[2], out var ownerId)
                => new Take(configId, ownerId),

            ("takeOne", 3)
                when TryInt(f[1], out var configId) && TryLong(f[2], out var ownerId)
                => new TakeOne(configId, ownerId),

            ("takeSome", 4)
                when TryInt(f[1], out var configId)
                && TryLong(f[2], out var ownerId)
                && TryInt(f[3], out var count) && count > 0
                => new TakeSome(configId, ownerId, count),

            ("keepFill", 1) => new KeepFill(),
            ("toggle", 1) => new Toggle(),

            ("putOne", 4)
                when TryInt(f[1], out var configId)
                && TryLong(f[2], out var ownerId)
                && TryLong(f[3], out var targetOwnerId)
                => new PutOne(configId, ownerId, targetOwnerId),

            ("takeAll", 2) when TryInt(f[1], out var configId) => new TakeAll(configId),
            ("putAway", 2) when TryInt(f[1], out var configId) => new PutAway(configId),
            ("putAwayBag", 1) => new PutAwayBag(),
            ("putAwayFloor", 1) => new PutAwayFloor(),

            // The keep list. `keepSet|<ConfigId>|<n>` asks that the player
            // keep `n`; `keepRemove|<ConfigId>` drops that keep. The
            // dispatcher re-checks ids and amounts against the live config.
            ("keepSet", 3) when TryInt(f[1], out var configId) && TryInt(f[2], out var amount) => new SetKeep(configId, amount),
            ("keepRemove", 2) when TryInt(f[1], out var configId) => new RemoveKeep(configId),
            ("catalog", 1) => new SendCatalog(),
            ("station", 2) when StationView.Parse(f[1]) is { } kind => new StationList(kind),
            // The same station, asked by a page that already holds a list:
            // a trailing `1`.
            ("station", 3)
                when f[2] == "1" && StationView.Parse(f[1]) is { } kind
                => new StationList(kind, HasList: true),
            ("openStorage", 2) when TryLong(f[1], out var ownerId) => new OpenStorage(ownerId),

            // View state, not an input: the page reports what its window is
            // doing; focus and menu carry a 0/1 flag.
            ("close", 1) => new Close(),
            ("focus", 2) when f[1] is "0" or "1" => new Focus(f[1] == "1"),
            ("menu", 2) when f[1] is "0" or "1" => new Menu(f[1] == "1"),
            ("ready", 1) => new Ready(),
            ("noscript", 1) => new NoScript(),

            _ => new Unknown(message!),
        };
    }

    // InvariantCulture: a machine's own locale must not change how the wire
    // is read. Ints take plain digits only; owner ids tolerate a sign.
    private static bool TryInt(string text, out int value)
        => int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// With AllowLeadingSign, owner ids such as -5 or +5 parse, but surrounding whitespace,
    /// thousands separators and values outside the long range make TryParse return false, which
    /// sends the line to Unknown. TryInt above uses NumberStyles.None, so it accepts plain digits
    /// only, and 2147483648 fails on overflow.
    /// </summary>
    private static bool TryLong(string text, out long value)
        => long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Move the items of one row: <paramref name="ConfigId"/> is the item's
    /// config id, <paramref name="OwnerId"/> the storage holding it.
    /// </summary>
    public sealed record Take(
        int ConfigId,
        long OwnerId
    ) : PageCommand;

    /// <summary>
    /// Move one item of one row — the same row as <see cref="Take"/>, at
    /// count 1.
    /// </summary>
    public sealed record TakeOne(
        int ConfigId,
        long OwnerId
    ) : PageCommand;

    /// <summary>
    /// Move up to <c>Count</c> items of one row — the same row as
    /// <see cref="Take"/>, but a positive count caps the moved amount
    /// instead of taking the whole slot at once.
    /// </summary>
    public sealed record TakeSome(
        int ConfigId,
        long OwnerId,
        int Count
    ) : PageCommand;

    /// <summary>
    /// Top up toward the kept targets.
    /// </summary>
    public sealed record KeepFill : PageCommand;

    /// <summary>
    /// The on/off pulse: flip the HUD's state and act on it. Carries no value.
    /// </summary>
    public sealed record Toggle : PageCommand;

    /// <summary>
    /// Move one item of one row, aimed at a specific storage.
    /// <c>TargetOwnerId</c> is the storage the player dropped on.
    /// </summary>
    public sealed record PutOne(
        int ConfigId,
        long OwnerId,
        long TargetOwnerId
    ) : PageCommand;

    /// <summary>
    /// Move every stack of one config id.
    /// </summary>
    public sealed record TakeAll(int ConfigId) : PageCommand;

    /// <summary>
    /// Move one config id's items into floor storage.
    /// </summary>
    public sealed record PutAway(int ConfigId) : PageCommand;

    /// <summary>
    /// Put away all, bag-first order.
    /// </summary>
    public sealed record PutAwayBag : PageCommand;

    /// <summary>
    /// Put away all, floor-first order.
    /// </summary>
    public sealed record PutAwayFloor : PageCommand;

    /// <summary>
    /// The keep list's write verb: set the keep for `ConfigId` to `Amount`.
    /// </summary>
    public sealed record SetKeep(int ConfigId, int Amount) : PageCommand;

    /// <summary>
    /// The keep list's delete verb: drop the keep for `ConfigId`.
    /// </summary>
    public sealed record RemoveKeep(int ConfigId) : PageCommand;

    /// <summary>
    /// The page's catalog request.
    /// </summary>
    public sealed record SendCatalog : PageCommand;

    /// <summary>
    /// Switch the HUD to one station kind; <c>HasList</c> says the page
    /// already holds a list.
    /// </summary>
    public sealed record StationList(StationKind Kind, bool HasList = false) : PageCommand;

    /// <summary>
    /// Open the storage of the owner the player clicked on.
    /// </summary>
    public sealed record OpenStorage(long OwnerId) : PageCommand;

    /// <summary>
    /// The overlay is leaving: restore whatever the open step changed.
    /// </summary>
    public sealed record Close : PageCommand;

    /// <summary>
    /// The page window's focus changed.
    /// </summary>
    public sealed record Focus(bool IsFocused) : PageCommand;

    /// <summary>
    /// The pause menu opened or closed.
    /// </summary>
    public sealed record Menu(bool IsOpen) : PageCommand;

    /// <summary>
    /// The page finished loading and wants a fresh frame.
    /// </summary>
    public sealed record Ready : PageCommand;

    /// <summary>
    /// The page has no script to run.
    /// </summary>
    public sealed record NoScript : PageCommand;

    /// <summary>A line that is not a command.</summary>
    public sealed record Unknown(string Text) : PageCommand;
}

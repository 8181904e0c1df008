/*
 * Keeps the player's keep list in step with a stored JSON file. KeepListJson turns a KeepList into
 * indented JSON and back, and reports a file it will not accept as a KeepListRead.Unreadable with
 * a reason instead of throwing. KeepListKeeper owns the in-memory list: it reads the store when
 * built, reads again only after a failed read, and writes every edit before adopting it. When a
 * file can't be understood, it copies that file aside before starting from an empty list.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace StorageHub.Core;

/// <summary>
/// The reading of the keep list's file: what the text means, or why it could not
/// be read. Where the file is and what happens to it is left to the caller.
/// </summary>
public abstract record KeepListRead
{
  /// <summary>
  /// The private constructor lets only the two nested records derive, so a switch over Loaded and
  /// Unreadable covers every result.
  /// </summary>
  private KeepListRead()
  {
  }

  /// <summary>
  /// The file read into the list it configures - empty when it configures nothing.
  /// </summary>
  public sealed record Loaded(KeepList List) : KeepListRead;

  /// <summary>
  /// The file is there but is not one this version reads (see <c>Why</c>).
  /// </summary>
  public sealed record Unreadable(string Why) : KeepListRead;
}

/// <summary>
/// The keep list file's contents, as JSON.
///
/// The file is hand-editable and kept deliberately small:
///   { "version": 1, "keep": [ { "item": 114, "amount": 100 } ] }
/// "version" is this file's version, not the plugin's: a file that is not a
/// version this reads is reported as unreadable rather than misread.
///
/// Reading goes through a JsonDocument and writing through a Utf8JsonWriter, so
/// no reflection is involved. Unknown keys in the file are ignored.
/// </summary>
public static class KeepListJson
{
  /// <summary>The only version of this file there is.</summary>
  public const int Version = 1;

  public static string Write(KeepList list)
  {
    using MemoryStream stream = new();
    // The writer is disposed before ToArray is called, and disposing it flushes its buffered
    // output into the stream; reading the stream inside this block could give incomplete JSON.
    using (Utf8JsonWriter writer = new(stream, new JsonWriterOptions { Indented = true }))
    {
      writer.WriteStartObject();
      writer.WriteNumber("version", Version);
      writer.WriteStartArray("keep");
      // In configId order, so rewriting an unchanged list changes nothing on disk.
      foreach (var (configId, amount) in list.Amounts.OrderBy(entry => entry.Key))
      {
        writer.WriteStartObject();
        writer.WriteNumber("item", configId);
        writer.WriteNumber("amount", amount);
        writer.WriteEndObject();
      }
      writer.WriteEndArray();
      writer.WriteEndObject();
    }
    return Encoding.UTF8.GetString(stream.ToArray());
  }

  /// <summary>
  /// The file's text read into the list it configures, or why it could not be
  /// (<see cref="KeepListRead.Unreadable"/>). The read is strict: one entry that
  /// is not well-formed, or an item listed twice, makes the whole file unreadable.
  /// </summary>
  public static KeepListRead Read(string text)
  {
    try
    {
      using JsonDocument document = JsonDocument.Parse(text);
      return FromRoot(document.RootElement);
    }
    catch (JsonException corrupt)
    {
      return new KeepListRead.Unreadable($"not valid JSON: {corrupt.Message}");
    }
  }

  private static KeepListRead FromRoot(JsonElement root)
  {
    if (root.ValueKind != JsonValueKind.Object)
    {
      return new KeepListRead.Unreadable("the file is not a JSON object");
    }

    // A file without a version key is read as version 1, but one that has the key must hold
    // exactly the integer 1, so "version": 2 or "version": "1" makes it unreadable.
    if (root.TryGetProperty("version", out JsonElement version) && !IsInt(version, Version))
    {
      return new KeepListRead.Unreadable(
        $"version {version.GetRawText()} is not one this Storage Hub reads");
    }

    if (!root.TryGetProperty("keep", out JsonElement entries) || entries.ValueKind != JsonValueKind.Array)
    {
      return new KeepListRead.Unreadable("there is no \"keep\" list");
    }

    KeepList list = KeepList.Empty;
    foreach (JsonElement entryElement in entries.EnumerateArray())
    {
      if (!TryEntry(entryElement, out int configId, out int amount))
      {
        return new KeepListRead.Unreadable(
          $"an entry is not {{\"item\": id, \"amount\": n}}: {entryElement.GetRawText()}");
      }
      // Checked before With, so a second entry for an item rejects the whole file:
      // [{"item":114,"amount":5},{"item":114,"amount":9}] gives "item 114 is listed twice". Any
      // failing entry returns at once and no partial list survives.
      if (list.Has(configId))
      {
        return new KeepListRead.Unreadable($"item {configId} is listed twice");
      }
      list = list.With(configId, amount);
    }
    return new KeepListRead.Loaded(list);
  }

  /// <summary>
  /// One entry as its item id and its amount, or no pair: a missing or mistyped
  /// field, or a number that is not an int, makes the entry unreadable.
  /// </summary>
  private static bool TryEntry(JsonElement entry, out int configId, out int amount)
  {
    // Both outs are set first because the chain can stop before either TryGetInt32 assigns them. A
    // value such as 1.5 or 3000000000 fails TryGetInt32, while any int, zero or negative included,
    // passes as the amount.
    configId = 0;
    amount = 0;
    return entry.ValueKind == JsonValueKind.Object
      && entry.TryGetProperty("item", out JsonElement item) && item.ValueKind == JsonValueKind.Number
      && item.TryGetInt32(out configId)
      && entry.TryGetProperty("amount", out JsonElement amountElement) && amountElement.ValueKind == JsonValueKind.Number
      && amountElement.TryGetInt32(out amount);
  }

  /// <summary>Whether an element is a JSON integer with this value.</summary>
  private static bool IsInt(JsonElement element, int wanted) =>
    element.ValueKind == JsonValueKind.Number
    && element.TryGetInt32(out int number)
    && number == wanted;
}

/// <summary>How a keep list edit ended: saved, not tried because the file was not read, or not saved.</summary>
public enum KeepEdit
{
  Saved,
  NotRead,
  NotSaved,
}

/// <summary>
/// Where the keep list is kept: Read never throws, TryCopyAside never overwrites, and TryWrite
/// replaces the file whole.
/// </summary>
public interface IKeepListStore
{
  string Name { get; }

  StoredText Read();

  bool TryCopyAside(string suffix, out string why);

  bool TryWrite(string text, out string why);
}

/// <summary>
/// The player's keep list, in memory - read when the keeper is given its store -
/// and what changes it. Every change is written to the store before it is taken
/// into the list.
/// </summary>
public sealed class KeepListKeeper
{
  private readonly IKeepListStore _store;
  private readonly Func<DateTime> _now;
  private readonly Action<string> _log;

  public KeepListKeeper(IKeepListStore store, Func<DateTime> now, Action<string> log)
  {
    _store = store;
    _now = now;
    _log = log;
    // Read runs last, after every field is set, because it uses the store, the clock and the log;
    // no keeper exists without one read attempt behind it.
    Read();
  }

  /// <summary>What the file asks for (empty until it is read).</summary>
  public KeepList List { get; private set; } = KeepList.Empty;

  /// <summary>Whether the list can be trusted: the file was read, was missing, or was unreadable and copied aside.</summary>
  public bool IsRead { get; private set; }

  /// <summary>
  /// Re-reads the file if reading it failed the last time, so a fix made while
  /// the game runs is picked up without a restart. A healthy read is not repeated.
  /// </summary>
  /// <returns>Whether the list is to be followed (what <see cref="IsRead"/> now says).</returns>
  public bool TryRead()
  {
    // Once IsRead is true nothing sets it false again, so later calls never re-read the file and
    // edits made to it outside the game are not picked up.
    if (!IsRead)
    {
      Read();
    }
    return IsRead;
  }

  /// <summary>
  /// Edits the list and writes the file, all together: the list only changes
  /// once the file holds the change.
  /// </summary>
  public KeepEdit Change(Func<KeepList, KeepList> edit)
  {
    // A file that could not be read is not overwritten by an edit.
    if (!TryRead())
    {
      return KeepEdit.NotRead;
    }
    // The edit receives the current list. If TryWrite fails, List keeps its old value, so memory
    // never runs ahead of the file.
    KeepList next = edit(List);
    if (!_store.TryWrite(KeepListJson.Write(next), out string why))
    {
      _log($"saving the keep list {_store.Name} failed: {why}");
      return KeepEdit.NotSaved;
    }
    List = next;
    return KeepEdit.Saved;
  }

  private void Read()
  {
    switch (_store.Read())
    {
      // A missing file counts as read with an empty list, so Change goes ahead and its write
      // supplies the file.
      case StoredText.Missing:
        Accept(KeepList.Empty);
        break;
      case StoredText.Found found:
        FromText(found.Text);
        break;
      case StoredText.Failed failed:
        Refuse($"the keep list {_store.Name} could not be read ({failed.Why}); it is left as it is and changes wait until it can be read");
        break;
      default:
        throw new InvalidOperationException("unknown stored text");
    }
  }

  /// <summary>The file's text as this plugin's keep list.</summary>
  private void FromText(string text)
  {
    switch (KeepListJson.Read(text))
    {
      case KeepListRead.Loaded loaded:
        Accept(loaded.List);
        _log($"keep list: {loaded.List.Amounts.Count} item(s) from {_store.Name}");
        break;
      case KeepListRead.Unreadable unreadable:
        SetAside(unreadable.Why);
        break;
      default:
        throw new InvalidOperationException("unknown keep list read");
    }
  }

  /// <summary>
  /// The file is not one this version reads: it is copied aside and the list is
  /// the same one a missing file gives - no keep. Failing to copy it aside is the
  /// one outcome that can't be reconciled, so nothing is accepted and the keeper
  /// is marked as not read.
  /// </summary>
  private void SetAside(string unreadableWhy)
  {
    // The suffix stamps the read time to the second, year first, and uses the invariant culture so
    // the name does not vary with the player's locale.
    string aside = ".broken-" + _now().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
    if (!_store.TryCopyAside(aside, out string why))
    {
      Refuse($"the keep list {_store.Name} is not one this version reads ({unreadableWhy}) and copying it aside failed ({why}); it is left as it is and changes wait until it can be read");
      return;
    }
    // The empty list is accepted only after the copy succeeds: IsRead becoming true lets the next
    // Change overwrite the unreadable file, which is why a failed copy goes to Refuse instead.
    Accept(KeepList.Empty);
    _log(
      $"the keep list {_store.Name} is not one this version reads ({unreadableWhy}); it was copied to {_store.Name}{aside} and the list starts empty");
  }

  private void Accept(KeepList list)
  {
    List = list;
    IsRead = true;
  }

  private void Refuse(string why)
  {
    // Both failure paths leave the list empty and IsRead false, so the next TryRead retries and
    // Change returns NotRead without writing.
    List = KeepList.Empty;
    IsRead = false;
    _log(why);
  }
}

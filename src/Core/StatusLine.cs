/*
 * Tracks the single status line under the hub and classifies its tone. StatusLine remembers what
 * the client currently shows and whether that text is the idle not-ready message; Refreshed
 * returns text only when the line must change, while Result always overwrites. StatusTone matches
 * a line against patterns built from each catalog phrase in both languages, checking failure, then
 * warning, then success.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace StorageHub.Core;

/// <summary>The one line under the hub's buttons.</summary>
public sealed class StatusLine
{
	/// <summary>
	/// What the client is showing now, and whether that text came from the idle not-ready check
	/// rather than from a result.
	/// </summary>
	private string _shown = "";
	private bool _isNotReadyShown;

	/// <summary>The station closed, or the next open must reload: nothing shown, no idle line due.</summary>
	public void Cleared()
	{
		_shown = "";
		_isNotReadyShown = false;
	}

	/// <summary>A result line wins the slot until the next refresh replaces it.</summary>
	public string Result(string status)
	{
		_shown = status;
		_isNotReadyShown = false;
		return status;
	}

	/// <summary>What the idle loop sends for this tick; null when the line already reads it.</summary>
	public string? Refreshed(string? notReady)
	{
		// With nothing blocking, only a standing not-ready line is blanked, by returning an empty
		// string; a result line stays put and null means nothing to send.
		if (notReady == null) return _isNotReadyShown ? Show("", isNotReady: false) : null;
		// A not-ready text that equals the shown line is adopted as not-ready without being
		// resent, so a later tick with nothing blocking can blank it.
		if (notReady == _shown)
		{
			_isNotReadyShown = true;
			return null;
		}
		return Show(notReady, isNotReady: true);
	}

	private string Show(string text, bool isNotReady)
	{
		_shown = text;
		_isNotReadyShown = isNotReady;
		return text;
	}
}

/// <summary>
/// The status tone the client styles by, read from the line's words alone: Result and the
/// idle NotReady both reach the page as this one line, and a catalog change gets no code.
/// A chinese failure and an english warning share no word, so the patterns know both.
/// </summary>
public static class StatusTone
{
	// Tested in order: a line naming both a failed store and what still took (moved 5, 2 stayed)
	// is a failure, which is why warnings lie above successes.
	private static readonly Regex[] Bad = Patterns(
		Texts.Failed, Texts.KeepNotRead, Texts.KeepNotSaved, Texts.NotAvailable,
		Texts.NoBag, Texts.DeliveryUnread);
	private static readonly Regex[] Warn = Patterns(Texts.Nowhere, Texts.Stayed, Texts.StayedIn, Texts.DeliveryNoTaker);
	private static readonly Regex[] Ok = Patterns(
		Texts.Moved.One, Texts.Moved.Many, Texts.DeliveryMoved, Texts.Keeping, Texts.KeepingNone, Texts.OffKeepList);

	/// <summary>"bad", "warn", "ok", or "" when the text is neither a problem nor news.</summary>
	public static string Of(string? text)
	{
		// Empty or null text is never classed as news.
		if (string.IsNullOrEmpty(text)) return "";
		// The first tone that matches wins, so a line carrying both a failure phrase and a success
		// phrase reads as bad.
		if (Bad.Any(pattern => pattern.IsMatch(text))) return "bad";
		if (Warn.Any(pattern => pattern.IsMatch(text))) return "warn";
		return Ok.Any(pattern => pattern.IsMatch(text)) ? "ok" : "";
	}

	// One pattern per phrase in either language: each slot is a count or a name, so the
	// literal between slots is the fingerprint, the same words in the same order.
	private static Regex[] Patterns(params Phrase[] phrases) =>
		phrases.SelectMany(phrase => new[] { phrase.En, phrase.Zh }).Select(Pattern).ToArray();

	/// <summary>
	/// Example: the format "moved {0} to {1}" splits into "moved ", " to " and "", and becomes an
	/// unanchored "moved .*? to .*?" that matches anywhere in a line; Singleline lets a slot span
	/// line breaks.
	/// </summary>
	private static Regex Pattern(string format) => new(string.Join(
		".*?", Regex.Split(format, @"\{\d\}").Select(Regex.Escape)), RegexOptions.Singleline);
}

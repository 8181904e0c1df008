/*
 * Builds the script that sets the page's word table and toggle key. Both language tables are
 * assembled once, when the type loads. The last full script is reused while the language and key
 * stay the same.
 */
using System.Linq;

namespace StorageHub.Core;

/// <summary>
/// The dictionary a Page reads to name its buttons, in the language its Menu is in.
/// </summary>
public static class PageWords
{
    private sealed record Built(bool IsChinese, string ToggleKey, string Script);

    private static Built? _last;

    /// <remarks>
    /// Called repeatedly with the same two values, so the last script is kept and returned rather
    /// than assembled afresh.
    /// </remarks>
    public static string Script(bool isChinese, string toggleKey)
    {
        // Read once into a local, so the comparison and the returned script come from the same
        // record even if another call replaces the field.
        var last = _last;
        if (last != null && last.IsChinese == isChinese && last.ToggleKey == toggleKey)
        {
            return last.Script;
        }
        return (_last = new(isChinese, toggleKey, (isChinese ? Chinese : English) +
            $"window.__storagehubToggleKey={HubView.Str(toggleKey)};")).Script;
    }

    /// <summary>
    /// Joins each word pair of Texts.Page as key:value, with the value picked for the language,
    /// into one object assignment.
    /// </summary>
    private static string Statement(bool isChinese) =>
        "window.__storagehubWords={" + string.Join(",", Texts.Page.Select(word =>
            HubView.Str(word.Key) + ":" + HubView.Str(word.Phrase.Pick(isChinese)))) + "};";

    private static readonly string English = Statement(false);

    private static readonly string Chinese = Statement(true);
}

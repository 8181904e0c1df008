/*
 * Rewrites the names of chosen tabs in a JSON array of tab objects, and returns the input as it is
 * for anything it cannot read.
 */
namespace StorageHub.Core;

using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Renames the tabs of a backpack config by their position, pure so the tests do not need
/// the game.
/// </summary>
public static class BagTabNames
{
    static readonly JsonSerializerOptions Output = new JsonSerializerOptions
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// The tabs of a backpack config with the name given for its position renamed, or the
    /// config unchanged if there is nothing to rename or it is not a list of tabs.
    /// </summary>
    public static string Rename(string tabsJson, IReadOnlyDictionary<int, string> namesByIndex)
    {
        if (string.IsNullOrEmpty(tabsJson) || namesByIndex.Count == 0)
        {
            // A null config comes back as an empty string, not as null.
            return tabsJson ?? "";
        }

        JsonNode? root;
        try
        {
            root = JsonNode.Parse(tabsJson);
        }
        catch (JsonException)
        {
            return tabsJson;
        }

        if (root is not JsonArray tabs)
        {
            return tabsJson;
        }

        foreach (var (index, name) in namesByIndex)
        {
            // Indices outside the array and entries that are not objects are skipped without
            // error.
            if (index >= 0 && index < tabs.Count && tabs[index] is JsonObject tab)
            {
                tab["name"] = name;
            }
        }

        // The result is written out compactly, so the input's whitespace is lost even when every
        // tab keeps its name.
        return tabs.ToJsonString(Output);
    }
}

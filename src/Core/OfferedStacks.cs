/*
 * Reads the set of stack ids from a JSON offer. Blank input gives an empty set, while any
 * malformed part makes the whole result null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace StorageHub.Core;

public static class OfferedStacks
{
    public static IReadOnlySet<long>? Read(string offerJson)
    {
        var shown = new HashSet<long>();
        if (string.IsNullOrWhiteSpace(offerJson)) return shown;

        try
        {
            using var document = JsonDocument.Parse(offerJson);
            // A root that is not an array, an element that is not an object or has no id, or an
            // unreadable id rejects the whole offer rather than skipping it.
            if (document.RootElement.ValueKind != JsonValueKind.Array) return null;

            foreach (var element in document.RootElement.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.Object ||
                    !element.TryGetProperty("id", out var idElement))
                    return null;

                if (IdOf(idElement) is not { } id) return null;
                // Duplicate ids collapse into one set entry.
                shown.Add(id);
            }

            return shown;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static long? IdOf(JsonElement id)
    {
        // Accepts an id written as the number 42 or the string "42". The number 1.5 fails
        // TryGetInt64, and " 42" fails because only a leading sign is allowed.
        if (id.ValueKind == JsonValueKind.Number && id.TryGetInt64(out var value)) return value;
        if (id.ValueKind == JsonValueKind.String &&
            long.TryParse(id.GetString(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value)) return value;
        return null;
    }
}

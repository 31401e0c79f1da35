/*
 * Converts allow-list entries to and from indented camel-case JSON, leaving out null properties
 * when writing. Both directions share one options instance, so names written by Serialize match
 * what Deserialize reads.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AppGuard.Core.AllowList;

public static class AllowListSerializer
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static string Serialize(IReadOnlyList<AllowListEntry> entries)
    {
        return JsonSerializer.Serialize(entries, JsonOptions);
    }

    public static IReadOnlyList<AllowListEntry> Deserialize(string json)
    {
        // A JSON literal null deserializes to null, so callers get an empty list instead;
        // malformed JSON still throws JsonException.
        return JsonSerializer.Deserialize<List<AllowListEntry>>(json, JsonOptions)
            ?? new List<AllowListEntry>();
    }
}

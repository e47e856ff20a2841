/*
 * The payload header's key check: ReadHeader accepts a JSON object only when it carries exactly
 * the keys it names, so an unknown, missing or repeated key fails before any value is read.
 */
using System.Text.Json;

namespace JalveTo.SierraCompiler;

internal static partial class NativeMonkeyAssetPayload
{
    /// <summary>
    /// Requires an object whose property names are exactly names, compared by ordinal equality,
    /// each present once; otherwise Require throws InvalidDataException.
    /// </summary>
    private static void ExactKeys(JsonElement element, params string[] names)
    {
        Require(element.ValueKind == JsonValueKind.Object, "Invalid payload header fields.");
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (JsonProperty property in element.EnumerateObject())
            Require(names.Contains(property.Name, StringComparer.Ordinal) && seen.Add(property.Name), "Invalid payload header fields.");
        Require(seen.Count == names.Length, "Invalid payload header fields.");
    }
}

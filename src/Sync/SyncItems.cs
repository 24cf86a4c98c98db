/*
 * Converts snippets and vault headers to and from the JSON items that sync exchanges, and
 * fingerprints items by hashing their serialized form. FromSnippet and FromVault build a
 * JsonObject with a type tag and a version, then copy it into a JsonElement. ToSnippet and ToVault
 * check the tag and return null when it does not match, filling absent fields with defaults. Hash
 * depends on the exact text written, so the property order in the builders affects it.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dravifen.Core.Security;

namespace Dravifen.Core.Sync;

public static class SyncItems
{
    public static readonly Guid VaultId = Guid.Parse("00000000-0000-4000-8000-000000000001");

    public static JsonElement FromSnippet(Snippet snippet)
    {
        var item = new JsonObject
        {
            ["type"] = "snippet",
            ["v"] = 1,
            ["abbreviations"] = new JsonArray([.. snippet.Abbreviations.Select(a => (JsonNode)a)])
        };
        // A protected snippet carries only its sealed text, never the plain expansion, and a null
        // Encrypted is written as an empty string.
        if (snippet.Protected) item["sealed_expansion"] = snippet.Encrypted ?? "";
        else item["expansion"] = snippet.Expansion;
        item["description"] = snippet.Description;
        item["folder"] = snippet.Folder;
        item["case"] = snippet.Case.ToString();
        // Left out when unset, so ToSnippet reads it back as null.
        if (snippet.LineBreaks is { } lineBreaks) item["line_breaks"] = lineBreaks.ToString();
        item["trigger"] = snippet.Trigger.ToString();
        // Dates keep whole seconds with no offset, so fractions of a second and the DateTime kind
        // do not round-trip.
        item["created"] = FormatDate(snippet.Created);
        item["modified"] = FormatDate(snippet.Modified);
        return JsonSerializer.SerializeToElement(item);
    }

    public static Snippet? ToSnippet(Guid id, JsonElement item)
    {
        if (Text(item, "type") != "snippet" || !item.TryGetProperty("v", out var version) || version.GetInt32() != 1)
            return null;
        var abbreviations = item.TryGetProperty("abbreviations", out var values) && values.ValueKind == JsonValueKind.Array
            ? values.EnumerateArray().Select(a => a.GetString() ?? "").Where(a => a.Length > 0).ToList()
            : [];
        var sealedExpansion = Text(item, "sealed_expansion");
        // Any sealed_expansion, even an empty one, marks the snippet protected and drops any plain
        // expansion in the same item.
        var expansion = sealedExpansion is null ? Text(item, "expansion") ?? "" : "";
        return new Snippet(
            abbreviations,
            expansion,
            Text(item, "description") ?? "",
            Enum.TryParse<CaseMode>(Text(item, "case"), out var caseMode) ? caseMode : CaseMode.Match,
            Enum.TryParse<TriggerFlags>(Text(item, "trigger"), out var trigger) ? trigger : TriggerFlags.Default,
            Text(item, "folder") ?? "",
            ParseDate(Text(item, "created")),
            ParseDate(Text(item, "modified")),
            sealedExpansion is not null,
            sealedExpansion,
            id,
            Enum.TryParse<LineBreakMode>(Text(item, "line_breaks"), out var lineBreaks) ? lineBreaks : null);
    }

    public static JsonElement FromVault(VaultHeader header) => JsonSerializer.SerializeToElement(new JsonObject
    {
        ["type"] = "vault",
        ["v"] = 1,
        ["salt"] = header.Salt,
        ["iterations"] = header.Iterations,
        ["verifier"] = header.Verifier
    });

    public static VaultHeader? ToVault(JsonElement item) =>
        Text(item, "type") != "vault" || !item.TryGetProperty("iterations", out var iterations) ? null
            : new VaultHeader(Text(item, "salt") ?? "", iterations.GetInt32(), Text(item, "verifier") ?? "");

    /// <summary>
    /// Uppercase hex SHA-256 of the compact JSON text, so the same fields written in another order
    /// give another hash.
    /// </summary>
    public static string Hash(JsonElement item) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(item))));

    /// <summary>
    /// Null when the field is missing or is not a JSON string.
    /// </summary>
    private static string? Text(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static string? FormatDate(DateTime? value) =>
        value?.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

    private static DateTime? ParseDate(string? value) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var date) ? date : null;
}

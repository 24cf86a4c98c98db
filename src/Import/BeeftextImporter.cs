/*
 * Reads a Beeftext JSON combo list and turns each usable combo into a snippet. Parse first maps
 * group uuids to group names, then walks the combos: it skips disabled or incomplete ones,
 * rewrites #{...} variables into %(...) macros with Convert, and files each snippet under
 * "Beeftext" or "Beeftext/<group>". Entries left out are counted as skipped, and kept snippets
 * with any unconverted variable are counted as adjusted.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dravifen.Core.Import;

/// <summary>
/// The Beeftext keyword library — <c>%userprofile%/AppData/Roaming/beeftext/comboList.json</c>.
/// Its date and time macros follow the OS culture, so the converter is given an explicit culture.
/// </summary>
public static partial class BeeftextImporter
{
    public static string DefaultFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "beeftext", "comboList.json");

    /// <summary>
    /// Uses the current culture, so date and time variables follow this machine's short date and
    /// time patterns.
    /// </summary>
    public static ImportedLibrary Load(string file) =>
        Parse(File.ReadAllText(file), CultureInfo.CurrentCulture);

    public static ImportedLibrary Parse(string json, CultureInfo culture)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;

        // `group` is the uuid of a group; the group's own `name` is the folder.
        var groups = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A missing or non-array "groups" leaves the map empty, so every combo lands in the plain
        // "Beeftext" folder.
        if (root.TryGetProperty("groups", out JsonElement groupList) && groupList.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement group in groupList.EnumerateArray())
            {
                string? uuid = Text(group, "uuid");
                // Groups without a uuid are ignored. A repeated uuid keeps the last name, and a
                // missing name is stored as "", which counts as no group.
                if (uuid != null)
                    groups[uuid] = Text(group, "name") ?? "";
            }
        }

        var snippets = new List<Snippet>();
        int skipped = 0;
        int adjusted = 0;

        IEnumerable<JsonElement> combos =
            root.TryGetProperty("combos", out JsonElement comboList) && comboList.ValueKind == JsonValueKind.Array
                ? comboList.EnumerateArray()
                : Enumerable.Empty<JsonElement>();

        foreach (JsonElement combo in combos)
        {
            // Text yields null for non-string values, so a keyword given as a number also falls
            // through to the alternative property.
            string? abbrev = Text(combo, "keyword") ?? Text(combo, "comboText");
            string? expansion = Text(combo, "snippet") ?? Text(combo, "substitutionText");
            // Only a JSON false disables a combo; an absent property, or even "enabled": 0, counts
            // as enabled.
            bool enabled = !combo.TryGetProperty("enabled", out JsonElement enabledElement)
                           || enabledElement.ValueKind != JsonValueKind.False;

            // An empty abbreviation is skipped, but an empty expansion string is kept.
            if (string.IsNullOrEmpty(abbrev) || expansion == null || !enabled)
            {
                skipped++;
                continue;
            }

            (string text, bool complete) = Convert(expansion, culture);
            if (!complete) adjusted++;

            string? groupId = Text(combo, "group");
            // An unknown uuid or an empty group name falls back to the root folder; group "Work"
            // gives "Beeftext/Work".
            string? groupName = groupId != null && groups.TryGetValue(groupId, out string? name) && name.Length > 0 ? name : null;
            string folder = groupName != null ? "Beeftext/" + groupName : "Beeftext";

            string description = Text(combo, "name") is {Length: > 0} named ? named : (Text(combo, "description") ?? "");

            // ToString gives a string element's value or a number's raw text; anything containing
            // "loose" triggers instantly, anything else also requires a word start.
            bool loose = combo.TryGetProperty("matchingMode", out JsonElement mode)
                         && mode.ToString().Contains("loose", StringComparison.OrdinalIgnoreCase);

            snippets.Add(ImportDefaults.Snippet(
                new[] {abbrev},
                text,
                description,
                folder,
                loose ? TriggerFlags.Instant : TriggerFlags.WordStart | TriggerFlags.Instant));
        }

        return new ImportedLibrary(snippets, skipped, adjusted);
    }

    /// <summary>
    /// Matches #{...} with no braces inside, so nested braces are not treated as one variable.
    /// </summary>
    [GeneratedRegex(@"#\{([^{}]+)\}")]
    private static partial Regex VariablePattern();

    private static (string Text, bool Complete) Convert(string text, CultureInfo culture)
    {
        bool complete = true;
        var dateFormat = culture.DateTimeFormat;

        // The pattern runs over the already escaped text, so the macros it inserts are not escaped
        // again.
        string result = VariablePattern().Replace(MacroConversion.EscapeLiteral(text), match =>
        {
            string spec = match.Groups[1].Value;
            // Splits at the first colon only, so "dateTime:HH:mm" gives name "dateTime" and
            // parameter "HH:mm".
            int colon = spec.IndexOf(':');
            string name = colon < 0 ? spec : spec[..colon];
            string param = colon < 0 ? "" : spec[(colon + 1)..];

            switch (name)
            {
                case "clipboard": return "%(clipboard)";
                case "cursor": return "%(cursor)";
                case "date": return MacroConversion.FromDatePattern(dateFormat.ShortDatePattern);
                case "time": return MacroConversion.FromDatePattern(dateFormat.ShortTimePattern);
                case "dateTime":
                    // An explicit pattern wins; otherwise the culture's short date and short time
                    // are joined with a space.
                    return MacroConversion.FromDatePattern(param.Length > 0
                        ? param
                        : dateFormat.ShortDatePattern + " " + dateFormat.ShortTimePattern);
                case "combo":
                    // A combo reference without a keyword is left as written and marks the snippet
                    // adjusted.
                    if (param.Length > 0) return "%(Abbrev " + param + ")";
                    complete = false;
                    return match.Value;
                case "input":
                    return param.Length > 0 ? "%(Input " + param + ")" : "%(Input)";
                // Names are matched case-sensitively, so "Date" or any unknown variable stays
                // verbatim and marks the snippet adjusted.
                default:
                    complete = false;
                    return match.Value;
            }
        });

        return (result, complete);
    }

    private static string? Text(JsonElement element, string property)
    {
        return element.TryGetProperty(property, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }
}

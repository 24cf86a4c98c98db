/*
 * Imports Espanso YAML match files, either one file or every .yml/.yaml file under a folder, into
 * snippets whose folders follow the file's relative path. Load hands each file to Parse, which
 * deserializes it into MatchFile, Match and Variable objects. Parse keeps matches that have a
 * trigger and a body and no regex trigger. Convert then rewrites $|$ and {{var}} references using
 * the global vars followed by the match's own vars. Load sums the per-file counts.
 */
using System.Text.RegularExpressions;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Dravifen.Core.Import;

/// <summary>
/// Espanso's match files: YAML whose matches declare the variables their replacements use.
/// </summary>
public static partial class EspansoImporter
{
    public static string DefaultMatchDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "espanso", "match");

    /// <summary>A folder of match files — effectively the whole library — or one file.</summary>
    public static ImportedLibrary Load(string path)
    {
        // Relative folder names are taken from the given folder, or from a single file's parent
        // folder.
        string root = Directory.Exists(path) ? path : Path.GetDirectoryName(Path.GetFullPath(path)) ?? "";
        // Files are sorted case-insensitively, so snippets come out in the same order on each run.
        List<string> files = Directory.Exists(path)
            ? Directory.EnumerateFiles(path, "*.*", SearchOption.AllDirectories)
                 .Where(f => f.EndsWith(".yml", StringComparison.OrdinalIgnoreCase)
                          || f.EndsWith(".yaml", StringComparison.OrdinalIgnoreCase))
                 .Order(StringComparer.OrdinalIgnoreCase).ToList()
            : new List<string> {path};

        var snippets = new List<Snippet>();
        int skipped = 0, adjusted = 0;
        foreach (string file in files)
        {
            // "base.yml" at the root gives "Espanso/base", and "sub/x.yaml" gives "Espanso/sub/x"
            // with forward slashes.
            string folder = "Espanso/" + Path.ChangeExtension(Path.GetRelativePath(root, file), null)
                .Replace('\\', '/');
            (IReadOnlyList<Snippet> fileSnippets, int fileSkipped, int fileAdjusted) = Parse(File.ReadAllText(file), folder);
            snippets.AddRange(fileSnippets);
            skipped += fileSkipped;
            adjusted += fileAdjusted;
        }

        return new ImportedLibrary(snippets, skipped, adjusted);
    }

    /// <summary>
    /// Underscored naming maps keys such as global_vars and propagate_case onto the properties, and
    /// any other keys are ignored.
    /// </summary>
    private static readonly IDeserializer Yaml = new DeserializerBuilder()
        .WithNamingConvention(UnderscoredNamingConvention.Instance)
        .IgnoreUnmatchedProperties()
        .Build();

    public static ImportedLibrary Parse(string yaml, string folder)
    {
        // An empty document deserializes to null and is treated as a file with no matches.
        MatchFile file = Yaml.Deserialize<MatchFile>(yaml) ?? new MatchFile();
        List<Variable> globalVars = file.GlobalVars ?? new List<Variable>();

        var snippets = new List<Snippet>();
        int skipped = 0;
        int adjusted = 0;

        foreach (Match match in file.Matches ?? new List<Match>())
        {
            // Merges trigger and triggers, dropping empties and duplicates: triggers [":a", ":b"]
            // plus trigger ":a" give [":a", ":b"].
            List<string> abbreviations = (match.Triggers ?? new List<string>()).Append(match.Trigger)
                .Where(t => !string.IsNullOrEmpty(t))
                .Select(t => t!)
                .Distinct()
                .ToList();
            // replace takes precedence over markdown, then html; markdown and html bodies are kept
            // as raw text.
            string? body = match.Replace ?? match.Markdown ?? match.Html;

            // Regex triggers have no abbreviation to map onto.
            if (abbreviations.Count == 0 || body == null || match.Regex != null)
            {
                skipped++;
                continue;
            }

            (string text, bool complete) = Convert(body, globalVars.Concat(match.Vars ?? new List<Variable>()).ToArray());
            if (!complete) adjusted++;

            // word: true gives a delimited trigger and propagate_case: true gives adaptive case;
            // anything else keeps the instant, exact-case defaults.
            snippets.Add(ImportDefaults.Snippet(
                abbreviations,
                text,
                match.Label ?? "",
                folder,
                match.Word == true ? TriggerFlags.Delimited : TriggerFlags.Instant,
                match.PropagateCase == true ? CaseMode.Adapt : CaseMode.Exact));
        }

        return new ImportedLibrary(snippets, skipped, adjusted);
    }

    #pragma warning disable CS0649
    // Populated by YamlDotNet reflection; the warning cannot see that.
    private sealed class MatchFile
    {
        public List<Match>? Matches { get; set; }
        public List<Variable>? GlobalVars { get; set; }
    }

    private sealed class Match
    {
        public string? Trigger { get; set; }
        public List<string>? Triggers { get; set; }
        public string? Regex { get; set; }
        public string? Replace { get; set; }
        public string? Markdown { get; set; }
        public string? Html { get; set; }
        public string? Label { get; set; }
        public bool? Word { get; set; }
        public bool? PropagateCase { get; set; }
        public List<Variable>? Vars { get; set; }
    }

    private sealed class Variable
    {
        public string Name { get; set; } = "";
        public string Type { get; set; } = "";
        /// <summary>
        /// Values are untyped because YAML params vary; only a string "format" entry is used.
        /// </summary>
        public Dictionary<string, object?>? Params { get; set; }
    }
    #pragma warning restore CS0649

    /// <summary><c>{{name}}</c>, declared by a <c>clipboard</c> or a <c>date</c> var.</summary>
    [GeneratedRegex(@"\{\{\s*([A-Za-z0-9_\-\.]+)\s*\}\}")]
    private static partial Regex VariablePattern();

    private static (string Text, bool Complete) Convert(string text, IReadOnlyList<Variable> vars)
    {
        bool complete = true;

        // `$|$` is espanso's own cursor marker.
        string result = MacroConversion.EscapeLiteral(text).Replace("$|$", "%(cursor)", StringComparison.Ordinal);

        // Runs after escaping and cursor replacement, so the macros inserted here are not escaped.
        result = VariablePattern().Replace(result, match =>
        {
            string name = match.Groups[1].Value;
            // Match vars come after the global ones, so a match var overrides a global var with
            // the same name.
            Variable? variable = vars.LastOrDefault(v => v.Name == name);
            switch (variable?.Type)
            {
                case "clipboard":
                    return "%(clipboard)";
                // A date var without a string format falls through to the default branch.
                case "date" when variable.Params is {} p && p.TryGetValue("format", out object? format) && format is string pattern:
                {
                    string replacement = MacroConversion.FromStrftime(pattern, out bool fit);
                    complete &= fit;
                    return replacement;
                }
                // This branch also covers names that no var declares.
                default:
                    // Shell and script output has no offline form.
                    complete = false;
                    return match.Value;
            }
        });

        return (result, complete);
    }
}

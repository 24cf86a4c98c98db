/*
 * Imports a delimited abbreviation/text export into snippets under a caller-chosen folder and
 * trigger. ReadRows splits the raw text into rows and fields after guessing the delimiter from the
 * first line. Parse locates columns by header names, or falls back to columns 0 and 1 when no
 * header is recognised. Each text cell is either escaped as literal text or translated from
 * TextExpander codes by FromTextExpander. The result reports snippets, skipped rows and adjusted
 * snippets.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.RegularExpressions;

namespace Dravifen.Core.Import;

/// <summary>A plain two-column file — abbreviation and text — in whatever shape the export came in.</summary>
public static partial class CsvImporter
{
    public static ImportedLibrary Load(string file, string folder, TriggerFlags trigger, bool textExpanderCodes)
    {
        return Parse(File.ReadAllText(file), folder, trigger, textExpanderCodes);
    }

    public static ImportedLibrary Parse(string csv, string folder, TriggerFlags trigger, bool textExpanderCodes)
    {
        // A leading byte order mark is removed so the first header name still matches.
        List<List<string>> table = ReadRows(csv.TrimStart('\uFEFF'));
        if (table.Count == 0)
            return new ImportedLibrary(Array.Empty<Snippet>(), 0, 0);

        List<string> header = table[0].Select(h => h.Trim().ToLowerInvariant()).ToList();
        // Returns the first header column whose name is in the list, or -1 when none is.
        int IndexOfAny(string[] names) => header.FindIndex(h => names.Contains(h));
        int abbrev = IndexOfAny(AbbreviationNames);
        int text = IndexOfAny(TextNames);
        int description = IndexOfAny(DescriptionNames);
        int folderIndex = IndexOfAny(FolderNames);

        // With no recognisable header the first column is taken to be the abbreviation — which
        // is what the everyday two-column export looks like.
        bool hasHeader = abbrev >= 0 && text >= 0;
        if (!hasHeader)
        {
            abbrev = 0;
            text = 1;
            description = -1;
            folderIndex = -1;
        }

        var snippets = new List<Snippet>();
        int skipped = 0;
        int adjusted = 0;

        // The first row is data when no header was recognised, so "abc,Hello" imports abbreviation
        // "abc" with text "Hello".
        foreach (List<string> row in table.Skip(hasHeader ? 1 : 0))
        {
            // Out-of-range indexes, including -1 for absent description or folder columns, read as
            // "".
            string Get(int index) => index >= 0 && index < row.Count ? row[index] : "";

            string name = Get(abbrev).Trim();
            // Rows lacking the text column are skipped. Blank rows whose cells are all empty are
            // dropped without counting; an empty text cell that is present is still accepted.
            if (name.Length == 0 || row.Count <= text)
            {
                if (row.Any(c => c.Length > 0)) skipped++;
                continue;
            }

            string expansion;
            bool complete;
            if (textExpanderCodes)
            {
                (expansion, complete) = FromTextExpander(Get(text));
            }
            else
            {
                expansion = MacroConversion.EscapeLiteral(Get(text));
                complete = true;
            }
            if (!complete) adjusted++;

            // Surrounding spaces and slashes are trimmed, so folder "Imported" with cell "/Work/"
            // gives "Imported/Work".
            string folderName = Get(folderIndex).Trim().Trim('/');
            snippets.Add(ImportDefaults.Snippet(
                new[] {name},
                expansion,
                Get(description).Trim(),
                folderName.Length > 0 ? folder + "/" + folderName : folder,
                trigger));
        }

        return new ImportedLibrary(snippets, skipped, adjusted);
    }

    /// <summary>
    /// Matches cursor, clipboard, fill codes up to their closing %, snippet references,
    /// single-letter date codes and %%.
    /// </summary>
    [GeneratedRegex(@"%(?:\||clipboard|fill(?:text|area|popup|part)?:[^%]*%|snippet:[^%]+%|[dejmYyBbAaHIMSp%])")]
    private static partial Regex TextExpanderCode();

    /// <summary>
    /// Captures the value after name= up to the next colon or %.
    /// </summary>
    [GeneratedRegex(@"name=([^:%]*)")]
    private static partial Regex FillName();

    /// <summary>
    /// TextExpander's own codes. Fills other than <c>%filltext:…%</c> become a single-line
    /// prompt and count as adjusted.
    /// </summary>
    private static (string Text, bool Complete) FromTextExpander(string text)
    {
        bool complete = true;
        var result = new StringBuilder();
        // Marks where the previous code ended; the text between codes is escaped and the codes are
        // replaced.
        int last = 0;
        foreach (Match match in TextExpanderCode().Matches(text))
        {
            result.Append(MacroConversion.EscapeLiteral(text.Substring(last, match.Index - last)));
            last = match.Index + match.Length;

            switch (match.Value)
            {
                case "%|":
                    result.Append("%(cursor)");
                    break;
                case "%clipboard":
                    result.Append("%(clipboard)");
                    break;
                case "%%":
                    // A literal % followed by "(" stays doubled, so it is not read as the start of
                    // a macro. Example: "%%(x" stays "%%(x" and "%%5" becomes "%5".
                    result.Append(last < text.Length && text[last] == '(' ? "%%" : "%");
                    break;
                default:
                    if (match.Value.StartsWith("%snippet:", StringComparison.Ordinal))
                    {
                        // Drops the 9 characters of "%snippet:" and the closing %, so
                        // "%snippet:sig%" becomes "%(Abbrev sig)".
                        result.Append("%(Abbrev " + match.Value[9..(match.Value.Length - 1)] + ")");
                    }
                    else if (match.Value.StartsWith("%fill", StringComparison.Ordinal))
                    {
                        // "%fillpopup:name=Size:default=M%" gives "%(Input Size)" and marks the
                        // snippet adjusted, since only filltext maps fully.
                        string name = FillName().Match(match.Value) is {Success: true} named
                            ? named.Groups[1].Value.Trim() : "";
                        result.Append(name.Length > 0 ? "%(Input " + name + ")" : "%(Input)");
                        if (!match.Value.StartsWith("%filltext:", StringComparison.Ordinal)) complete = false;
                    }
                    else
                    {
                        // Date codes that have no exact equivalent clear the complete flag.
                        result.Append(MacroConversion.FromStrftime(match.Value, out bool fit));
                        complete &= fit;
                    }
                    break;
            }
        }
        // The tail after the last code is escaped too; with no codes at all, the whole text is
        // escaped.
        result.Append(MacroConversion.EscapeLiteral(text[last..]));

        return (result.ToString(), complete);
    }

    /// <summary>
    /// Header cells are compared after trimming and lowercasing, so "Snippet Content" matches
    /// exactly one of these entries.
    /// </summary>
    private static readonly string[] AbbreviationNames =
        {"abbreviation", "abbrev", "keyword", "shortcut", "trigger", "autotext"};

    private static readonly string[] TextNames =
        {"snippet", "content", "expansion", "text", "replace", "phrase", "snippet content"};

    private static readonly string[] DescriptionNames = {"label", "description", "name", "title"};

    private static readonly string[] FolderNames = {"folder", "group", "category"};

    /// <summary>A small RFC 4180 reader — quoting, embedded quotes and line breaks in quotes.</summary>
    private static List<List<string>> ReadRows(string csv)
    {
        // The delimiter is whichever dominates the first line.
        string firstLine = csv.Split('\n', 2)[0];
        // A stable sort means ties favour comma, then semicolon, then tab; a first line with none
        // of them uses a comma.
        char delimiter = new[] {',', ';', '\t'}.OrderByDescending(d => firstLine.Count(c => c == d)).First();

        var rows = new List<List<string>>();
        var current = new List<string>();
        var field = new StringBuilder();
        bool quoted = false;

        for (int i = 0; i < csv.Length; i++)
        {
            char c = csv[i];
            // Inside quotes, delimiters and line breaks are kept as text, and a doubled quote adds
            // one quote.
            if (quoted)
            {
                if (c == '"')
                {
                    if (i + 1 < csv.Length && csv[i + 1] == '"') { field.Append('"'); i++; }
                    else quoted = false;
                }
                else field.Append(c);
            }
            else if (c == '"' && field.Length == 0)
            {
                // A quote opens quoting only at the start of a field; a quote in the middle of a
                // field is kept as text.
                quoted = true;
            }
            else if (c == delimiter)
            {
                current.Add(field.ToString());
                field.Clear();
            }
            else if (c == '\n' || c == '\r')
            {
                // CRLF counts as one break, and a lone CR also ends the row.
                if (c == '\r' && i + 1 < csv.Length && csv[i + 1] == '\n') i++;
                current.Add(field.ToString());
                field.Clear();
                rows.Add(current);
                current = new List<string>();
            }
            else field.Append(c);
        }

        // A last line without a trailing break is still added, while a trailing break adds no
        // empty row.
        if (field.Length > 0 || current.Count > 0)
        {
            current.Add(field.ToString());
            rows.Add(current);
        }
        return rows;
    }
}

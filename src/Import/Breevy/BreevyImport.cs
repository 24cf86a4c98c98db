using System.Globalization;
using System.IO;
using System.Text;
using Dravifen.Core.Security;

namespace Dravifen.Core.Import.Breevy;

/// <summary>
/// The snippets and the settings carried by a Breevy install.
/// </summary>
public sealed record BreevyImport(IReadOnlyList<Snippet> Snippets, Settings Settings);

/// <summary>
/// Finds, reads, and translates a Breevy install into Dravifen's own types.
/// </summary>
public static class BreevyImporter
{
    /// <summary>
    /// The folder Breevy keeps its data in.
    /// </summary>
    public static string DefaultDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Breevy");

    /// <summary>
    /// The snippets file within a Breevy folder.
    /// </summary>
    public static string SnippetsPath(string directory) => Path.Combine(directory, "abbreviations.bvy");

    /// <summary>
    /// Whether a Breevy install is present.
    /// </summary>
    /// <param name="directory">The Breevy folder.</param>
    public static bool IsAvailable(string directory) => File.Exists(SnippetsPath(directory));

    /// <summary>
    /// Read everything Breevy stored.
    /// </summary>
    /// <param name="directory">The Breevy folder.</param>
    public static BreevyImport Load(string directory)
    {
        // A missing prefs.lt gives Empty, so Breevy's defaults apply; a missing snippets file
        // throws from ParseFile.
        var prefs = BreevyPrefs.LoadFile(Path.Combine(directory, "prefs.lt"));
        return new BreevyImport(
            Snippets: BvyParser.ParseFile(SnippetsPath(directory)),
            Settings: new Settings
            {
                Delimiters = prefs.Delimiters,
                ClipboardThreshold = prefs.ClipboardThreshold,
            });
    }
}

/// <summary>
/// A value list Breevy keeps in prefs.lt, a text file of quoted keys and values.
/// </summary>
public sealed class BreevyPrefs
{
    /// <summary>
    /// The word boundaries Breevy uses when it has nothing saved.
    /// </summary>
    public const string DefaultDelimiters = ",.?!()<>[]{}:;\"/\\-' \t\n";

    /// <summary>
    /// Breevy's own default for paste as clipboard.
    /// </summary>
    public const int DefaultClipboardThreshold = 3500;

    private readonly IReadOnlyDictionary<string, string> _values;

    private BreevyPrefs(IReadOnlyDictionary<string, string> values)
    {
        _values = values;
    }

    /// <summary>
    /// The word boundaries Breevy treats as the end of a run.
    /// </summary>
    public string Delimiters => Get("delim_chars") ?? DefaultDelimiters;

    /// <summary>
    /// The length above which Breevy pastes by way of the clipboard.
    /// </summary>
    public int ClipboardThreshold =>
        int.TryParse(Get("clipboard_more_than_chars"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : DefaultClipboardThreshold;

    /// <summary>
    /// Get a raw value by key.
    /// </summary>
    /// <param name="key">The preference key.</param>
    public string? Get(string key) => _values.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// An empty set of preferences.
    /// </summary>
    public static BreevyPrefs Empty { get; } = new(new Dictionary<string, string>());

    /// <summary>
    /// Read a prefs.lt file.
    /// </summary>
    /// <param name="path">The file to read.</param>
    public static BreevyPrefs LoadFile(string path) =>
        File.Exists(path) ? Parse(File.ReadAllText(path)) : Empty;

    /// <summary>
    /// Parse the text of a prefs.lt file.
    /// </summary>
    /// <param name="text">The file contents.</param>
    public static BreevyPrefs Parse(string text)
    {
        // A key that appears twice keeps its last value.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var i = 0;
        while (ReadQuoted(text, ref i) is { } key)
        {
            // Skip to the '=' that precedes the value.
            while (i < text.Length && text[i] != '=')
            {
                i++;
            }
            // Steps past the '='; if none was found i is already past the end and the next read
            // returns null.
            i++;
            if (ReadQuoted(text, ref i) is not { } value)
            {
                // A key with no value after it ends parsing, and that key is dropped.
                break;
            }
            values[key] = value;
        }
        return new BreevyPrefs(values);
    }

    /// <summary>
    /// Leaves i just past the closing quote. Text between one value and the next key is skipped as
    /// noise.
    /// </summary>
    private static string? ReadQuoted(string text, ref int i)
    {
        while (i < text.Length && text[i] != '"')
        {
            i++;
        }
        if (i >= text.Length)
        {
            return null;
        }
        i++;

        var result = new StringBuilder();
        while (i < text.Length)
        {
            var ch = text[i++];
            // A backslash takes the next character literally, so \" and \\ stay inside the value;
            // a trailing backslash is kept.
            if (ch == '\\' && i < text.Length)
            {
                result.Append(text[i++]);
                continue;
            }
            if (ch == '"')
            {
                return result.ToString();
            }
            // Carriage returns are dropped so a CRLF file yields values with bare line feeds.
            if (ch != '\r')
            {
                result.Append(ch);
            }
        }
        // An unterminated quote returns what was read up to the end of the text.
        return result.ToString();
    }
}

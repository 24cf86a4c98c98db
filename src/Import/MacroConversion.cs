using System.Text;

namespace Dravifen.Core.Import;

/// <summary>
/// The two directions Dravifen moves snippet text in.
/// </summary>
public static class MacroConversion
{
    /// <summary>
    /// Protect literal text so Dravifen inserts it verbatim.
    /// </summary>
    /// <param name="text">The text to escape.</param>
    public static string EscapeLiteral(string text) =>
        text.Replace("%(", "%%(", StringComparison.Ordinal);

    /// <summary>
    /// Convert a Windows strftime string into a Dravifen expansion.
    /// </summary>
    /// <param name="format">The strftime string.</param>
    /// <param name="complete">False if any specifier could not be converted.</param>
    public static string FromStrftime(string format, out bool complete)
    {
        complete = true;
        var result = new StringBuilder();
        for (var i = 0; i < format.Length; i++)
        {
            // A '%' as the last character never starts a specifier and falls through to be copied
            // as is.
            if (format[i] == '%' && i + 1 < format.Length)
            {
                if (Strftime.TryGetValue(format[i + 1], out var macro))
                {
                    result.Append(macro == "%" && i + 2 < format.Length && format[i + 2] == '(' ? "%%" : macro);
                    // Skips the specifier letter so it is not copied after its macro; "%%" becomes
                    // a single "%", kept doubled before "(" so it is not read as a macro opener.
                    i++;
                    continue;
                }
                // An unknown specifier such as "%Z" is kept verbatim, '%' included, and the result
                // is only flagged incomplete.
                complete = false;
            }
            // A literal "%(" is doubled so Dravifen does not read it as the start of a macro.
            result.Append(format[i] == '%' && i + 1 < format.Length && format[i + 1] == '('
                ? "%%"
                : format[i].ToString());
        }
        return result.ToString();
    }

    /// <summary>
    /// Convert a .NET date pattern, such as d or yyyy, into a Dravifen expansion.
    /// </summary>
    /// <param name="pattern">The .NET date pattern.</param>
    public static string FromDatePattern(string pattern)
    {
        var result = new StringBuilder();
        var i = 0;
        while (i < pattern.Length)
        {
            if (pattern[i] == '\'')
            {
                var end = pattern.IndexOf('\'', i + 1);
                // An unclosed quote takes the rest of the pattern as literal text, so i lands one
                // past the end and the loop stops.
                end = end < 0 ? pattern.Length : end;
                result.Append(EscapeLiteral(pattern[(i + 1)..end]));
                i = end + 1;
                continue;
            }

            // Relies on Pattern's order: the first prefix match wins, so "dddd" must come before
            // "dd" and "d".
            var pair = Pattern.FirstOrDefault(p =>
                string.CompareOrdinal(pattern, i, p.Pattern, 0, p.Pattern.Length) == 0);
            if (pair.Pattern is not null)
            {
                result.Append(pair.Macro);
                i += pair.Pattern.Length;
                continue;
            }

            // Same doubling as EscapeLiteral, applied one character at a time to unquoted text.
            result.Append(pattern[i] == '%' && i + 1 < pattern.Length && pattern[i + 1] == '('
                ? "%%"
                : pattern[i].ToString());
            i++;
        }
        return result.ToString();
    }

    private static readonly Dictionary<char, string> Strftime = new()
    {
        ['d'] = "%(Day)",
        ['e'] = "%(#Day)",
        ['m'] = "%(Month)",
        ['Y'] = "%(Year)",
        ['y'] = "%(YearShort)",
        ['B'] = "%(MonthName)",
        ['b'] = "%(MonthNameShort)",
        ['A'] = "%(WeekdayName)",
        ['a'] = "%(WeekdayNameShort)",
        ['H'] = "%(Hour24)",
        ['I'] = "%(Hour)",
        ['M'] = "%(Minute)",
        ['S'] = "%(Second)",
        ['p'] = "%(AMorPM)",
        ['j'] = "%(#DayOfYear)",
        ['%'] = "%",
    };

    /// <summary>
    /// Longest pattern first.
    /// </summary>
    private static readonly (string Pattern, string Macro)[] Pattern =
    [
        ("dddd", "%(WeekdayName)"), ("ddd", "%(WeekdayNameShort)"),
        ("dd", "%(Day)"), ("d", "%(#Day)"),
        ("MMMM", "%(MonthName)"), ("MMM", "%(MonthNameShort)"),
        ("MM", "%(Month)"), ("M", "%(#Month)"),
        ("yyyy", "%(Year)"), ("yy", "%(YearShort)"),
        ("HH", "%(Hour24)"), ("H", "%(#Hour24)"),
        ("hh", "%(Hour)"), ("h", "%(#Hour)"),
        ("mm", "%(Minute)"), ("m", "%(#Minute)"),
        ("ss", "%(Second)"), ("s", "%(#Second)"),
        ("tt", "%(AMorPM)"), ("AP", "%(AMorPM)"), ("ap", "%(AMorPM)"),
    ];
}

/*
 * Expands macro text into one token stream and then either lists the inputs it asks for or builds
 * an output plan. Flatten parses the text and splices in nested abbreviation expansions, and both
 * InputsNeeded and Render walk its result. Render buffers typed text and flushes it into a single
 * TypeText step whenever a key, wait or launch step must come next, so steps keep their order.
 * Both public methods key unnamed inputs as "#1", "#2" and so on, in order of appearance, so the
 * keys InputsNeeded reports match the ones Render looks up.
 */
using System.Globalization;

namespace Dravifen.Core.Macros;

/// <summary>
/// Turns a parsed macro into output: what to ask for, and what to do.
///
/// The parse stays pure. To know what date math will produce you have to evaluate it, so
/// rendering owns that, along with nested abbreviations and cursor accounting.
/// </summary>
public static class MacroRenderer
{
    /// <summary>Abbreviations can expand into other abbreviations. This stops mutual ones looping forever.</summary>
    private const int MaxNesting = 5;

    /// <summary>
    /// Each unnamed input gets its own request, while named inputs are deduplicated
    /// case-insensitively and keep their first spelling; for example, unnamed, Name, name, unnamed
    /// yields "#1" labelled Text, Name, and "#2" labelled Text 2.
    /// </summary>
    public static IReadOnlyList<InputRequest> InputsNeeded(string text, MacroContext context)
    {
        var requests = new List<InputRequest>();
        var unnamed = 0;
        foreach (var input in Flatten(text, context, 0, []).OfType<InputToken>())
        {
            if (input.Name is null)
            {
                unnamed++;
                requests.Add(new InputRequest($"#{unnamed}", unnamed == 1 ? "Text" : $"Text {unnamed}"));
            }
            else if (!requests.Any(r => r.Key.Equals(input.Name, StringComparison.OrdinalIgnoreCase)))
                requests.Add(new InputRequest(input.Name, input.Name));
        }
        return requests;
    }

    public static OutputPlan Render(string text, MacroContext context)
    {
        var steps = new List<OutputStep>();
        var pending = new System.Text.StringBuilder();
        // Date math is cumulative and only affects date tokens after it: starting from Jan 31,
        // plus one day then plus one month gives Feb 1, then Mar 1.
        var date = context.Now;
        var unnamedInput = 0;
        // Holds the typed count at the first cursor token; the ??= ignores any later cursor
        // tokens.
        int? caret = null;
        // Counts every text element typed so far across all TypeText steps, because key, wait and
        // launch steps add nothing to it.
        var typed = 0;

        void Text(string value)
        {
            pending.Append(value);
            typed += new StringInfo(value).LengthInTextElements;   // caret and selection both count in text elements
        }
        void Flush()
        {
            if (pending.Length == 0) return;
            steps.Add(new TypeText(pending.ToString()));
            pending.Clear();
        }

        foreach (var token in Flatten(text, context, 0, []))
        {
            switch (token)
            {
                case TextToken t:
                    Text(t.Text);
                    break;
                case DateToken d:
                    Text(FormatDate(d.Name, date, context.Culture));
                    break;
                case DateMathToken m:
                    date = Shift(date, m);
                    break;
                case ClipboardToken:
                    Text(Normalize(context.Clipboard() ?? ""));
                    break;
                case InputToken i:
                    {
                        var key = i.Name ?? $"#{++unnamedInput}";
                        // A dictionary's FirstOrDefault returns a default pair with a null Value
                        // when no key matches, so a missing input types nothing.
                        Text(Normalize(context.Inputs.FirstOrDefault(p => p.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value ?? ""));
                        break;
                    }
                case CursorToken:
                    caret ??= typed;
                    break;
                case KeyToken k:
                    Flush();
                    steps.Add(new PressKeys(k.Keys, k.Action));
                    break;
                case DelayToken dl:
                    Flush();
                    steps.Add(new Wait(dl.Duration));
                    break;
                case LaunchToken l:
                    Flush();
                    steps.Add(new LaunchTarget(l.Target, l.Arguments));
                    break;
            }
        }
        Flush();

        // CursorBack is the number of text elements typed after the cursor; with 10 typed and the
        // cursor at 4 it is 6, and with no cursor it is 0.
        return new OutputPlan(steps, caret is null ? 0 : typed - caret.Value);
    }

    /// <summary>
    /// The chain holds the abbreviation names already being expanded on the current path, compared
    /// case-insensitively once copied, so a name that leads back to itself is not expanded again.
    /// If A expands to B and B contains A, the inner A is emitted as literal text.
    /// </summary>
    private static IEnumerable<MacroToken> Flatten(string text, MacroContext context, int depth, HashSet<string> chain)
    {
        foreach (var token in MacroParser.Parse(text))
        {
            if (token is not AbbrevToken a) { yield return token; continue; }

            // Expansion is refused for a repeated name, at depth MaxNesting, or when the lookup
            // returns null, and in each case the token is typed back as text.
            var expansion = depth < MaxNesting && !chain.Contains(a.Name) ? context.FindAbbreviation(a.Name) : null;
            if (expansion is null) { yield return new TextToken("%(Abbrev " + a.Name + ")"); continue; }

            // A fresh set per branch keeps sibling abbreviations from seeing each other's names,
            // so the same abbreviation can appear twice side by side.
            var next = new HashSet<string>(chain, StringComparer.OrdinalIgnoreCase) { a.Name };
            foreach (var inner in Flatten(expansion, context, depth + 1, next))
                yield return inner;
        }
    }

    /// <summary>Canonical line endings, so clipboard and input text type the same everywhere.</summary>
    private static string Normalize(string text) => text.Replace("\r\n", "\n");

    /// <summary>
    /// Any unit not listed, seconds included, falls through to AddSeconds.
    /// </summary>
    private static DateTime Shift(DateTime time, DateMathToken math) => math.Unit switch
    {
        DateUnit.Years => time.AddYears(math.Amount),
        DateUnit.Months => time.AddMonths(math.Amount),
        DateUnit.Days => time.AddDays(math.Amount),
        DateUnit.Hours => time.AddHours(math.Amount),
        DateUnit.Minutes => time.AddMinutes(math.Amount),
        _ => time.AddSeconds(math.Amount),
    };

    /// <summary>
    /// The %d formats. Plain names give zero-padded numbers; names starting with '#'
    /// give plain numbers.
    /// </summary>
    public static string FormatDate(string name, DateTime time, CultureInfo culture) => name.ToLowerInvariant() switch
    {
        "year" => time.ToString("yyyy", CultureInfo.InvariantCulture),
        "yearshort" => time.ToString("yy", CultureInfo.InvariantCulture),
        "month" => time.ToString("MM", CultureInfo.InvariantCulture),
        "monthname" => culture.DateTimeFormat.GetMonthName(time.Month),
        "monthnameshort" => culture.DateTimeFormat.GetAbbreviatedMonthName(time.Month),
        "day" => time.ToString("dd", CultureInfo.InvariantCulture),
        "weekdayname" => culture.DateTimeFormat.GetDayName(time.DayOfWeek),
        "weekdaynameshort" => culture.DateTimeFormat.GetAbbreviatedDayName(time.DayOfWeek),
        "hour" => time.ToString("hh", CultureInfo.InvariantCulture),
        "hour24" => time.ToString("HH", CultureInfo.InvariantCulture),
        "minute" => time.ToString("mm", CultureInfo.InvariantCulture),
        "second" => time.ToString("ss", CultureInfo.InvariantCulture),
        "amorpm" => time.Hour < 12 ? "AM" : "PM",

        "#dayofyear" => time.DayOfYear.ToString(CultureInfo.InvariantCulture),
        "#weekofyear" => CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(time, CalendarWeekRule.FirstDay, DayOfWeek.Sunday).ToString(CultureInfo.InvariantCulture),
        "#dayofweek" => ((int)time.DayOfWeek + 1).ToString(CultureInfo.InvariantCulture),     // 1 = Sunday
        "#dayofweekmon" => (((int)time.DayOfWeek + 6) % 7 + 1).ToString(CultureInfo.InvariantCulture),

        "#day" => time.Day.ToString(CultureInfo.InvariantCulture),
        "#month" => time.Month.ToString(CultureInfo.InvariantCulture),
        "#hour" => time.ToString("%h", CultureInfo.InvariantCulture),
        "#hour24" => time.Hour.ToString(CultureInfo.InvariantCulture),
        "#minute" => time.Minute.ToString(CultureInfo.InvariantCulture),
        "#second" => time.Second.ToString(CultureInfo.InvariantCulture),

        _ => "",
    };
}

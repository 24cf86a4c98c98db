using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Dravifen.Core.Macros;

/// <summary>Turns snippet text into macro tokens.</summary>
public static partial class MacroParser
{
    /// <summary>Break macro-wrapped text into its tokens, leaving plain text alone.</summary>
    public static IReadOnlyList<MacroToken> Parse(string text)
    {
        var tokens = new List<MacroToken>();
        var plain = new StringBuilder();
        var i = 0;

        // Scans left to right; text that is not a recognised macro, including an unclosed or
        // unknown "%(", is kept as plain text.
        while (i < text.Length)
        {
            // A doubled percent sign before a paren types a literal macro opener.
            if (text[i] == '%' && i + 2 < text.Length
                && text[i + 1] == '%' && text[i + 2] == '(')
            {
                plain.Append("%(");
                i += 3;
                continue;
            }

            if (text[i] == '%' && i + 1 < text.Length && text[i + 1] == '(')
            {
                // Searching starts after "%(", so close is never 0; a failed search returns -1,
                // and both fail the "close > 0" check.
                var close = FindClose(text, i + 2);
                if (close > 0 && TryParseMacro(text[(i + 2)..close], out var token))
                {
                    Flush(tokens, plain);
                    tokens.Add(token!);
                    // Resume after the closing paren so the macro body never reaches plain text.
                    i = close + 1;

                    // An Enter press already breaks the line; swallow the line
                    // break that follows it as part of the macro.
                    if (token is KeyToken { Action: KeyAction.Press } key
                        && key.Keys[^1] is "enter" or "return")
                    {
                        // Handles both "\r\n" and a bare "\n", but only one line break is
                        // swallowed.
                        if (i < text.Length && text[i] == '\r') i++;
                        if (i < text.Length && text[i] == '\n') i++;
                    }
                    continue;
                }
            }

            plain.Append(text[i]);
            i++;
        }

        // Trailing plain text becomes the last token; an empty input gives an empty list.
        Flush(tokens, plain);
        return tokens;
    }

    /// <summary>True when the text holds at least one recognised macro.</summary>
    public static bool HasMacros(string text) =>
        text.Contains("%(", StringComparison.Ordinal)
        && Parse(text).Any(t => t is not TextToken);

    private static void Flush(List<MacroToken> tokens, StringBuilder plain)
    {
        // Never emits an empty TextToken, so two macros in a row produce no text token between
        // them.
        if (plain.Length == 0) return;
        tokens.Add(new TextToken(plain.ToString()));
        plain.Clear();
    }

    /// <summary>Find the close paren ending the macro; quotes protect parens inside, a line break means none.</summary>
    private static int FindClose(string text, int start)
    {
        var quoted = false;
        for (var i = start; i < text.Length; i++)
        {
            if (text[i] == '"')
            {
                quoted = !quoted;
                continue;
            }
            // A line break ends the search even inside quotes, so a macro never spans lines.
            if (text[i] == ')' && !quoted) return i;
            if (text[i] == '\n') return -1;
        }
        return -1;
    }

    /// <summary>Date and time names a macro may use on their own.</summary>
    public static readonly IReadOnlySet<string> DateNames = new HashSet<string>(
        ["day", "#day", "month", "#month", "monthname", "monthnameshort",
         "year", "yearshort", "weekdayname", "weekdaynameshort",
         "#dayofyear", "#dayofweek", "#dayofweekmon", "#weekofyear",
         "hour", "#hour", "hour24", "#hour24", "minute", "#minute",
         "second", "#second", "amorpm"],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>Read one macro body if it is a known kind.</summary>
    private static bool TryParseMacro(string body, out MacroToken? token)
    {
        token = null;
        var trimmed = body.Trim();
        var split = trimmed.IndexOf(' ');
        // Only the first space separates name from argument; the rest of the argument keeps its
        // inner spaces.
        var name = (split < 0 ? trimmed : trimmed[..split]).ToLowerInvariant();
        var argument = split < 0 ? "" : trimmed[(split + 1)..].Trim();

        // Date names only count without an argument; "%(day x)" falls through and is tried as the
        // other kinds.
        if (argument.Length == 0 && DateNames.Contains(name))
        {
            token = new DateToken(name);
            return true;
        }

        switch (name)
        {
            case "cursor" when argument.Length == 0:
                token = new CursorToken();
                return true;
            case "clipboard" when argument.Length == 0:
                token = new ClipboardToken();
                return true;
            case "input" or "fill":
                // An empty argument gives a null name, so each bare "input" becomes its own
                // question.
                token = new InputToken(argument.Length == 0 ? null : argument);
                return true;
            case "abbrev" or "abbreviation" when argument.Length > 0:
                token = new AbbrevToken(argument);
                return true;
            case "b" or "i" or "u" when argument.Length == 0:
                token = new KeyToken(["ctrl", name], KeyAction.Press);
                return true;
            case "keyup" or "key" or "keydown" when argument.Length > 0:
                // "ctrl + Shift+ +a" yields ["ctrl", "shift", "a"]; empty pieces are dropped.
                var keys = argument.Split(
                        '+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                    .Select(k => k.ToLowerInvariant()).ToList();
                // One unknown key name rejects the whole macro, which then stays as plain text.
                if (keys.Count == 0 || keys.Any(k => !KeyNames.IsKnown(k))) return false;
                token = new KeyToken(keys, name switch
                {
                    "key" => KeyAction.Press,
                    "keydown" => KeyAction.Down,
                    _ => KeyAction.Up,
                });
                return true;
            case "delay" when TryParseDelay(argument, out var delay):
                token = new DelayToken(delay);
                return true;
            case "launch" when argument.Length > 0:
                token = ParseLaunch(argument);
                return true;
        }

        // Only tried when no case above matched; "adddays 10" gives +10 days and "subdays 3" gives
        // -3.
        var dateMath = DateMath().Match(trimmed);
        if (dateMath.Success)
        {
            // The pattern allows at most six digits, so int.Parse cannot overflow here.
            var amount = int.Parse(dateMath.Groups["amount"].Value, CultureInfo.InvariantCulture);
            var unit = Enum.Parse<DateUnit>(dateMath.Groups["unit"].Value, ignoreCase: true);
            var subtract = !dateMath.Groups["op"].Value.Equals("add", StringComparison.OrdinalIgnoreCase);
            token = new DateMathToken(unit, subtract ? -amount : amount);
            return true;
        }

        return false;
    }

    /// <summary>The longest pause a delay macro may ask for.</summary>
    private static readonly TimeSpan MaxDelay = TimeSpan.FromMinutes(1);

    /// <summary>Milliseconds, or any of ms/s/m adding together, capped at a minute.</summary>
    private static bool TryParseDelay(string argument, out TimeSpan delay)
    {
        delay = TimeSpan.Zero;
        if (argument.Length == 0) return false;

        // A bare number counts as milliseconds; a negative one or one past a minute is rejected.
        if (int.TryParse(argument, out var ms))
        {
            delay = TimeSpan.FromMilliseconds(ms);
            return ms >= 0 && delay <= MaxDelay;
        }

        // Spaces are removed first, so "1 s 500 ms" reads as "1s500ms" and gives 1.5 s.
        var parts = DelayPart().Matches(argument.Replace(" ", ""));
        // The matches together must cover the whole argument, so unknown units like "2h" or stray
        // text fail.
        if (parts.Count == 0 || string.Concat(parts.Select(p => p.Value)).Length
            != argument.Replace(" ", "").Length) return false;

        foreach (Match part in parts)
        {
            // The pattern does not limit the digit run, so one too long for an int is not a delay,
            // and a sum already past the limit stops before it can outgrow a TimeSpan.
            if (!int.TryParse(part.Groups["n"].Value, CultureInfo.InvariantCulture, out var n)
                || delay > MaxDelay) return false;
            delay += part.Groups["u"].Value.ToLowerInvariant() switch
            {
                "ms" => TimeSpan.FromMilliseconds(n),
                "s" => TimeSpan.FromSeconds(n),
                _ => TimeSpan.FromMinutes(n),
            };
        }
        // The limit includes a whole minute: "1m" passes, "1m1ms" fails.
        return delay <= MaxDelay;
    }

    /// <summary>Launching has to read like shell text: a quoted target ends at its own closing quote.</summary>
    private static LaunchToken ParseLaunch(string argument)
    {
        if (argument.StartsWith('"'))
        {
            // With no closing quote, the text falls through to the space split with the quote
            // still in place.
            var close = argument.IndexOf('"', 1);
            if (close > 0) return new LaunchToken(argument[1..close], argument[(close + 1)..].Trim());
        }

        var space = argument.IndexOf(' ');
        // Without a space the whole argument is the target and there are no arguments.
        return space < 0
            ? new LaunchToken(argument, "")
            : new LaunchToken(argument[..space], argument[(space + 1)..].Trim());
    }

    /// Date arithmetic such as "adddays 10"; any operation but add subtracts.
    [GeneratedRegex(@"^(?<op>add|subtract|sub)(?<unit>years|months|days|hours|minutes|seconds)\s+(?<amount>\d{1,6})$",
        RegexOptions.IgnoreCase)]
    private static partial Regex DateMath();

    /// <summary>
    /// Alternatives are tried in order, so "ms" is matched before "m" and "5ms" is read as
    /// milliseconds.
    /// </summary>
    [GeneratedRegex(@"(?<n>\d+)(?<u>ms|s|m)", RegexOptions.IgnoreCase)]
    private static partial Regex DelayPart();
}

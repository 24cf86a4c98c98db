namespace Dravifen.Core.Macros;

/// <summary>One piece of parsed snippet text: plain text or a macro.</summary>
public abstract record MacroToken;

/// <summary>Plain text, typed as it is.</summary>
public sealed record TextToken(string Text) : MacroToken;

/// <summary>A part of the current date or time, by its lower-case name, such as "year" or "#day".</summary>
public sealed record DateToken(string Name) : MacroToken;

/// <summary>The units date math can shift by.</summary>
public enum DateUnit
{
    Years,
    Months,
    Days,
    Hours,
    Minutes,
    Seconds,
}

/// <summary>Shifts the date of the date tokens after it; a negative amount goes back.</summary>
public sealed record DateMathToken(DateUnit Unit, int Amount) : MacroToken;

/// <summary>The clipboard's text at playback time.</summary>
public sealed record ClipboardToken : MacroToken;

/// <summary>Where the caret is left once the snippet is typed.</summary>
public sealed record CursorToken : MacroToken;

/// <summary>Whether keys are pressed and released, only held down, or only released.</summary>
public enum KeyAction
{
    Press,
    Down,
    Up,
}

/// <summary>A chord of lower-case key names, such as ["ctrl", "shift", "a"].</summary>
public sealed record KeyToken(IReadOnlyList<string> Keys, KeyAction Action) : MacroToken;

/// <summary>A pause before the rest is typed.</summary>
public sealed record DelayToken(TimeSpan Duration) : MacroToken;

/// <summary>One pause while the user fills in answers at playback time.</summary>
/// <param name="Name">The shared label all occurrences with this name answer together;
/// <see langword="null"/> makes every occurrence its own question.</param>
public sealed record InputToken(string? Name) : MacroToken;

/// <summary>Launch a program, document, or web address when the snippet is used.</summary>
public sealed record LaunchToken(string Target, string Arguments) : MacroToken;

/// <summary>An abbreviation to look up and expand at playback time.</summary>
/// <param name="Name">The name of the other abbreviation.</param>
public sealed record AbbrevToken(string Name) : MacroToken;

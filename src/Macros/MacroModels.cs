namespace Dravifen.Core.Macros;

/// <summary>Type literal text into the focused app.</summary>
public sealed record TypeText(string Text) : OutputStep;

/// <summary>Send key chords or modifier holds — Action picks press, down, or up.</summary>
public sealed record PressKeys(IReadOnlyList<string> Keys, KeyAction Action) : OutputStep;

/// <summary>
/// Pause output for Duration before the next step runs.
/// </summary>
public sealed record Wait(TimeSpan Duration) : OutputStep;

/// <summary>Launch a target with the given arguments.</summary>
public sealed record LaunchTarget(string Target, string Arguments) : OutputStep;

/// <summary>Everything a rendered macro wants output to do, kept apart from the output side.</summary>
public sealed record OutputPlan(IReadOnlyList<OutputStep> Steps, int CursorBack)
{
    /// <summary>The plain text the plan types, for tests and debugging.</summary>
    public string TypedText => string.Concat(Steps.OfType<TypeText>().Select(t => t.Text));
}

/// <summary>
/// A value the user must supply before rendering. Key matches the names Render looks up, "#1", "#2"
/// and so on for unnamed inputs.
/// </summary>
public sealed record InputRequest(string Key, string Label);

/// <summary>
/// Everything a macro can pull from. Built once per expansion so the clock does not
/// tick per token and one macro cannot see half of an edit.
/// </summary>
public sealed class MacroContext
{
    /// <summary>
    /// Captured once per context, so every date token in one expansion starts from the same
    /// instant.
    /// </summary>
    public DateTime Now { get; init; } = DateTime.Now;
    public System.Globalization.CultureInfo Culture { get; init; } = System.Globalization.CultureInfo.CurrentCulture;
    /// <summary>
    /// Read only when a clipboard token is rendered; null types as empty text.
    /// </summary>
    public Func<string?> Clipboard { get; init; } = () => null;
    public IReadOnlyDictionary<string, string> Inputs { get; init; } = new Dictionary<string, string>();
    /// <summary>
    /// Returns null for unknown names, which leaves the abbreviation typed back as literal text.
    /// </summary>
    public Func<string, string?> FindAbbreviation { get; init; } = _ => null;
}

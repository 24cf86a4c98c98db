namespace Dravifen.Core.Macros;

/// <summary>One fragment of the preview, kept apart so the view decides how it looks.</summary>
public sealed record PreviewPart(string Kind, string Value);

/// <summary>Everything the preview needs: styled fragments and where the cursor ends up.</summary>
public sealed record MacroPreviewResult(
    bool HasMacros,
    IReadOnlyList<PreviewPart> Parts,
    int CursorBack,
    IReadOnlyList<string> Inputs);

/// <summary>
/// The preview pane's pure half: what a macro snippet becomes, without keyboard
/// and screen.
/// </summary>
public static class MacroPreview
{
    /// <summary>
    /// Describe the snippet without running it: styled fragments, how far the
    /// cursor ends up from the end, and what a playback would ask for. Opening
    /// a launch target only shows its name, since the preview presses nothing.
    /// </summary>
    public static MacroPreviewResult Describe(
        string text, Func<string, string?> findAbbreviation, DateTime? now = null)
    {
        // The probe only collects the questions; the clipboard is never read, and a placeholder is
        // shown in its place.
        var probe = new MacroContext
        {
            FindAbbreviation = findAbbreviation,
            Clipboard = () => "[clipboard]",
            Now = now ?? DateTime.Now,
        };
        var inputs = MacroRenderer.InputsNeeded(text, probe);
        // The render reuses the probe's time so both passes see the same moment, and each answer
        // shows as its bracketed label.
        var plan = MacroRenderer.Render(text, new MacroContext
        {
            FindAbbreviation = findAbbreviation,
            Clipboard = () => "[clipboard]",
            Now = probe.Now,
            Inputs = inputs.ToDictionary(r => r.Key, r => $"[{r.Label}]"),
        });

        // Steps with no preview form turn into empty text fragments, so the parts follow the plan
        // steps one for one.
        var parts = plan.Steps.Select(step => step switch
        {
            TypeText typed => new PreviewPart("text", typed.Text),
            PressKeys press => new PreviewPart("key", (press.Action switch
            {
                KeyAction.Down => "hold ",
                KeyAction.Up => "release ",
                _ => "",
            }) + string.Join("+", press.Keys.Select(Title))),
            Wait wait => new PreviewPart("wait", $"wait {wait.Duration.TotalMilliseconds:0} ms"),
            LaunchTarget launch => new PreviewPart("launch", "open " + launch.Target),
            _ => new PreviewPart("text", ""),
        }).ToList();

        return new MacroPreviewResult(
            MacroParser.HasMacros(text),
            parts,
            plan.CursorBack,
            inputs.Select(r => r.Label).ToList());
    }

    /// <summary>Capitalise a key name for display; single characters go fully upper case.</summary>
    private static string Title(string key)
        => key.Length <= 1 ? key.ToUpperInvariant()
            : char.ToUpperInvariant(key[0]) + key[1..];
}

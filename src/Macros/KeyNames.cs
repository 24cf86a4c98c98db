using System.Globalization;

namespace Dravifen.Core.Macros;

/// <summary>The lower-case names of the keys a key macro may send.</summary>
public static class KeyNames
{
    private static readonly HashSet<string> Named =
    [
        "ctrl", "shift", "alt", "win",
        "enter", "return", "tab", "esc", "space", "backspace", "delete", "insert",
        "home", "end", "pageup", "pagedown", "up", "down", "left", "right",
    ];

    /// <summary>True for a named key, F1 to F24, or a single character.</summary>
    public static bool IsKnown(string name) =>
        name.Length == 1
        || Named.Contains(name)
        || (name.Length is 2 or 3 && name[0] == 'f' && name[1] != '0'
            && int.TryParse(name[1..], NumberStyles.None, CultureInfo.InvariantCulture, out var number)
            && number <= 24);
}

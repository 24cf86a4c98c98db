namespace Dravifen.Core;

/// <summary>Dravifen's settings.</summary>
public sealed record Settings
{
    /// <summary>Default delimiter set, including tab and Enter.</summary>
    public const string DefaultDelimiters = ",.?!()<>[]{}:;\"/\\-' \t\n";

    /// <summary>Whether triggers expand anything.</summary>
    public bool ExpansionEnabled { get; init; } = true;

    /// <summary>Characters that end a word.
    /// Triggers (<see cref="TriggerFlags.AfterDelimiter"/>) fire after
    /// these.</summary>
    public string Delimiters { get; init; } = DefaultDelimiters;

    /// <summary>Expansions longer than this (characters) go
    /// through the clipboard.</summary>
    public int ClipboardThreshold { get; init; } = 3500;

    /// <summary>Line-terminator characters to insert.</summary>
    public LineBreakMode LineBreaks { get; init; }

    /// <summary>Which policy a new snippet starts with.</summary>
    public TriggerFlags DefaultTrigger { get; init; } =
        TriggerFlags.WordStart | TriggerFlags.AfterDelimiter;

    /// <summary>How new snippets adapt the case of their expansion.</summary>
    public CaseMode DefaultCase { get; init; } = CaseMode.Adapt;

    /// <summary>Snippets in folders containing this text (case-insensitive, empty
    /// = none) are masked.</summary>
    public string MaskFoldersContaining { get; init; } = "";

    /// <summary>Minutes a protected snippet stays decrypted after use.</summary>
    public int UnlockMinutes { get; init; } = 5;

    /// <summary>Encrypted snippets re-lock when the Windows session locks.</summary>
    public bool LockWhenWindowsLocks { get; init; } = true;

    /// <summary>Encrypted-snippet backups.</summary>
    public Dravifen.Core.Backup.BackupSettings Backup { get; init; } = new();

    /// <summary>Work / personal machine sync.</summary>
    public Dravifen.Core.Sync.SyncSettings Sync { get; init; } = new();
    /// <summary>
    /// Whether Dravifen checks for updates; AutoInstallUpdates and UpdateCheckHours only matter when
    /// this is true.
    /// </summary>
    public bool AutoUpdate { get; init; } = true;

    /// <summary>Download found updates silently and load them on the next
    /// Dravifen start.</summary>
    public bool AutoInstallUpdates { get; init; } = true;

    /// <summary>Minimum age (hours) of the cached update-check result.</summary>
    public int UpdateCheckHours { get; init; } = 6;

    /// <summary>UI language (two-letter code, empty = no choice made yet).</summary>
    public string Language { get; init; } = "";

    /// <summary>Theme name: "dravifen" is the default.</summary>
    public string Theme { get; init; } = "dravifen";

    /// <summary>Whether the star-the-repo prompt was already done
    /// (accepted or declined).</summary>
    public bool StarPromptDone { get; init; } = false;

    /// <summary>True when a snippet sits in a masked folder (see
    /// <see cref="MaskFoldersContaining"/>).</summary>
    public bool IsMasked(Snippet snippet)
        => MaskFoldersContaining.Length > 0
           && snippet.Folder.Contains(
               MaskFoldersContaining,
               StringComparison.OrdinalIgnoreCase);

    /// <summary>Escape the delimiter characters for storage (tab, Enter and
    /// backslash).</summary>
    public static string EscapeDelimiters(string delimiters)
    {
        // Backslash must be escaped too, otherwise a stored "\t" could not be told apart from a
        // real backslash followed by "t" when unescaping.
        var b = new System.Text.StringBuilder();
        foreach (var ch in delimiters)
            b.Append(ch switch
            {
                '\t' => @"\t",
                '\n' => @"\n",
                '\\' => @"\\",
                _ => ch.ToString(),
            });
        return b.ToString();
    }

    /// <summary>Unescape and drop duplicates, preserving order.</summary>
    public static string UnescapeDelimiters(string text)
    {
        // Round-trips EscapeDelimiters: the default set escapes to end in "' \t\n" and unescapes
        // back to the same characters.
        var b = new System.Text.StringBuilder();
        for (var i = 0; i < text.Length; i++)
        {
            // A lone trailing backslash has nothing to escape, so it is kept as a literal
            // backslash rather than dropped.
            if (text[i] != '\\' || i + 1 >= text.Length)
            {
                b.Append(text[i]);
                continue;
            }
            // Skips past the backslash; any escaped character other than t or n stands for itself,
            // which is how "\\" yields one backslash.
            i++;
            b.Append(text[i] switch
            {
                't' => '\t',
                'n' => '\n',
                char c => c,
            });
        }
        // Distinct keeps the first occurrence of each character, so "a,a\t" becomes "a,\t" and the
        // first position decides the order.
        return new string(b.ToString().Distinct().ToArray());
    }

}

/// <summary>One snippet: abbreviations → expansion.</summary>
public sealed record Snippet(
    IReadOnlyList<string> Abbreviations,
    string Expansion,
    string Description,
    CaseMode Case,
    TriggerFlags Trigger,
    string Folder,
    DateTime? Created,
    DateTime? Modified,
    bool Protected = false,
    string? Encrypted = null,
    Guid Id = default,
    LineBreakMode? LineBreaks = null)
{
}

/// <summary>How an expansion follows the case of the abbreviation typed.</summary>
public enum CaseMode
{
    /// <summary>A capitalised or all-caps abbreviation capitalises the expansion the same way.</summary>
    Adapt,

    /// <summary>Only the abbreviation exactly as written triggers; the expansion is typed as is.</summary>
    Exact,

    /// <summary>Any case triggers; the expansion is typed as is.</summary>
    Ignore,

    /// <summary>Any case triggers, and the expansion takes the case of what was typed.</summary>
    Match,
}

/// <summary>When an abbreviation fires.</summary>
[Flags]
public enum TriggerFlags
{
    /// <summary>Follow <see cref="Settings.DefaultTrigger"/>.</summary>
    Default = 0,

    /// <summary>Fires as soon as the last character is typed, without waiting for a delimiter.</summary>
    Instant = 1,

    /// <summary>Fires only when the abbreviation starts a word.</summary>
    WordStart = 2,

    /// <summary>Fires when a delimiter is typed after the abbreviation.</summary>
    AfterDelimiter = 4,

    /// <summary>A whole word: it starts a word and a delimiter ends it.</summary>
    Delimited = WordStart | AfterDelimiter,
}

/// <summary>The line terminator an expansion's line breaks are typed as.</summary>
public enum LineBreakMode
{
    /// <summary>Carriage return and line feed.</summary>
    CrLf,

    /// <summary>Line feed alone.</summary>
    Lf,

    /// <summary>Carriage return alone.</summary>
    Cr,
}

/*
 * Builds a snippet with the settings every importer shares: line endings normalised to LF, the
 * current local time passed twice, a new Guid, and fixed false and null arguments.
 */
namespace Dravifen.Core.Import;

internal static class ImportDefaults
{
    public static Snippet Snippet(
        IReadOnlyList<string> abbreviations,
        string expansion,
        string description,
        string folder,
        TriggerFlags trigger,
        CaseMode caseMode = CaseMode.Exact)
    {
        return new Snippet(
            abbreviations,
            expansion.Replace("\r\n", "\n"),
            description,
            caseMode,
            trigger,
            folder,
            DateTime.Now,
            DateTime.Now,
            false,
            null,
            Guid.NewGuid());
    }
}

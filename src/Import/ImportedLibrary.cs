namespace Dravifen.Core.Import;

/// <param name="Skipped">
/// Entries left out — disabled, or lacking an abbreviation or a text the converter can map.
/// </param>
/// <param name="Adjusted">
/// Snippets kept whose macros could not all be converted.
/// </param>
public sealed record ImportedLibrary(IReadOnlyList<Snippet> Snippets, int Skipped, int Adjusted);

namespace Dravifen.Core.Macros;

/// <summary>One pause while the user fills in answers at playback time.</summary>
/// <param name="Name">The shared label all occurrences with this name answer together;
/// <see langword="null"/> makes every occurrence its own question.</param>
public sealed record InputToken(string? Name) : MacroToken;

/// <summary>Launch a program, document, or web address when the snippet is used.</summary>
public sealed record LaunchToken(string Target, string Arguments) : MacroToken;

/// <summary>An abbreviation to look up and expand at playback time.</summary>
/// <param name="Name">The name of the other abbreviation.</param>
public sealed record AbbrevToken(string Name) : MacroToken;

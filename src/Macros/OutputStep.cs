namespace Dravifen.Core.Macros;

/// <summary>One finished step of a playback plan.</summary>
public abstract record OutputStep;

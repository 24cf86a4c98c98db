namespace Dravifen.Core.Backup;

/// <summary>
/// When things last happened, as the schedule reads them.
/// </summary>
public sealed record BackupState
{
    /// <summary>When the last backup ran; null means never.</summary>
    public DateTime? LastRunUtc { get; init; }

    /// <summary>When the data last changed; null means not since the program started keeping count.</summary>
    public DateTime? LastChangeUtc { get; init; }
}

namespace Dravifen.Core.Backup;

/// <summary>
/// Decides when an automatic backup is owed.
/// </summary>
public static class BackupSchedule
{
    /// <summary>
    /// How long the data must sit still before a change-triggered backup goes out.
    /// One burst of edits becomes one upload, not one per keystroke.
    /// </summary>
    public static readonly TimeSpan ChangeQuietPeriod = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Whether a backup should run now.
    /// </summary>
    /// <param name="settings">Whose schedule to follow.</param>
    /// <param name="state">When things last happened.</param>
    /// <param name="nowUtc">The current time.</param>
    public static bool IsDue(BackupSettings settings, BackupState state, DateTime nowUtc)
    {
        if (!settings.Enabled)
        {
            return false;
        }

        // Null means no backup has run yet, which makes both rules below fire as soon as their
        // other conditions hold.
        var lastRun = state.LastRunUtc;

        // A change that arrived after the last backup owes a fresh one, once the edits
        // stop. Arriving before it is already covered.
        if (settings.OnChange &&
            state.LastChangeUtc is { } changed &&
            (lastRun is null || changed > lastRun) &&
            nowUtc - changed >= ChangeQuietPeriod)
        {
            return true;
        }

        // With IntervalHours at zero or below, only change-triggered backups run.
        if (settings.IntervalHours > 0)
        {
            return lastRun is null || nowUtc - lastRun >= TimeSpan.FromHours(settings.IntervalHours);
        }

        return false;
    }
}

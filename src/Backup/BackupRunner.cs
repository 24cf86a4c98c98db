using System.IO;

namespace Dravifen.Core.Backup;

/// <summary>
/// The result of a backup run.
/// </summary>
/// <param name="Success">Whether every destination took it.</param>
/// <param name="Summary">What happened, in a line fit to show on screen.</param>
public sealed record BackupResult(bool Success, string Summary);

/// <summary>
/// Packs the data and sends it to every enabled destination.
/// </summary>
public static class BackupRunner
{
    /// <summary>
    /// Run a backup now.
    /// </summary>
    /// <param name="store">The data to pack.</param>
    /// <param name="targets">Where it should go.</param>
    /// <param name="keep">How many backups to keep at each destination.</param>
    public static BackupResult Run(DataStore store, IReadOnlyList<IBackupTarget> targets, int keep)
    {
        if (targets.Count == 0)
        {
            return new BackupResult(false, "No backup destination is enabled.");
        }

        // A fresh folder per run keeps concurrent runs from sharing the zip, and its name gives
        // the file the timestamp rotation reads.
        var workspace = Path.Combine(Path.GetTempPath(), "Dravifen", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workspace);
        try
        {
            // Local time is used, so the name's timestamp follows the machine's clock and time
            // zone.
            var zipPath = Path.Combine(workspace, BackupArchive.FileName(DateTime.Now));
            BackupArchive.Create(store, zipPath);

            var failures = new List<string>();
            foreach (var target in targets)
            {
                try
                {
                    // A failing destination is recorded and the rest are still tried.
                    target.Upload(zipPath, keep);
                }
                catch (Exception ex)
                {
                    // Only the exception message is kept, so the summary stays a single line.
                    failures.Add($"{target.Name}: {ex.Message}");
                }
            }

            var ok = targets.Count - failures.Count;
            var summary = failures.Count == 0
                ? $"Backed up to {string.Join(", ", targets.Select(t => t.Name))}."
                : $"{ok} of {targets.Count} destinations succeeded. {string.Join(" ", failures)}";

            return new BackupResult(Success: failures.Count == 0, summary);
        }
        finally
        {
            // Removes the zip whether uploads succeeded or not; an exception from Create still
            // passes through after cleanup.
            Directory.Delete(workspace, recursive: true);
        }
    }
}

/*
 * Tests backup runs, restores and the schedule against DataStore folders in a fresh temporary
 * directory. Runs go through two local IBackupTarget classes: one copies archives into a folder
 * and prunes them with BackupArchive.SelectExpired, and one always throws, so that reporting of a
 * partial failure can be checked. Restore tests create archives with BackupArchive.Create from one
 * store and restore them into another. The schedule theory drives BackupSchedule.IsDue with times
 * given in minutes relative to a fixed now.
 */
using System.IO.Compression;
using System.Text.Json;
using Dravifen.Core.Backup;
using Dravifen.Core.Security;

namespace Dravifen.Core.Tests;

public class BackupTests
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Protected snippets carry the text "v1.sealed"; the archive tests only need it to be present
    /// and non-null.
    /// </summary>
    private static Snippet Snippet(string abbreviation, bool isProtected = false) =>
        new([abbreviation], "text of " + abbreviation, "", CaseMode.Adapt, TriggerFlags.Default, "", null, null,
            isProtected, isProtected ? "v1.sealed" : null, Guid.NewGuid());

    private DataStore Store(string name, params Snippet[] snippets)
    {
        var store = new DataStore(Path.Combine(_dir, name));
        // With no snippets, no snippets.json is written, which is how the empty-store case below
        // is set up.
        if (snippets.Length > 0) store.SaveSnippets(snippets);
        return store;
    }

    /// <summary>A folder destination, as a caller of the runner would write one.</summary>
    private sealed class FolderTarget(string folder) : IBackupTarget
    {
        public string Name => "folder";

        public void Upload(string zipPath, int keep)
        {
            // There is no overwrite here, so copying an archive whose name already exists in the
            // folder throws.
            File.Copy(zipPath, Path.Combine(folder, Path.GetFileName(zipPath)));
            foreach (var expired in BackupArchive.SelectExpired(Directory.GetFiles(folder).Select(Path.GetFileName)!, keep))
                File.Delete(Path.Combine(folder, expired));
        }
    }

    private sealed class BrokenTarget : IBackupTarget
    {
        public string Name => "broken";

        public void Upload(string zipPath, int keep) => throw new IOException("disk full");
    }

    [Fact]
    public void Run_uploads_to_every_target_and_rotates_old_backups()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "backups")).FullName;
        // The folder holds two older archives with the runner's prefix, one archive with another
        // prefix, and an unrelated zip.
        foreach (var old in new[] { "Dravifen-backup-20200101-000000.zip", "DravanoExtender-backup-20210101-000000.zip",
                     "Dravifen-backup-20190101-000000.zip", "notes.zip" })
            File.WriteAllText(Path.Combine(folder, old), "");

        // The broken target doesn't stop the folder target; the result is false, counts 1 of 2,
        // and appends the target's name and error message.
        var result = BackupRunner.Run(Store("data", Snippet("brb")), [new FolderTarget(folder), new BrokenTarget()], keep: 2);

        Assert.Equal(new BackupResult(false, "1 of 2 destinations succeeded. broken: disk full"), result);
        var names = Directory.GetFiles(folder).Select(Path.GetFileName).Order().ToList();
        Assert.Equal(3, names.Count);
        // After rotation, the only file with the current prefix is the new archive, while the
        // other-prefix file and notes.zip are left in place.
        Assert.Equal(["DravanoExtender-backup-20210101-000000.zip", "notes.zip"], names.Where(n => !n!.StartsWith("Dravifen")));
        var newest = Path.Combine(folder, names.Single(n => n!.StartsWith(BackupArchive.FilePrefix))!);
        using var zip = ZipFile.OpenRead(newest);
        // The source store has no vault, so the archive holds only snippets.json.
        Assert.Equal(["snippets.json"], zip.Entries.Select(e => e.FullName));
    }

    [Fact]
    public void Run_without_snippets_or_targets_backs_up_nothing()
    {
        // With no targets the runner returns a result instead of throwing.
        Assert.Equal(new BackupResult(false, "No backup destination is enabled."), BackupRunner.Run(Store("a", Snippet("x")), [], 3));
        // A store without snippets throws InvalidOperationException even though a target is given.
        Assert.Throws<InvalidOperationException>(() => BackupRunner.Run(Store("empty"), [new BrokenTarget()], 3));
    }

    [Fact]
    public void Restore_replaces_the_data_with_the_archive_in_a_new_folder()
    {
        var source = Store("source", Snippet("brb"), Snippet("secret", isProtected: true));
        source.SaveVault(new VaultHeader("c2FsdA==", 1000, "check"));
        var zip = Path.Combine(_dir, "full.zip");
        BackupArchive.Create(source, zip);
        var target = new DataStore(Path.Combine(_dir, "new", "data"));

        // Restore returns the number of snippets restored and writes into a nested folder that
        // didn't exist yet.
        Assert.Equal(2, BackupArchive.Restore(zip, target));

        var restored = JsonSerializer.Deserialize<List<Snippet>>(File.ReadAllText(target.SnippetsPath), DataStore.Options)!;
        Assert.Equal(["brb", "secret"], restored.Select(s => s.Abbreviations[0]));
        Assert.True(restored[1].Protected);
        Assert.Equal(new VaultHeader("c2FsdA==", 1000, "check"),
            JsonSerializer.Deserialize<VaultHeader>(File.ReadAllText(target.VaultPath), DataStore.Options));

        // A backup without a vault takes the local one away too.
        var plainZip = Path.Combine(_dir, "plain.zip");
        BackupArchive.Create(Store("plain", Snippet("only")), plainZip);
        Assert.Equal(1, BackupArchive.Restore(plainZip, target));
        Assert.False(File.Exists(target.VaultPath));
    }

    [Fact]
    public void Restore_refuses_archives_it_could_not_fully_restore()
    {
        var target = Store("target", Snippet("keep"));
        var noVault = Path.Combine(_dir, "novault.zip");
        BackupArchive.Create(Store("locked", Snippet("secret", isProtected: true)), noVault);
        var foreign = Path.Combine(_dir, "foreign.zip");
        using (var zip = ZipFile.Open(foreign, ZipArchiveMode.Create))
            zip.CreateEntry("other.txt");

        // An archive that holds protected snippets but no vault is refused, and so is a zip
        // without snippets.json.
        Assert.Throws<InvalidDataException>(() => BackupArchive.Restore(noVault, target));
        Assert.Throws<InvalidDataException>(() => BackupArchive.Restore(foreign, target));
        // Both refusals leave the existing library untouched.
        Assert.Equal("keep", JsonSerializer.Deserialize<List<Snippet>>(File.ReadAllText(target.SnippetsPath), DataStore.Options)![0].Abbreviations[0]);
    }

    /// <summary>
    /// Minutes are relative to now. A run at -60 and a change at -3 is due, a change at -1 is not
    /// yet due, and a change at -90 precedes the run. So the quiet period the schedule waits for is
    /// longer than one minute and at most three.
    /// </summary>
    [Theory]
    [InlineData(false, 24, true, null, null, false)]       // disabled
    [InlineData(true, 24, true, null, null, true)]         // never ran
    [InlineData(true, 24, true, -60, -3, true)]            // changed after the last run, then went quiet
    [InlineData(true, 24, true, -60, -1, false)]           // still changing
    [InlineData(true, 24, true, -60, -90, false)]          // change already covered by the last run
    [InlineData(true, 24, false, -60, -3, false)]          // change-triggered backups off
    [InlineData(true, 1, false, -60, null, true)]          // interval passed
    [InlineData(true, 0, true, -6000, null, false)]        // no interval, no change
    public void Schedule_decides_when_a_backup_is_due(
        bool enabled, int intervalHours, bool onChange, int? lastRunMinutes, int? lastChangeMinutes, bool due)
    {
        // A fixed UTC instant keeps every case independent of the real clock.
        var now = new DateTime(2024, 6, 1, 12, 0, 0, DateTimeKind.Utc);
        var state = new BackupState
        {
            LastRunUtc = lastRunMinutes is { } run ? now.AddMinutes(run) : null,
            LastChangeUtc = lastChangeMinutes is { } change ? now.AddMinutes(change) : null,
        };
        var settings = new BackupSettings { Enabled = enabled, IntervalHours = intervalHours, OnChange = onChange };

        Assert.Equal(due, BackupSchedule.IsDue(settings, state, now));
    }
}

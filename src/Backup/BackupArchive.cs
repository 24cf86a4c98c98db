using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using Dravifen.Core.Security;

namespace Dravifen.Core.Backup;

/// <summary>
/// The zip file a backup is uploaded as, and the name rule the rotation reads.
/// </summary>
public static class BackupArchive
{
    /// <summary>
    /// Every backup's name starts with this. Rotation will not touch a file without it.
    /// </summary>
    public const string FilePrefix = "Dravifen-backup-";

    /// <summary>
    /// The name backups were given before. Rotation still recognises it, so archives
    /// saved by an DravanoExtender install stay manageable after a reinstall.
    /// Created backups always take the new name.
    /// </summary>
    private const string LegacyFilePrefix = "DravanoExtender-backup-";

    /// <summary>
    /// Sortable and free of characters that are illegal in file names, e.g.
    /// "Dravifen-backup-20240131-093000.zip".
    /// </summary>
    private const string TimestampFormat = "yyyyMMdd-HHmmss";

    /// <summary>
    /// The file name a backup made at this time is given.
    /// </summary>
    public static string FileName(DateTime localTime) =>
        FilePrefix + localTime.ToString(TimestampFormat, CultureInfo.InvariantCulture) + ".zip";

    /// <summary>
    /// Which remote backups to delete so only the newest <paramref name="keep"/> remain.
    /// </summary>
    /// <param name="names">Every remote file name.</param>
    public static IEnumerable<string> SelectExpired(IEnumerable<string> names, int keep) =>
        names
            .Select(n => (Name: n, When: Timestamp(n)))
            .Where(x => x.When is not null)
            .OrderByDescending(x => x.When)
            .Skip(Math.Max(1, keep))
            .Select(x => x.Name);

    private static DateTime? Timestamp(string name)
    {
        // Checking the extension first keeps the ^4 slice below from cutting into a name that is
        // not a zip.
        if (!name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        foreach (var prefix in new[] { FilePrefix, LegacyFilePrefix })
        {
            // Prefixes are matched case-sensitively while the extension is not.
            if (name.StartsWith(prefix, StringComparison.Ordinal) &&
                DateTime.TryParseExact(
                    name[prefix.Length..^4], TimestampFormat, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var when))
            {
                return when;
            }
        }
        return null;
    }

    /// <summary>
    /// Pack the data store into a zip file.
    /// </summary>
    /// <param name="store">Whose files to pack.</param>
    /// <param name="zipPath">Where to write the archive.</param>
    /// <exception cref="InvalidOperationException">Thrown if there are no snippets yet.</exception>
    public static void Create(DataStore store, string zipPath)
    {
        // Checked before the zip is opened, so a store with no snippets leaves no empty archive
        // behind.
        if (!File.Exists(store.SnippetsPath))
        {
            throw new InvalidOperationException("There are no snippets to back up yet.");
        }

        using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        archive.CreateEntryFromFile(store.SnippetsPath, "snippets.json", CompressionLevel.Optimal);
        if (File.Exists(store.VaultPath))
        {
            // The vault is worthless without snippets.json, so it goes in the same archive.
            archive.CreateEntryFromFile(store.VaultPath, "vault.json", CompressionLevel.Optimal);
        }
    }

    /// <summary>
    /// Replace the local data with what an archive holds.
    /// </summary>
    /// <param name="zipPath">The archive to read.</param>
    /// <param name="store">Where to write the files.</param>
    /// <returns>How many snippets were restored.</returns>
    /// <exception cref="InvalidDataException">Thrown if the archive is not a backup.</exception>
    public static int Restore(string zipPath, DataStore store)
    {
        using var archive = ZipFile.OpenRead(zipPath);

        var snippetsEntry = archive.GetEntry("snippets.json")
            ?? throw new InvalidDataException("This file is not an Dravifen backup (snippets.json is missing).");
        var snippets = JsonSerializer.Deserialize<List<Snippet>>(ReadEntry(snippetsEntry), DataStore.Options)
            ?? throw new InvalidDataException("The backup's snippets.json is empty.");

        var vaultEntry = archive.GetEntry("vault.json");
        var vault = vaultEntry is null
            ? null
            : JsonSerializer.Deserialize<VaultHeader>(ReadEntry(vaultEntry), DataStore.Options);

        // A protected snippet without its key is unreadable, so refuse to half-restore.
        if (vault is null && snippets.Any(s => s.Protected))
        {
            throw new InvalidDataException("The backup has protected snippets but no vault.json, so they could not be decrypted.");
        }

        store.SaveSnippets(snippets);
        if (vault is null)
        {
            // A backup with no vault clears the local one, so the restored state matches the
            // archive rather than mixing the two.
            store.DeleteVault();
        }
        else
        {
            store.SaveVault(vault);
        }
        return snippets.Count;
    }

    private static string ReadEntry(ZipArchiveEntry entry)
    {
        using var stream = new StreamReader(entry.Open());
        return stream.ReadToEnd();
    }
}

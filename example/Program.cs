/*
 * Walks the library end to end in one temporary folder. Snippets imported from a CSV are saved to
 * a data folder, the first one is rendered with every input it asks for answered, and the store is
 * zipped into a backup folder. Two sync engines sharing one in-memory server and one item key then
 * upload and download the library. Each step prints one line, and the later steps reuse the
 * imported list, so the CSV must yield at least one snippet.
 */
using System.Security.Cryptography;
using Dravifen.Core;
using Dravifen.Core.Backup;
using Dravifen.Core.Import;
using Dravifen.Core.Macros;
using Dravifen.Core.Sync;
using Dravifen.Stubs;

var work = Directory.CreateTempSubdirectory("dravifen-example-").FullName;

// 1. Import a CSV with TextExpander codes.
var library = CsvImporter.Load(Path.Combine(AppContext.BaseDirectory, "snippets.csv"), "Imported",
    TriggerFlags.Delimited, textExpanderCodes: true);
Console.WriteLine($"Imported {library.Snippets.Count} snippets ({library.Skipped} skipped, {library.Adjusted} adjusted).");

// 2. Save them in a data folder.
var store = new DataStore(Path.Combine(work, "data"));
store.SaveSnippets(library.Snippets);
Console.WriteLine($"Saved to {store.SnippetsPath}.");

// 3. Render the first snippet, answering each input it asks for.
var first = library.Snippets[0];
// The questions are gathered before rendering so that each one can be answered up front; here
// every input key gets the same reply.
var questions = MacroRenderer.InputsNeeded(first.Expansion, new MacroContext());
var plan = MacroRenderer.Render(first.Expansion, new MacroContext
{
    Inputs = questions.ToDictionary(q => q.Key, q => "Ann"),
});
Console.WriteLine($"{first.Abbreviations[0]} types \"{plan.TypedText}\".");

// 4. Back up to a folder.
var backups = Directory.CreateDirectory(Path.Combine(work, "backups")).FullName;
// keep: 3 is passed down to each target's Upload, which prunes the older archives in its own
// folder.
var result = BackupRunner.Run(store, [new FolderTarget(backups)], keep: 3);
Console.WriteLine($"{result.Summary} {string.Join(", ", Directory.GetFiles(backups).Select(Path.GetFileName))}");

// 5. Sync two devices through the account service's stand-in.
var server = new AccountServiceStub();
var itemKey = AccountCrypto.ItemKey(RandomNumberGenerator.GetBytes(32));
// Both engines start from a fresh SyncState, so the second one, pushing an empty list, learns the
// items only by pulling what the first pushed. They share itemKey so that the second can open what
// the first sealed.
var uploaded = await new SyncEngine(server, itemKey).RunAsync(library.Snippets, null, new SyncState(), CancellationToken.None);
var downloaded = await new SyncEngine(server, itemKey).RunAsync([], null, new SyncState(), CancellationToken.None);
Console.WriteLine($"Device 1 uploaded {uploaded.Uploaded}; device 2 downloaded {downloaded.Downloaded}: "
    + string.Join(", ", downloaded.Snippets.Select(s => s.Abbreviations[0])));

/// <summary>A backup destination: a folder that keeps the newest backups.</summary>
sealed class FolderTarget(string folder) : IBackupTarget
{
    public string Name => folder;

    public void Upload(string zipPath, int keep)
    {
        File.Copy(zipPath, Path.Combine(folder, Path.GetFileName(zipPath)), overwrite: true);
        // The folder is listed after the copy, so the new archive is counted among the kept ones.
        foreach (var expired in BackupArchive.SelectExpired(Directory.GetFiles(folder).Select(f => Path.GetFileName(f)), keep))
            File.Delete(Path.Combine(folder, expired));
    }
}

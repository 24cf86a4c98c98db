using System.Text.Json;
using System.Security.Cryptography;
using Dravifen.Core.Security;

namespace Dravifen.Core.Sync;

/// <summary>
/// Merges one device's snippet library with the shared server, producing a new library and new sync
/// state.
///
/// <para>The merge rule is deliberately the simple one: an item that only one side changed takes the
/// other side's version; an item that both sides changed is kept on both sides, the newer one under its
/// own id and the other as a copy in the <c>Conflicts</c> folder. Nothing is ever deleted because the
/// other device forgot about it — a deletion travels only as an explicit tombstone.</para>
/// </summary>
public sealed class SyncEngine
{
    private readonly ISyncTransport _transport;
    private readonly byte[] _itemKey;

    /// <summary>The folder conflict copies are stored under. It is an ordinary folder — it shows up in
    /// the library like any other — and the name is the whole signal.</summary>
    public const string ConflictFolder = "Conflicts";

    /// <summary>How many changes go up in one push.</summary>
    private const int BatchSize = 500;

    /// <summary>How many push rounds run at most before giving up.</summary>
    private const int MaxPushRounds = 3;

    private List<Snippet> _snippets;
    private VaultHeader? _vault;
    private Dictionary<Guid, SyncedEntry> _entries;

    private int _downloaded, _copies, _unreadable;
    private bool _vaultReplaced, _vaultConflict;

    /// <param name="itemKey">The opened account's `itemKey`.</param>
    public SyncEngine(ISyncTransport transport, byte[] itemKey)
    {
        _transport = transport;
        _itemKey = itemKey;
        _snippets = [];
        _entries = [];
    }

    /// <summary>
    /// Runs one sync. Pulls first, then pushes. Whenever the server reports a version conflict during
    /// the push, the item it sends back is merged and the next round pushes what is still pending.
    /// </summary>
    public async Task<SyncOutcome> RunAsync(
        IReadOnlyList<Snippet> snippets, VaultHeader? vault, SyncState state,
        CancellationToken cancellationToken)
    {
        _snippets = snippets.ToList();
        _vault = vault;
        // The counts are this run's alone, even when the engine runs again for the same device.
        _downloaded = _copies = _unreadable = 0;
        _vaultReplaced = _vaultConflict = false;
        // The state's dictionary is copied, so the caller's previous SyncState is left unchanged
        // while this run is in progress.
        _entries = new Dictionary<Guid, SyncedEntry>(state.Items);

        // No prior state means this device has never synced: a local snippet with the same content as a
        // remote one takes over the remote id instead of being uploaded as a second item.
        bool firstSync = state.Cursor == 0 && state.Items.Count == 0;
        long cursor = state.Cursor;

        // --- 1. Pull every change after our cursor.

        var remote = new List<RemoteItem>();
        PullPage page;
        do
        {
            page = await _transport.PullAsync(cursor, cancellationToken);
            remote.AddRange(page.Items);
            cursor = page.Cursor;
        } while (page.More);

        // Adoption runs before any remote item is applied, so the matched local snippet is seen as
        // the same item and not added a second time as a download.
        if (firstSync) AdoptMatchingIds(remote);

        foreach (RemoteItem item in remote) ApplyRemote(item);

        // --- 2. Push what changed here, retrying through the rare conflict round.

        int uploaded = 0;
        // Each round rebuilds the pending list from scratch, so items accepted in an earlier round
        // are not sent again. Once three rounds have run, anything still pending waits for the
        // next sync.
        for (int round = 0; round < MaxPushRounds; round++)
        {
            List<(PushChange Change, string Hash)> pending = LocalChanges();
            if (pending.Count == 0) break;

            var conflicts = new List<RemoteItem>();
            foreach ((PushChange Change, string Hash)[] batch in pending.Chunk(BatchSize))
            {
                IReadOnlyList<PushResult> results = await _transport.PushAsync(
                    batch.Select(c => c.Change).ToList(), cancellationToken);

                // The hash of each change is looked up by id to record what the server now holds.
                // A result for an id outside this batch would throw here.
                var hashFor = batch.ToDictionary(c => c.Change.Id, c => c.Hash);
                foreach (PushResult result in results)
                {
                    if (result.Accepted)
                    {
                        uploaded++;
                        if (result.Revision is { } revision)
                            _entries[result.Id] = new SyncedEntry(revision, hashFor[result.Id]);
                        else
                            _entries.Remove(result.Id);
                    }
                    else if (result.Current is { } current)
                    {
                        conflicts.Add(current);
                    }
                    else
                    {
                        // A rejection with no current version drops the entry, so the next round
                        // pushes the item as a create.
                        _entries.Remove(result.Id);
                    }
                }
            }

            // Merge the server's current version of every rejected item before the next round.
            foreach (RemoteItem item in conflicts)
                ApplyRemote(item);
        }

        var newState = new SyncState
        {
            Cursor = cursor,
            Items = _entries,
            LastSyncUtc = DateTime.UtcNow,
        };

        return new SyncOutcome(
            _snippets, _vault, newState,
            _downloaded, uploaded, _copies,
            _vaultReplaced, _vaultConflict, _unreadable);
    }

    // ---------- pull side ----------

    private void AdoptMatchingIds(List<RemoteItem> remote)
    {
        var remoteByContent = new Dictionary<string, Guid>();
        foreach (RemoteItem item in remote.Where(i => !i.Deleted && i.Id != SyncItems.VaultId))
        {
            Snippet? decoded = Decode(item);
            // TryAdd keeps the first remote item for repeated content; later duplicates stay
            // separate items.
            if (decoded is not null) remoteByContent.TryAdd(ContentKey(decoded), item.Id);
        }

        var remoteIds = remote.Select(i => i.Id).ToHashSet();

        for (int i = 0; i < _snippets.Count; i++)
        {
            Snippet local = _snippets[i];
            // A snippet whose id the server already knows keeps it, so two items are never merged
            // under one id.
            if (remoteIds.Contains(local.Id)) continue;
            // Remove rather than TryGetValue: each remote id is taken over by one local snippet at
            // most, even when several local snippets hold identical content.
            if (remoteByContent.Remove(ContentKey(local), out Guid remoteId))
                _snippets[i] = local with { Id = remoteId };
        }
    }

    private static string ContentKey(Snippet snippet) =>
        string.Join('\u0001', string.Join('|', snippet.Abbreviations), snippet.Protected ? (snippet.Encrypted ?? "") : snippet.Expansion, snippet.Folder);

    private void ApplyRemote(RemoteItem item)
    {
        // Already at or past this revision — our own write coming back, or a retried page.
        if (_entries.TryGetValue(item.Id, out SyncedEntry? known) && item.Revision <= known.Revision)
            return;

        if (item.Id == SyncItems.VaultId)
        {
            ApplyRemoteVault(item);
            return;
        }

        int index = _snippets.FindIndex(s => s.Id == item.Id);
        Snippet? local = index >= 0 ? _snippets[index] : null;
        // The hash is taken over the same envelope the push side builds, so it compares directly
        // with SyncedEntry.Hash and with the remote hash below.
        string? localHash = local is null ? null : SyncItems.Hash(SyncItems.FromSnippet(local));

        // Whether our current version is the one the last sync saw. If it isn't, the item changed here
        // since then and the two have to be weighed, not treated as the same thing.
        SyncedEntry? seen = _entries.GetValueOrDefault(item.Id);
        // A snippet with no entry yet counts as changed here, because a null recorded hash never
        // equals a real local hash; a brand-new local item is then weighed rather than silently
        // replaced.
        bool localUnchanged = local is not null && seen?.Hash == localHash;

        if (item.Deleted)
        {
            // Tombstone. If we still have the snippet and hadn't changed it, follow the deletion.
            if (local is not null && localUnchanged)
            {
                _snippets.RemoveAt(index);
                _downloaded++;
            }

            // A local edit survives a remote deletion: the edit is kept (nothing local is destroyed),
            // and the tombstone is recorded so the next push restores the item on the shared copy too.
            _entries[item.Id] = new SyncedEntry(item.Revision, null);
            return;
        }

        Snippet? remoteSnippet = Decode(item);
        if (remoteSnippet is null)
        {
            _unreadable++;
            return;
        }

        string remoteHash = SyncItems.Hash(SyncItems.FromSnippet(remoteSnippet));

        if (local is null)
        {
            _snippets.Add(remoteSnippet);
            _downloaded++;
        }
        else if (localHash != remoteHash)
        {
            // Timestamps decide only when both sides changed. A missing Modified counts as the
            // oldest possible time, so a tie keeps the local version.
            if (localUnchanged || IsNewer(remoteSnippet, local))
            {
                // Remote wins. If our own version had changed since the last sync as well, keep it as a
                // copy first — the "both edited" rule applies whichever way the clock points.
                if (!localUnchanged && ExpansionDiffers(local, remoteSnippet))
                    _snippets.Add(ConflictCopy(local));

                _snippets[index] = remoteSnippet;
                _downloaded++;
            }
            else if (ExpansionDiffers(local, remoteSnippet))
            {
                // Both sides edited the same snippet and the local edit is newer: it stays, and the
                // remote version is kept as a copy.
                _snippets.Add(ConflictCopy(remoteSnippet));
                _downloaded++;
            }
        }

        // The entry records the remote hash even when the local version won. The local hash then
        // differs from it, so the next LocalChanges round pushes the local edit against this
        // revision instead of treating it as synced.
        _entries[item.Id] = new SyncedEntry(item.Revision, remoteHash);
    }

    private void ApplyRemoteVault(RemoteItem item)
    {
        SyncedEntry? seen = _entries.GetValueOrDefault(item.Id);
        string? localHash = _vault is null ? null : SyncItems.Hash(SyncItems.FromVault(_vault));
        bool localUnchanged = seen?.Hash == localHash;

        if (item.Deleted)
        {
            // A deleted header means "no account" — there is nothing to replace it with, so just record
            // the revision and keep what we have.
            _entries[item.Id] = new SyncedEntry(item.Revision, null);
            return;
        }

        VaultHeader? remoteVault;
        try
        {
            // A missing ciphertext is passed as empty and is expected to fail to open, ending up
            // counted as unreadable.
            remoteVault = SyncItems.ToVault(AccountCrypto.OpenItem(_itemKey, item.Id, item.Ciphertext ?? ""));
        }
        catch (CryptographicException)
        {
            // Cannot be opened with this key.
            remoteVault = null;
        }

        if (remoteVault is null)
        {
            _unreadable++;
            return;
        }

        string remoteHash = SyncItems.Hash(SyncItems.FromVault(remoteVault));

        // With no local header the remote one is taken as it is. A local header that changed since
        // the last sync is never replaced here; it is only flagged.
        if (_vault is null || (localHash != remoteHash && localUnchanged))
        {
            _vault = remoteVault;
            _vaultReplaced = true;
        }
        else if (localHash != remoteHash)
        {
            // The account header is a single item: two devices can't keep both, and overwriting the
            // other one silently would drop the loser's settings without a trace.
            // The caller is told so the user can say which one should win.
            _vaultConflict = true;
        }

        _entries[item.Id] = new SyncedEntry(item.Revision, remoteHash);
    }

    // ---------- push side ----------

    private List<(PushChange Change, string Hash)> LocalChanges()
    {
        var changes = new List<(PushChange, string)>();

        // Snippets: everything whose content no longer matches the last synced hash is either new here
        // or edited here, and both go up as a full replacement envelope.
        var live = new HashSet<Guid>();
        foreach (Snippet snippet in _snippets)
        {
            live.Add(snippet.Id);

            JsonElement element = SyncItems.FromSnippet(snippet);
            string hash = SyncItems.Hash(element);
            SyncedEntry? last = _entries.GetValueOrDefault(snippet.Id);

            if (last?.Hash == hash) continue; // unchanged since the last sync

            changes.Add((new PushChange(
                snippet.Id,
                last?.Revision, // null when this device has never synced it — a create
                AccountCrypto.SealItem(_itemKey, snippet.Id, element),
                Deleted: false), hash));
        }

        // Vault header.
        if (_vault is not null)
        {
            live.Add(SyncItems.VaultId);

            JsonElement element = SyncItems.FromVault(_vault);
            string hash = SyncItems.Hash(element);
            SyncedEntry? last = _entries.GetValueOrDefault(SyncItems.VaultId);

            // Never push over a change from the other device without seeing it first.
            if (last?.Hash != hash && !_vaultConflict)
                changes.Add((new PushChange(
                    SyncItems.VaultId, last?.Revision,
                    AccountCrypto.SealItem(_itemKey, SyncItems.VaultId, element),
                    Deleted: false), hash));
        }

        // Tombstones: synced but no longer present locally. Deleted on the other side as well, so the
        // two copies don't diverge by omission.
        foreach ((Guid id, SyncedEntry entry) in _entries)
        {
            if (entry.Hash is null) continue; // already a tombstone
            if (live.Contains(id)) continue;

            // Tombstones carry no hash. An accepted delete comes back without a revision and its
            // entry is removed, so the null hash is never read back from hashFor.
            changes.Add((new PushChange(id, entry.Revision, null, Deleted: true), null!));
        }

        return changes;
    }

    // ---------- helpers ----------

    private Snippet? Decode(RemoteItem item)
    {
        try
        {
            return SyncItems.ToSnippet(item.Id, AccountCrypto.OpenItem(_itemKey, item.Id, item.Ciphertext ?? ""));
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            return null;
        }
    }

    private Snippet ConflictCopy(Snippet loser)
    {
        _copies++;

        string tag = "Conflict copy";
        string description = loser.Description.Length > 0
            ? $"{tag}: {loser.Description}"
            : tag;

        // New id: it is a different snippet that happens to share an abbreviation.
        return loser with
        {
            Id = Guid.NewGuid(),
            Folder = ConflictFolder,
            Description = description,
        };
    }

    private static bool IsNewer(Snippet a, Snippet b) =>
        (a.Modified ?? DateTime.MinValue) > (b.Modified ?? DateTime.MinValue);

    private static bool ExpansionDiffers(Snippet a, Snippet b) =>
        a.Protected == b.Protected
            ? (a.Protected ? a.Encrypted != b.Encrypted : a.Expansion != b.Expansion)
            : true;
}

// A stand-in for the account service (the sync server), which can't be had here: its item
// store, kept in memory, reached in-process through ISyncTransport instead of over HTTP. It holds
// only the ciphertext devices send, never a key.
using Dravifen.Core.Sync;

namespace Dravifen.Stubs;

/// <summary>
/// The account service's item store: one revision counter, the newest version of every item
/// (deletes kept as tombstones), and pulls in pages of <see cref="PageSize"/> items.
/// </summary>
public sealed class AccountServiceStub : ISyncTransport
{
    /// <summary>How many items one pull returns at most.</summary>
    public const int PageSize = 2;

    private readonly Dictionary<Guid, RemoteItem> _items = [];
    private long _revision;

    public Task<PullPage> PullAsync(long cursor, CancellationToken cancellationToken)
    {
        var changed = _items.Values.Where(i => i.Revision > cursor).OrderBy(i => i.Revision).ToList();
        var page = changed.Take(PageSize).ToList();
        return Task.FromResult(new PullPage(page, page.Count > 0 ? page[^1].Revision : cursor, changed.Count > page.Count));
    }

    public Task<IReadOnlyList<PushResult>> PushAsync(IReadOnlyList<PushChange> changes, CancellationToken cancellationToken)
    {
        var results = new List<PushResult>();
        foreach (PushChange change in changes)
        {
            RemoteItem? current = _items.GetValueOrDefault(change.Id);
            if (change.BaseRevision != current?.Revision)
            {
                results.Add(new PushResult(change.Id, false, null, current));
                continue;
            }

            var stored = new RemoteItem(change.Id, ++_revision, change.Deleted, change.Deleted ? "" : change.Ciphertext);
            _items[change.Id] = stored;
            // An accepted delete is answered without a revision.
            results.Add(new PushResult(change.Id, true, change.Deleted ? null : stored.Revision, null));
        }
        return Task.FromResult<IReadOnlyList<PushResult>>(results);
    }
}

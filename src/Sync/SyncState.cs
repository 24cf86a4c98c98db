using System.Text.Json.Serialization;

namespace Dravifen.Core.Sync;

/// <summary>Where one item stands as of the last sync.</summary>
/// <param name="Revision">The server revision this device last saw.</param>
/// <param name="Hash">Hash of the plaintext item, or <c>null</c> once the item is deleted.</param>
public sealed record SyncedEntry(long Revision, string? Hash);

/// <summary>
/// Local sync state.
///
/// <para>It lives on the device rather than on the server because "what changed since I last synced"
/// is a question each device answers for itself.</para>
/// </summary>
public sealed record SyncState
{
    /// <summary>Revision of the newest change applied here; the next pull starts after it.</summary>
    public long Cursor { get; init; }

    /// <summary>Per-item record, keyed by item id.</summary>
    public Dictionary<Guid, SyncedEntry> Items { get; init; } = new();

    /// <summary>When the last sync finished; null means "never".</summary>
    public DateTime? LastSyncUtc { get; init; }
}

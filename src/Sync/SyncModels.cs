namespace Dravifen.Core.Sync;

public sealed record SyncSettings
{
    public const string DefaultServerUrl = "https://sync.example";
    public string ServerUrl { get; init; } = DefaultServerUrl;
    public string Email { get; init; } = "";
    public string DeviceName { get; init; } = Environment.MachineName;
    public string ProtectedToken { get; init; } = "";
    public string ProtectedDataKey { get; init; } = "";
    public int IntervalMinutes { get; init; } = 5;
    /// <summary>
    /// Sign-in requires both the token and the data key; either one empty counts as signed out.
    /// </summary>
    public bool IsSignedIn => ProtectedToken.Length > 0 && ProtectedDataKey.Length > 0;
}

public sealed record RemoteItem(Guid Id, long Revision, bool Deleted, string Ciphertext);
public sealed record HistoryVersion(Guid Id, long Revision, string Ciphertext, DateTimeOffset ReplacedAt, bool WasDeleted);
/// <summary>
/// Cursor is the position to resume from; More tells the caller another page is waiting.
/// </summary>
public sealed record PullPage(IReadOnlyList<RemoteItem> Items, long Cursor, bool More);

/// <summary>
/// A null BaseRevision marks a change with no known server revision to build on.
/// </summary>
public sealed record PushChange(Guid Id, long? BaseRevision, string Ciphertext, bool Deleted);

/// <summary>
/// The server's answer to one change. An accepted delete carries no Revision; a rejected change
/// carries the server's Current version where it holds one.
/// </summary>
public sealed record PushResult(Guid Id, bool Accepted, long? Revision, RemoteItem? Current);

/// <summary>
/// The account service's item store, as sync reaches it.
/// </summary>
public interface ISyncTransport
{
    /// <summary>The items changed after <paramref name="cursor"/>, oldest first, one page at a time.</summary>
    Task<PullPage> PullAsync(long cursor, CancellationToken cancellationToken);

    /// <summary>Sends changes; each is accepted only if it builds on the item's current revision.</summary>
    Task<IReadOnlyList<PushResult>> PushAsync(IReadOnlyList<PushChange> changes, CancellationToken cancellationToken);
}

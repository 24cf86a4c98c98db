using Dravifen.Core.Security;

namespace Dravifen.Core.Sync;

/// <summary>
/// What a sync produced. Nothing here is written anywhere yet — it's the caller's job to persist
/// <see cref="Snippets"/> and <see cref="State"/>.
/// </summary>
/// <param name="Snippets">The merged snippet list, conflict copies included.</param>
/// <param name="Vault">The merged account header; null only if neither side ever had one.</param>
/// <param name="State">The new sync state — store it with the library, it is what makes the next sync incremental.</param>
/// <param name="Downloaded">Snippets changed by this sync because the other device changed them.</param>
/// <param name="Uploaded">Items the server accepted.</param>
/// <param name="ConflictCopies">Snippets where both sides changed and the newer one won.</param>
public sealed record SyncOutcome(
    IReadOnlyList<Snippet> Snippets,
    VaultHeader? Vault,
    SyncState State,
    int Downloaded,
    int Uploaded,
    int ConflictCopies,
    bool VaultReplaced,
    bool VaultConflict,
    int Unreadable);

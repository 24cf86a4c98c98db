using System.Security.Cryptography;
using Dravifen.Core.Security;
using Dravifen.Core.Sync;
using Dravifen.Stubs;

namespace Dravifen.Core.Tests;

public class SyncTests
{
    private static readonly DateTime Start = new(2024, 3, 1, 8, 0, 0);

    private static Snippet Snippet(string abbreviation, string expansion, int minute = 0) =>
        new([abbreviation], expansion, "", CaseMode.Adapt, TriggerFlags.Delimited, "Mail", Start, Start.AddMinutes(minute),
            Id: Guid.NewGuid());

    /// <summary>One device: its own library, vault and sync state, run through its own engine.</summary>
    private sealed class Device(ISyncTransport server, byte[] itemKey)
    {
        private readonly SyncEngine _engine = new(server, itemKey);
        private SyncState _state = new();
        public List<Snippet> Snippets = [];
        public VaultHeader? Vault;

        public async Task<SyncOutcome> SyncAsync()
        {
            var outcome = await _engine.RunAsync(Snippets, Vault, _state, CancellationToken.None);
            (Snippets, Vault, _state) = (outcome.Snippets.ToList(), outcome.Vault, outcome.State);
            return outcome;
        }
    }

    [Fact]
    public async Task Two_devices_share_snippets_conflicts_and_deletions_through_the_account()
    {
        var server = new AccountServiceStub();
        var itemKey = AccountCrypto.ItemKey(RandomNumberGenerator.GetBytes(32));
        var (brb, sig, ty) = (Snippet("brb", "be right back"), Snippet("sig", "Regards"), Snippet("ty", "thank you"));
        var first = new Device(server, itemKey) { Snippets = [brb, sig, ty], Vault = new VaultHeader("c2FsdA==", 1000, "check") };
        var second = new Device(server, itemKey) { Snippets = [brb with { Id = Guid.NewGuid() }] };

        Assert.Equal(4, (await first.SyncAsync()).Uploaded);

        // The twin takes over the uploaded snippet's id instead of going up a second time.
        var joined = await second.SyncAsync();
        Assert.Equal((0, 2, true), (joined.Uploaded, joined.Downloaded, joined.VaultReplaced));
        Assert.Equal(first.Snippets.Select(s => s.Id).Order(), second.Snippets.Select(s => s.Id).Order());
        Assert.Equal(first.Vault, second.Vault);

        // Both edit the signature; the later edit wins and the other is kept as a conflict copy.
        first.Snippets[1] = sig with { Expansion = "Best", Modified = Start.AddMinutes(5) };
        Assert.Equal(1, (await first.SyncAsync()).Uploaded);
        var index = second.Snippets.FindIndex(s => s.Id == sig.Id);
        second.Snippets[index] = second.Snippets[index] with { Expansion = "Cheers", Modified = Start.AddMinutes(9) };
        var conflicted = await second.SyncAsync();
        Assert.Equal((1, 2), (conflicted.ConflictCopies, conflicted.Uploaded));
        await first.SyncAsync();
        foreach (var device in new[] { first, second })
        {
            Assert.Equal("Cheers", device.Snippets.Single(s => s.Id == sig.Id).Expansion);
            var copy = device.Snippets.Single(s => s.Folder == SyncEngine.ConflictFolder);
            Assert.Equal(("Best", "Conflict copy"), (copy.Expansion, copy.Description));
        }

        // A deletion on one device travels as a tombstone to the other.
        first.Snippets.RemoveAll(s => s.Id == ty.Id);
        Assert.Equal(1, (await first.SyncAsync()).Uploaded);
        var followed = await second.SyncAsync();
        Assert.Equal((1, 0), (followed.Downloaded, followed.Uploaded));
        Assert.DoesNotContain(second.Snippets, s => s.Id == ty.Id);
        Assert.Equal(0, (await first.SyncAsync()).Downloaded);

        // Both change the account header: the second is told, keeps its own and pushes it on its next run.
        first.Vault = first.Vault! with { Iterations = 2000 };
        await first.SyncAsync();
        second.Vault = second.Vault! with { Iterations = 3000 };
        Assert.True((await second.SyncAsync()).VaultConflict);
        Assert.Equal(3000, second.Vault!.Iterations);
        var kept = await second.SyncAsync();
        Assert.Equal((false, 1), (kept.VaultConflict, kept.Uploaded));

        // Another account key opens nothing: every live item, the header included, is unreadable.
        var stranger = await new Device(server, AccountCrypto.ItemKey(RandomNumberGenerator.GetBytes(32))).SyncAsync();
        Assert.Equal((0, 4), (stranger.Snippets.Count, stranger.Unreadable));
    }
}

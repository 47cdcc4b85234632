/*
 * Covers moving an identity to new phrases. Ann signs a move for her contacts, and each contact
 * accepts, declines or takes it at once. Forged or mismatched moves are dropped, Ann's profile
 * switches to the new identity, and her group roles are handed over. Old matches the phrases Ann's
 * client was created with, since moves sent with it succeed. Bob accepts by hand, while Cat has
 * AutoAcceptMigration set.
 */
using System.Text.Json;
using WelroRo.Client.Contacts;
using WelroRo.Client.Crypto;
using WelroRo.Client.Identity;

namespace WelroRo.Client.Tests;

public class MigrationTests
{
    private static readonly string[] Old = Net.Phrases("ann");
    private static readonly string[] New = Net.Phrases("ann reborn");

    [Fact]
    public async Task A_contact_accepts_or_declines_a_move()
    {
        await using var net = await Net.StartAsync();
        var (a, b, c) = await net.TrioAsync();
        c.AutoAcceptMigration = true;
        var cats = await c.CreateGroupAsync("cats", ["ann"]);
        var requested = new List<MigrationNotice>();
        b.MigrationRequested += n => { lock (requested) requested.Add(n); };
        string oldId = a.Identity!.DiscoveryId;
        Assert.NotNull(b.PinnedRevocationKey(oldId));

        // Old phrases that are not Ann's, or new phrases equal to the old ones, are refused.
        Assert.Equal("migrate_wrong_phrases", (await Assert.ThrowsAsync<ClientException>(() => a.SendMovedAsync(Net.Phrases("bob"), New))).Code);
        Assert.Equal("migrate_same_phrases", (await Assert.ThrowsAsync<ClientException>(() => a.SendMovedAsync(Old, Old))).Code);
        var result = await a.SendMovedAsync(Old, New);
        // Bob and Cat are the two recipients and both are online, so nothing is queued. The new id
        // is kept as Ann's outgoing move.
        Assert.Equal((2, 2, 0), (result.Recipients, result.Delivered, result.Queued));
        Assert.Equal(result.NewId, a.OutgoingMigrationId);

        // Waits until Bob holds the request and Cat, accepting at once, has dropped the old id
        // from "cats".
        await Net.Until(() => requested.Count == 1 && !c.Groups.IsMember(cats.GroupId, oldId));
        Assert.Equal(oldId, Assert.Single(b.PendingMigrations).OldId);
        // Taken at once: the new identity is a contact, the old one moved and out of the groups Cat moderates.
        Assert.NotNull(c.FindContact(result.NewId));
        Assert.Equal(result.NewId, c.RequireContact(oldId).MovedTo);

        // Declining clears the pending move, adds no contact and leaves the old contact unmoved.
        b.DeclineMigration(oldId);
        Assert.Empty(b.PendingMigrations);
        Assert.Null(b.FindContact(result.NewId));
        Assert.Null(b.RequireContact(oldId).MovedTo);

        // The same move is sent again. Accepting it returns the new contact and marks the old one
        // as moved, and sending to the moved contact is then refused.
        await a.SendMovedAsync(Old, New);
        await Net.Until(() => b.PendingMigrations.Count == 1);
        var fresh = await b.AcceptMigrationAsync(oldId);
        Assert.Equal(result.NewId, fresh.DiscoveryId);
        Assert.Equal(result.NewId, b.RequireContact(oldId).MovedTo);
        Assert.Equal("contact_moved", (await Assert.ThrowsAsync<ClientException>(() => b.SendAsync(b.ContactConversation(oldId), "hi"))).Code);
    }

    [Fact]
    public async Task A_move_that_does_not_verify_is_dropped()
    {
        await using var net = await Net.StartAsync();
        var (a, b) = await net.PairAsync();
        var other = IdentityService.Derive(New[0], New[1], New[2]);
        var card = new ContactCard
        {
            Nickname = "ann", DiscoveryId = other.DiscoveryId,
            EncryptionPublicKey = Convert.ToBase64String(other.EncryptionPublicKey),
            SigningPublicKey = Convert.ToBase64String(other.SigningPublicKey),
        };
        string oldId = a.Identity!.DiscoveryId, bId = b.Identity!.DiscoveryId;
        var (revocation, _) = IdentityService.DeriveRevocationKey(Old[0], Old[1], Old[2]);
        // Signs the move for oldId, a given new id and the stamp 5, the same stamp each op
        // carries.
        string Signed(string newId, byte[] key) => Convert.ToBase64String(Primitives.Ed25519Sign(key, WelroRoClient.MovedSigned(oldId, newId, 5)));

        // Signed with Ann's usual signing key instead of the revocation key derived from her old
        // phrases, this move fails verification.
        var forged = new MovedOp { OldId = oldId, NewCard = card, Ts = 5, Sig = Signed(card.DiscoveryId, a.Identity.SigningPrivateKey) };
        await a.SendLetterForTestsAsync(bId, "identity_moved", JsonSerializer.Serialize(forged));
        await Net.Until(() => net.Notices.Any(n => n.StartsWith("bob:") && n.Contains("does not verify")));

        card.DiscoveryId = new string('0', 64);
        // Signed with the revocation key but naming an id other than the one the card's keys
        // derive, this move is caught as not matching its keys.
        var mismatched = new MovedOp { OldId = oldId, NewCard = card, Ts = 5, Sig = Signed(card.DiscoveryId, revocation) };
        await a.SendLetterForTestsAsync(bId, "identity_moved", JsonSerializer.Serialize(mismatched));
        await Net.Until(() => net.Notices.Any(n => n.StartsWith("bob:") && n.Contains("does not match its keys")));
        Assert.Empty(b.PendingMigrations);
    }

    [Fact]
    public async Task The_profile_switches_to_the_new_identity()
    {
        await using var net = await Net.StartAsync();
        var (a, b) = await net.PairAsync();
        await a.SendAsync(Net.With(a, b), "before the move");
        await a.CreateGroupAsync("friends", ["bob"]);

        // Switching needs a move already sent, and the phrases must be the new ones it was sent
        // with.
        Assert.Equal("migrate_not_sent", Assert.Throws<ClientException>(() => a.SwitchToNewIdentity(New)).Code);
        var sent = await a.SendMovedAsync(Old, New);
        Assert.Equal("migrate_phrases_mismatch", Assert.Throws<ClientException>(() => a.SwitchToNewIdentity(Net.Phrases("bob"))).Code);
        a.SwitchToNewIdentity(New);
        await net.Forget(a);

        // The reopened profile shows the new id with contacts and history kept, the old group
        // inactive and an empty outbox.
        var moved = await net.ClientAsync("ann", connect: false);
        Assert.Equal(sent.NewId, moved.Identity!.DiscoveryId);
        Assert.NotNull(moved.FindContact("bob"));
        Assert.Equal("before the move", moved.GetHistory(moved.ContactConversation("bob"))[0].Entry.Text);
        Assert.False(moved.ResolveGroup("friends").Active);
        Assert.Empty(moved.Outbox);
    }

    [Fact]
    public async Task Roles_are_handed_over_and_the_revocation_key_announced_once()
    {
        await using var net = await Net.StartAsync();
        var (a, b, c) = await net.TrioAsync();
        var g1 = await a.CreateGroupAsync("one", ["bob", "cat"]);
        var g2 = await a.CreateGroupAsync("two", ["bob"]);
        await Net.Until(() => b.Groups.Store.Invites.Count == 2 && c.Groups.Store.Invites.Count == 1);
        await b.Groups.AcceptInviteAsync(g1.GroupId);
        await c.Groups.AcceptInviteAsync(g1.GroupId);

        await a.AnnounceRevocationKeyAsync();
        // The key goes to both of Ann's groups, and a second announcement adds none, leaving two.
        Assert.Equal(new[] { g1.GroupId, g2.GroupId }.Order(), a.Identity!.RevocationAnnouncedGroups.Order());
        await a.AnnounceRevocationKeyAsync();
        Assert.Equal(2, a.Identity.RevocationAnnouncedGroups.Count);
        // A member who is no contact is pinned from the group profile it sent on joining.
        await Net.Until(() => b.PinnedRevocationKey(c.Identity!.DiscoveryId) is not null);

        // Ann created both groups, so both need a handover, and the candidates for "one" are Bob
        // and Cat in that order.
        var handovers = a.RolesToHandOver();
        Assert.Equal(2, handovers.Count);
        Assert.All(handovers, h => Assert.True(h.IsCreator));
        Assert.Equal(["bob", "cat"], handovers.Single(h => h.Group.GroupId == g1.GroupId).Candidates.Select(m => m.Nickname));

        // Only "one" is given a successor, so "two" comes back as skipped and still awaits a
        // handover. In "one", Bob becomes the only moderator and the recorded creator.
        var skipped = await a.HandOverRolesAsync(new Dictionary<string, string> { [g1.GroupId] = b.Identity!.DiscoveryId });
        Assert.Equal([g2.GroupId], skipped);
        await Net.Until(() => new[] { b, c }.All(x => x.Groups.CurrentState(x.ResolveGroup("one")).Moderators.SequenceEqual([b.Identity.DiscoveryId])));
        Assert.Equal(b.Identity.DiscoveryId, c.Groups.CurrentState(c.ResolveGroup("one")).CreatedBy);
        Assert.Equal([g2.GroupId], a.RolesToHandOver().Select(h => h.Group.GroupId));

        // Bob leaves, so Ann moderates "one" without having made it; when she steps down, Cat takes over.
        await b.Groups.LeaveAsync(b.ResolveGroup("one"));
        await Net.Until(() => a.RolesToHandOver().Any(h => h.Group.GroupId == g1.GroupId && !h.IsCreator));
        await a.HandOverRolesAsync(new Dictionary<string, string>());
        await Net.Until(() => c.Groups.CurrentState(c.ResolveGroup("one")).Moderators.SequenceEqual([c.Identity!.DiscoveryId]));
    }
}

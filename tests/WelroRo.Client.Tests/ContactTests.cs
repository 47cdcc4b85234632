/*
 * Covers contact exchange and contact management between clients on a test network. Cards exported
 * as "qr" are confirmed on both sides at once, while "manual" cards leave a pending request until
 * the receiver confirms. Malformed, unsupported and stale cards are refused, and a request sent to
 * an offline client completes once that client returns. The later tests rename, alias, verify,
 * archive and delete a contact, then set and publish a profile, including the rejection of an
 * update that carries different keys.
 */
using System.Text;
using System.Text.Json;
using WelroRo.Client.Contacts;

namespace WelroRo.Client.Tests;

public class ContactTests
{
    [Fact]
    public async Task A_qr_card_confirms_both_sides()
    {
        await using var net = await Net.StartAsync();
        var a = await net.ClientAsync("ann");
        var b = await net.ClientAsync("bob");
        var confirmed = new List<string>();
        a.ContactConfirmed += c => { lock (confirmed) confirmed.Add("ann:" + c.Nickname); };
        b.ContactConfirmed += c => { lock (confirmed) confirmed.Add("bob:" + c.Nickname); };

        // Importing a card returns the nickname of the card's owner.
        Assert.Equal("ann", await b.ImportCardAsync(a.ExportCard("qr")));
        await Net.Until(() => confirmed.Count == 2);
        Assert.Contains("ann:bob", confirmed);
        Assert.Contains("bob:ann", confirmed);
        // Both sides compute the same safety number for the pair.
        Assert.Equal(a.SafetyNumberOf(a.RequireContact("bob")), b.SafetyNumberOf(b.RequireContact("ann")));
    }

    [Fact]
    public async Task A_manual_card_waits_for_confirmation()
    {
        await using var net = await Net.StartAsync();
        var a = await net.ClientAsync("ann");
        var b = await net.ClientAsync("bob");
        ContactCard? requested = null;
        a.ContactRequested += c => requested = c;

        await b.ImportCardAsync(a.ExportCard("manual"));
        await Net.Until(() => requested is not null);
        // Until confirmed, bob is only a pending request on ann's side and not yet a contact.
        Assert.Equal("bob", Assert.Single(a.PendingRequests).Nickname);
        Assert.Null(a.FindContact("bob"));

        // Confirmation is keyed by the requester's discovery id.
        await a.ConfirmAsync(b.Identity!.DiscoveryId);
        await Net.Until(() => b.FindContact("ann") is not null);
        Assert.NotNull(a.FindContact("bob"));
        Assert.Empty(a.PendingRequests);
    }

    [Fact]
    public async Task Bad_cards_are_refused()
    {
        await using var net = await Net.StartAsync();
        var a = await net.ClientAsync("ann");
        var b = await net.ClientAsync("bob");
        await Assert.ThrowsAsync<ClientException>(() => b.ImportCardAsync("not a card"));
        // "email" is not one of the accepted export kinds.
        Assert.Throws<ClientException>(() => a.ExportCard("email"));

        // A card is Base64 of UTF-8 JSON of a ContactCard, so it is decoded here to backdate it.
        var card = JsonSerializer.Deserialize<ContactCard>(Encoding.UTF8.GetString(Convert.FromBase64String(a.ExportCard("qr"))))!;
        // Thirty minutes old is past the accepted card age, so the re-encoded card is refused as
        // card_expired.
        card.CreatedAt = DateTimeOffset.UtcNow.AddMinutes(-30).ToUnixTimeMilliseconds();
        var expired = await Assert.ThrowsAsync<ClientException>(() => b.ImportCardAsync(ContactExchangeService.SerializeCard(card)));
        Assert.Equal("card_expired", expired.Code);
    }

    [Fact]
    public async Task A_request_to_someone_offline_completes_when_they_are_back()
    {
        await using var net = await Net.StartAsync();
        var a = await net.ClientAsync("ann");
        var b = await net.ClientAsync("bob");
        var card = a.ExportCard("qr");
        // Forget takes ann offline while her card is still in hand.
        await net.Forget(a);

        await b.ImportCardAsync(card);
        // Half a second gives bob's request time to arrive; without ann it must not complete.
        await Task.Delay(500);
        Assert.Null(b.FindContact("ann"));

        // A client started again as ann picks up the waiting request, and both sides end up with
        // the contact.
        var back = await net.ClientAsync("ann");
        await Net.Until(() => b.FindContact("ann") is not null && back.FindContact("bob") is not null);
    }

    [Fact]
    public async Task Contacts_are_found_renamed_verified_and_archived()
    {
        await using var net = await Net.StartAsync();
        var (a, b) = await net.PairAsync();
        var bId = b.Identity!.DiscoveryId;

        // Lookup ignores case, so "BOB" finds bob.
        var bob = a.RequireContact("BOB");
        a.RenameContact(bob, "Bobby");
        Assert.Equal(bId, a.FindContact("bobby")!.DiscoveryId);
        // After a rename the original nickname still finds the contact.
        Assert.Equal(bId, a.FindContact("bob")!.DiscoveryId);
        a.SetAlias("b", bId);
        Assert.Equal(bId, a.FindContact("b")!.DiscoveryId);
        // 65 characters is over the name limit.
        Assert.Equal("profile_name_long", Assert.Throws<ClientException>(() => a.RenameContact(bob, new string('x', 65))).Code);
        a.RenameContact(bob, "bob");
        // Renaming back to the nickname clears the local name instead of storing a copy.
        Assert.Null(a.RequireContact("bob").LocalName);
        Assert.Throws<ClientException>(() => a.RequireContact("nobody"));

        a.SetVerified(bob, true);
        Assert.NotNull(a.RequireContact("bob").VerifiedAt);
        // The code upper-cases the id and groups it in fours with hyphens.
        Assert.Equal("ABCD-EFGH-IJ", WelroRoClient.VerificationCode("abcdefghij"));
        // For a full discovery id, only the first 12 characters are used.
        Assert.Equal(bId[..12].ToUpperInvariant(), WelroRoClient.VerificationCode(bId).Replace("-", ""));

        // A message queued for an archived contact is dropped with it.
        await net.Forget(b);
        // With bob offline, this message waits in the outbox.
        await a.SendAsync(a.ContactConversation("bob"), "are you there?");
        Assert.Single(a.Outbox);
        // A contact that is not archived cannot be deleted permanently.
        Assert.Throws<ClientException>(() => a.DeleteArchivedContactPermanently(bId));
        // Removing archives the contact and drops its queued outbox message.
        a.RemoveContact("bob");
        Assert.Empty(a.Outbox);
        Assert.Null(a.FindContact(bId));
        Assert.Equal("bob", Assert.Single(a.ArchivedContacts).Nickname);
        // The conversation stays, flagged as belonging to an archived contact.
        Assert.True(Assert.Single(a.GetConversations()).ArchivedContact);

        a.DeleteArchivedContactPermanently(bId);
        Assert.Empty(a.ArchivedContacts);
        Assert.Empty(a.GetConversations());
    }

    [Fact]
    public async Task The_profile_is_set_and_published_to_contacts()
    {
        await using var net = await Net.StartAsync();
        var (a, b) = await net.PairAsync();
        var dir = net.Dir("pictures");
        Directory.CreateDirectory(dir);
        byte[] png = [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13];
        File.WriteAllBytes(Path.Combine(dir, "me.bin"), png);
        // The same leading bytes padded with 102400 zeros go over the picture size limit.
        File.WriteAllBytes(Path.Combine(dir, "big.png"), [.. png, .. new byte[102400]]);
        File.WriteAllText(Path.Combine(dir, "fake.png"), "not a picture");

        // me.bin is accepted below while fake.png is refused, so picture type comes from the file
        // content, not the extension.
        Assert.Equal("profile_picture_big", Assert.Throws<ClientException>(() => a.SetPhoto(Path.Combine(dir, "big.png"))).Code);
        Assert.Equal("profile_picture_type", Assert.Throws<ClientException>(() => a.SetPhoto(Path.Combine(dir, "fake.png"))).Code);
        Assert.Equal("profile_name_long", Assert.Throws<ClientException>(() => a.SetNickname(new string('n', 65))).Code);
        Assert.Equal(1, a.SetPhoto(Path.Combine(dir, "me.bin")));
        a.SetNickname("Annie");
        // Surrounding spaces are trimmed, as the published "hello there" shows.
        a.SetDescription("  hello there  ");

        Contact? updated = null;
        b.ContactUpdated += c => updated = c;
        await a.PublishProfileAsync();
        await Net.Until(() => updated is not null);
        // The photo is published as Base64 of the file's bytes.
        Assert.Equal(("Annie", "hello there", Convert.ToBase64String(png)), (updated!.Nickname, updated.Description, updated.Photo));
        // An empty name clears it: the card falls back to the start of the id.
        a.SetNickname(" ");
        // For "ann" this is the first 8 characters of her discovery id.
        Assert.Equal(a.Identity!.DiscoveryId[..8], ContactExchangeService.DeserializeCard(a.ExportCard("manual"))!.Nickname);

        // An update that brings other keys is rejected.
        var other = await net.ClientAsync("eve");
        // The card claims ann's discovery id but carries eve's public keys.
        var card = new ContactCard
        {
            Nickname = "Impostor", DiscoveryId = a.Identity!.DiscoveryId,
            EncryptionPublicKey = Convert.ToBase64String(other.Identity!.EncryptionPublicKey),
            SigningPublicKey = Convert.ToBase64String(other.Identity.SigningPublicKey),
        };
        await a.SendLetterForTestsAsync(b.Identity!.DiscoveryId, "identity_update", JsonSerializer.Serialize(card));
        // Bob logs a notice and keeps ann's last accepted profile.
        await Net.Until(() => net.Notices.Any(n => n.StartsWith("bob:") && n.Contains("changes crypto keys")));
        Assert.Equal("Annie", b.RequireContact(a.Identity.DiscoveryId).Nickname);
    }
}

/*
 * Drives clients on one Net through a shared group chat, checking that membership, posts, files,
 * edits, photos, profiles, invites and leaving reach each member's own store. Each test starts
 * from TrioAsync, which has Bob and Cat accept only after both invites have landed. Each client
 * then reaches the group through In, which turns the shared group record into that client's own
 * conversation. Net.Until polls a condition, so checks after a send wait for delivery instead of
 * asserting at once.
 */
using WelroRo.Client.Attachments;
using WelroRo.Client.Groups;
using WelroRo.Client.History;

namespace WelroRo.Client.Tests;

public class GroupTests
{
    /// <summary>Ann, and Bob and Cat who are her contacts but not each other's, in one group.</summary>
    private static async Task<(Net, WelroRoClient, WelroRoClient, WelroRoClient, GroupRecord)> TrioAsync()
    {
        var net = await Net.StartAsync();
        var (a, b, c) = await net.TrioAsync();
        var g = await a.CreateGroupAsync("friends", ["bob", "cat"]);
        // Both invites must be in the invitees' stores before AcceptInviteAsync is called, so the
        // helper waits for a count of one at each.
        await Net.Until(() => b.Groups.Store.Invites.Count == 1 && c.Groups.Store.Invites.Count == 1);
        await b.Groups.AcceptInviteAsync(g.GroupId);
        await c.Groups.AcceptInviteAsync(g.GroupId);
        return (net, a, b, c, g);
    }

    /// <summary>
    /// Each client holds its own copy of the group, so the record Ann created is looked up again by
    /// id in the given client before it becomes a conversation.
    /// </summary>
    private static Conversation In(WelroRoClient who, GroupRecord g) => WelroRoClient.GroupConversation(who.ResolveGroup(g.GroupId));

    [Fact]
    public async Task A_created_group_is_joined_by_the_invited()
    {
        var (net, a, b, c, g) = await TrioAsync();
        await using var _ = net;
        foreach (var who in new[] { a, b, c })
        {
            Assert.Equal("friends", Assert.Single(who.GetConversations(), s => s.IsGroup).Title);
            Assert.Equal(3, who.Groups.Members(who.ResolveGroup("friends")).Count);
        }
        // A group resolves by a six-character prefix of its id, and by "group:" plus its name in
        // conversation lookup. A member resolves by nickname regardless of case, so "BOB" finds
        // Bob, and unknown names throw.
        Assert.Equal(g.GroupId, c.ResolveGroup(g.GroupId[..6]).GroupId);
        Assert.Equal(g.GroupId, c.ResolveConversation("group:friends").Group!.GroupId);
        Assert.Equal(b.Identity!.DiscoveryId, c.ResolveGroupMember(c.ResolveGroup("friends"), "BOB").DiscoveryId);
        Assert.Throws<ClientException>(() => c.ResolveGroupMember(c.ResolveGroup("friends"), "dan"));
        Assert.Throws<ClientException>(() => c.ResolveGroup("enemies"));
    }

    [Fact]
    public async Task Posts_reach_every_member_also_one_that_was_away()
    {
        var (net, a, b, c, g) = await TrioAsync();
        await using var _ = net;
        var atCat = new List<ChatMessage>();
        c.MessageReceived += m => { lock (atCat) atCat.Add(m); };

        var sent = await b.SendAsync(In(b, g), "hello all");
        // Bob's post counts the two other members as recipients, leaving Bob himself out, and both
        // are reached.
        Assert.Equal((2, 2), (sent.Delivered, sent.Recipients));
        await Net.Until(() => atCat.Count == 1 && a.MessageCount(In(a, g)) == 1);
        Assert.Equal(("hello all", "bob", "group:" + g.GroupId), (atCat[0].Text, atCat[0].FromName, atCat[0].Conversation.HistoryKey));

        await c.ReplyAsync(In(c, g), 1, "hi bob");
        await Net.Until(() => b.MessageCount(In(b, g)) == 2);
        // History numbers start at 1, so Cat's reply to the first post shows ReplyTo 1 in the
        // second line of Bob's history.
        Assert.Equal(1, b.GetHistory(In(b, g))[1].ReplyTo);

        // With Cat offline, Ann's post reaches only Bob, one of two. The fresh Cat client then
        // receives it, and it becomes the third line of its history.
        await net.Forget(c);
        var whileAway = await a.SendAsync(In(a, g), "while you were away");
        Assert.Equal((1, 2), (whileAway.Delivered, whileAway.Recipients));
        var back = await net.ClientAsync("cat");
        await Net.Until(() => back.MessageCount(In(back, g)) == 3);
        Assert.Equal("while you were away", back.GetHistory(In(back, g))[2].Entry.Text);
    }

    [Fact]
    public async Task Files_edits_and_deletions_go_to_the_group()
    {
        var (net, a, b, c, g) = await TrioAsync();
        await using var _ = net;
        var path = Path.Combine(net.Dir("ann"), "plan.txt");
        File.WriteAllBytes(path, [.. Enumerable.Range(0, 60_000).Select(i => (byte)('a' + i % 26))]);
        await a.UploadAsync(In(a, g), path);
        await a.SendAsync(In(a, g), "meet at 5");
        await Net.Until(() => b.MessageCount(In(b, g)) == 2 && c.MessageCount(In(c, g)) == 2);

        await b.DownloadAsync(In(b, g), 1);
        await c.DownloadAsync(In(c, g), 1);
        // Finds a member's attachment record through the id of the first history line, which is
        // the file post.
        AttachmentRecord Held(WelroRoClient who) => who.Attachments.Store.Find(who.GetHistory(In(who, g))[0].Entry.Id)!;
        await Net.Until(() => Held(b).State == AttachmentState.Complete && Held(c).State == AttachmentState.Complete);
        Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(Held(c).Path!));

        await a.EditMessageAsync(In(a, g), 2, "meet at 6");
        await Net.Until(() => c.GetHistory(In(c, g))[1].Entry.Text == "meet at 6");
        await a.RetractMessageAsync(In(a, g), 2);
        await a.RetractFileAsync(In(a, g), 1);
        // After both retractions, Bob's two lines read as a retracted file followed by a retracted
        // message, in history order.
        await Net.Until(() => b.GetHistory(In(b, g)).Select(l => l.Entry.State).SequenceEqual([MessageState.FileRetracted, MessageState.Retracted]));
        await Net.Until(() => c.GetHistory(In(c, g))[1].Entry.State == MessageState.Retracted);
    }

    [Fact]
    public async Task Members_photo_profile_decline_and_leave()
    {
        var (net, a, b, c, g) = await TrioAsync();
        await using var _ = net;
        var d = await net.ClientAsync("dan");
        await Net.BefriendAsync(a, d);
        await a.SendAsync(In(a, g), "before dan");
        await b.SendAsync(In(b, g), "before dan");
        await net.Forget(d);
        await a.AddGroupMemberAsync(g, "dan");
        d = await net.ClientAsync("dan");
        await Net.Until(() => d.Groups.Store.Invites.Count == 1);
        await d.Groups.AcceptInviteAsync(g.GroupId);
        await Net.Until(() => c.Groups.Members(c.ResolveGroup("friends")).Count == 4 && b.Groups.Members(b.ResolveGroup("friends")).Count == 4);
        // A newcomer gets only the posts made after it joined.
        await a.SendAsync(In(a, g), "welcome dan");
        await b.SendAsync(In(b, g), "welcome dan");
        await Net.Until(() => d.MessageCount(In(d, g)) >= 2);
        // Waiting for at least two lines and then matching the whole list makes any "before dan"
        // post that arrived as well fail the check.
        Assert.Equal(["welcome dan", "welcome dan"], d.GetHistory(In(d, g)).Select(l => l.Entry.Text));

        var picture = Path.Combine(net.Dir("ann"), "group.png");
        File.WriteAllBytes(picture, [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10]);
        // Setting a path publishes a photo and setting null clears it for other members. Bob's own
        // attempt to set one throws a ClientException.
        await a.SetGroupPhotoAsync(g, picture);
        await Net.Until(() => b.Groups.GroupPhoto(b.ResolveGroup("friends")) is not null);
        await a.SetGroupPhotoAsync(g, null);
        await Net.Until(() => b.Groups.GroupPhoto(b.ResolveGroup("friends")) is null);
        await Assert.ThrowsAsync<ClientException>(() => b.SetGroupPhotoAsync(b.ResolveGroup("friends"), picture));

        c.SetNickname("Cathy");
        await c.PublishProfileAsync();
        await Net.Until(() => b.DisplayNameOf(In(b, g), c.Identity!.DiscoveryId) == "Cathy");

        var other = await a.CreateGroupAsync("other", ["bob"]);
        await Net.Until(() => b.Groups.Store.Invites.Count == 1);
        b.Groups.DeclineInvite(other.GroupId);
        Assert.Empty(b.Groups.Store.Invites);
        Assert.DoesNotContain(b.GetConversations(), s => s.Title == "other");

        var mine = b.ResolveGroup("friends");
        // A group that is still joined cannot be deleted, giving "group_still_in". After leaving,
        // the others count three and Bob's conversation turns archived, and only then does
        // deletion remove it.
        Assert.Equal("group_still_in", Assert.Throws<ClientException>(() => b.DeleteGroupPermanently(mine)).Code);
        await b.Groups.LeaveAsync(mine);
        await Net.Until(() => c.Groups.Members(c.ResolveGroup("friends")).Count == 3);
        Assert.True(b.GetConversations().Single(s => s.IsGroup).IsArchived);
        b.DeleteGroupPermanently(mine);
        Assert.DoesNotContain(b.GetConversations(), s => s.IsGroup);
    }

    [Fact]
    public async Task A_direct_letter_from_a_member_who_is_no_contact_is_ignored()
    {
        var (net, a, b, c, g) = await TrioAsync();
        await using var _ = net;
        await Net.Until(() => b.Groups.FindMember(c.Identity!.DiscoveryId) is not null);
        await b.SendLetterForTestsAsync(c.Identity!.DiscoveryId, "message", "psst");
        // Bob is no contact of Cat, so Cat logs a notice about the ignored "message" letter, and
        // no direct conversation other than Ann's appears for her.
        await Net.Until(() => net.Notices.Any(n => n.StartsWith("cat:") && n.Contains("'message' from") && n.Contains("not a contact")));
        Assert.DoesNotContain(c.GetConversations(), s => !s.IsGroup && s.Title != "ann");
    }
}

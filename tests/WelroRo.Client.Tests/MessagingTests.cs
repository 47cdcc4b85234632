/*
 * Runs conversations between two clients, and briefly a third, over one Net. It covers delivery
 * and receipts, the outbox for offline peers, resends under a short acknowledgement backoff,
 * edits, retractions, local deletion, and paging and searching history. MessageReceived and
 * MessageChanged handlers add to lists under a lock, and Net.Until polls those lists for the
 * expected counts. Messages are addressed by history number, which starts at 1.
 */
using WelroRo.Client.History;

namespace WelroRo.Client.Tests;

public class MessagingTests
{
    private static async Task<(Net, WelroRoClient, WelroRoClient)> PairAsync()
    {
        var net = await Net.StartAsync();
        var (a, b) = await net.PairAsync();
        return (net, a, b);
    }

    [Fact]
    public async Task A_message_and_a_reply_arrive()
    {
        var (net, a, b) = await PairAsync();
        await using var _ = net;
        var got = new List<ChatMessage>();
        b.MessageReceived += m => { lock (got) got.Add(m); };

        var sent = await a.SendAsync(Net.With(a, b), "hello bob");
        Assert.Equal((SendStatus.Delivered, 1, 1), (sent.Status, sent.Delivered, sent.Recipients));
        var reply = await a.ReplyAsync(Net.With(a, b), 1, "as I said");
        await Net.Until(() => got.Count == 2);
        // Bob sees Ann's first message at index 1, not marked as his own. The reply links to index
        // 1 and takes index 2.
        Assert.Equal(("hello bob", "ann", 1, false), (got[0].Text, got[0].FromName, got[0].Index, got[0].Mine));
        Assert.Equal(("as I said", 1, 2), (got[1].Text, got[1].ReplyIndex, got[1].Index));
        Assert.Equal(a.Identity!.DiscoveryId, got[0].FromId);

        // The receipts take both letters out of the outbox.
        await Net.Until(() => a.Outbox.Count == 0);
        Assert.Equal(SendStatus.Delivered, reply.Status);
    }

    [Fact]
    public async Task A_message_to_someone_offline_waits_in_the_outbox()
    {
        var (net, a, b) = await PairAsync();
        await using var _ = net;
        await net.Forget(b);

        var sent = await a.SendAsync(Net.With(a, b), "while you were away");
        // An offline peer yields QueuedRecipientOffline, and the letter stays in Ann's outbox.
        Assert.Equal(SendStatus.QueuedRecipientOffline, sent.Status);
        Assert.Equal("while you were away", Assert.Single(a.Outbox).Text);

        // Bob's client starts unconnected so its handler is attached before ConnectAsync, and the
        // queued letter cannot arrive before anyone listens.
        var back = await net.ClientAsync("bob", connect: false);
        var got = new List<ChatMessage>();
        back.MessageReceived += m => { lock (got) got.Add(m); };
        await back.ConnectAsync();
        await Net.Until(() => got.Count == 1 && a.Outbox.Count == 0);
        Assert.Equal("while you were away", got[0].Text);
        Assert.Equal(1, back.MessageCount(Net.With(back, a)));
    }

    [Fact]
    public async Task Sends_that_cannot_go_are_refused()
    {
        var (net, a, b) = await PairAsync();
        await using var _ = net;
        // One character past MaxTextLength is refused with "msg_too_long", and sending to an
        // unknown contact also throws.
        var tooLong = await Assert.ThrowsAsync<ClientException>(() => a.SendAsync(Net.With(a, b), new string('x', WelroRoClient.MaxTextLength + 1)));
        Assert.Equal("msg_too_long", tooLong.Code);
        await Assert.ThrowsAsync<ClientException>(() => a.SendAsync(a.ContactConversation("nobody"), "hi"));
    }

    [Fact]
    public async Task Unacknowledged_letters_are_sent_again_and_then_given_up()
    {
        var (net, a, b) = await PairAsync();
        await using var _ = net;
        await net.Forget(a);
        // Ann's usual client is forgotten first so that this one, with two 300 ms steps in
        // AckBackoff, opens her profile and resends quickly.
        var quick = await net.ClientAsync("ann", options: new ClientOptions
        {
            ProfileDir = net.Dir("ann"), ServerUrl = net.Relay.Url,
            AckBackoff = [TimeSpan.FromMilliseconds(300), TimeSpan.FromMilliseconds(300)],
        });
        // While Bob drops incoming letters no receipt comes back, so the entry stays queued and is
        // resent once. When dropping stops, the resend is received and leaves the outbox.
        b.DropIncoming = true;
        await quick.SendAsync(Net.With(quick, b), "lost twice");
        await Net.Until(() => quick.Outbox.Count == 1 && quick.Outbox[0].Resends == 1);
        b.DropIncoming = false;
        var got = new List<ChatMessage>();
        b.MessageReceived += m => { lock (got) got.Add(m); };
        await Net.Until(() => got.Count == 1 && quick.Outbox.Count == 0);

        b.DropIncoming = true;
        await quick.SendAsync(Net.With(quick, b), "never acknowledged");
        // With drops on for the whole backoff, the letter leaves the outbox without ever being
        // received, so Bob still holds only the first message.
        await Net.Until(() => quick.Outbox.Count == 0);
        Assert.Single(got);
    }

    [Fact]
    public async Task Own_messages_are_edited_retracted_and_deleted()
    {
        var (net, a, b) = await PairAsync();
        await using var _ = net;
        var changes = new List<MessageChange>();
        b.MessageChanged += c => { lock (changes) changes.Add(c); };
        var toB = Net.With(a, b);
        var toA = Net.With(b, a);
        await a.SendAsync(toB, "frist");
        await a.SendAsync(toB, "second");
        await b.SendAsync(toA, "from bob");
        // Both sides number the three messages alike: 1 and 2 are Ann's, and 3 is Bob's.
        await Net.Until(() => a.MessageCount(toB) == 3 && b.MessageCount(toA) == 3);

        await a.EditMessageAsync(toB, 1, "first");
        await Net.Until(() => changes.Count == 1);
        // The change event carries the new text and the history index of the edited message, and
        // Bob's copy is marked Edited.
        Assert.Equal((MessageChangeKind.Edited, "first", 1), (changes[0].Kind, changes[0].NewText, changes[0].HistoryIndex));
        Assert.Equal("first", b.GetHistory(toA)[0].Entry.Text);
        Assert.True(b.GetHistory(toA)[0].Entry.Edited);

        await a.RetractMessageAsync(toB, 2);
        await Net.Until(() => changes.Count == 2);
        Assert.Equal(MessageChangeKind.Retracted, changes[1].Kind);
        Assert.Equal(MessageState.Retracted, b.GetHistory(toA)[1].Entry.State);
        // A retraction changes the line's state on both sides instead of removing the line.
        Assert.Equal(MessageState.Retracted, a.GetHistory(toB)[1].Entry.State);

        // Message 3 is Bob's, message 2 is already retracted for both retracting and editing, and
        // a blank edit counts as empty text.
        Assert.Equal("msg_own_only", (await Assert.ThrowsAsync<ClientException>(() => a.EditMessageAsync(toB, 3, "mine now"))).Code);
        Assert.Equal("msg_already_deleted", (await Assert.ThrowsAsync<ClientException>(() => a.RetractMessageAsync(toB, 2))).Code);
        Assert.Equal("msg_deleted", (await Assert.ThrowsAsync<ClientException>(() => a.EditMessageAsync(toB, 2, "again"))).Code);
        Assert.Equal("msg_text_empty", (await Assert.ThrowsAsync<ClientException>(() => a.EditMessageAsync(toB, 1, "  "))).Code);

        // Deleting is local only: Ann's count drops to 2 while Bob keeps 3.
        a.DeleteMessage(toB, 3);
        Assert.Equal(2, a.MessageCount(toB));
        Assert.Equal(3, b.MessageCount(toA));
    }

    [Fact]
    public async Task Changes_to_a_message_still_queued_stay_here()
    {
        var (net, a, b) = await PairAsync();
        await using var _ = net;
        await net.Forget(b);
        var toB = Net.With(a, b);
        await a.SendAsync(toB, "typo hree");
        await a.SendAsync(toB, "never mind");

        // Changes to queued letters rewrite the outbox in place: the edit replaces the first
        // entry's text, and the retraction removes the second entry.
        var edit = await a.EditMessageAsync(toB, 1, "typo here");
        Assert.Equal(SendStatus.QueuedRecipientOffline, edit.Status);
        Assert.Equal(["typo here", "never mind"], a.Outbox.Select(p => p.Text));
        await a.RetractMessageAsync(toB, 2);
        Assert.Equal("typo here", Assert.Single(a.Outbox).Text);

        var back = await net.ClientAsync("bob");
        await Net.Until(() => a.Outbox.Count == 0);
        var lines = back.GetHistory(Net.With(back, a));
        Assert.Equal("typo here", Assert.Single(lines).Entry.Text);
        // Bob receives only the corrected text, and because the first text never left, the message
        // arrives unmarked as edited.
        Assert.False(lines[0].Entry.Edited);
    }

    [Fact]
    public async Task History_is_paged_searched_and_resolved()
    {
        var (net, a, b) = await PairAsync();
        await using var _ = net;
        var toB = Net.With(a, b);
        foreach (var text in new[] { "one", "Café au lait", "three", "four", "five" })
            await a.SendAsync(toB, text);
        await a.ReplyAsync(toB, 2, "about the cafe");

        var lines = a.GetHistory(toB);
        Assert.Equal(Enumerable.Range(1, 6), lines.Select(l => l.Number));
        Assert.Equal(2, lines[5].ReplyTo);

        var latest = a.GetLatestMessages(toB, 2);
        Assert.Equal(["five", "about the cafe"], latest.Entries.Select(e => e.Text));
        Assert.True(latest.HasMoreBefore);
        Assert.Equal([5, 6], a.GetLines(toB, latest).Select(l => l.Number));
        var before = a.GetMessagesBefore(toB, latest.Oldest!.Value, 3);
        Assert.Equal(["Café au lait", "three", "four"], before.Entries.Select(e => e.Text));
        var after = a.GetMessagesAfter(toB, a.CursorAt(toB, 4), 10);
        Assert.Equal(["five", "about the cafe"], after.Entries.Select(e => e.Text));
        Assert.False(after.HasMoreAfter);
        var around = a.GetMessagesAround(toB, lines[2].Entry.Id, 3);
        Assert.Equal(["Café au lait", "three", "four"], around.Entries.Select(e => e.Text));
        Assert.Throws<ClientException>(() => a.CursorAt(toB, 9));

        Assert.Empty(a.Search("c"));
        // A one-letter query finds nothing. "CAFÉ" matches both "cafe" and "Café" regardless of
        // case and accent, with the reply listed first.
        Assert.Equal(["about the cafe", "Café au lait"], a.Search("CAFÉ").Select(h => h.Entry.Text));
        Assert.Equal("ann", a.Search("cafe")[0].AuthorName);
        await b.SendAsync(Net.With(b, a), "cafe for bob");
        await Net.Until(() => a.MessageCount(toB) == 7);
        // Bob's "cafe for bob" makes three matches in the conversation, and his line is credited
        // to "bob".
        Assert.Equal(3, a.Search("cafe", within: toB).Count);
        Assert.Equal("bob", a.Search("for bob")[0].AuthorName);

        var c = await net.ClientAsync("cat");
        await Net.BefriendAsync(a, c);
        await a.SendAsync(Net.With(a, c), "newest");
        // Cat's conversation, holding the newest message, is listed before Bob's.
        Assert.Equal(["cat", "bob"], a.GetConversations().Select(s => s.Title));
        Assert.Equal(toB, a.FindConversation(b.Identity!.DiscoveryId));
        Assert.Null(a.FindConversation("group:nothing"));
        Assert.Equal(toB, a.ResolveConversation("bob"));
        // "group:" forces a group lookup, so it throws for "bob" even though Bob is a contact.
        Assert.Throws<ClientException>(() => a.ResolveConversation("group:bob"));
        Assert.Equal("bob", a.DisplayNameOf(toB, b.Identity.DiscoveryId));
        Assert.Equal("ann", a.DisplayNameOf(toB, a.Identity!.DiscoveryId));
    }
}

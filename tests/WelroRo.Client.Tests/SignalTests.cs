using WelroRo.Client.History;

namespace WelroRo.Client.Tests;

/// <summary>Reactions, typing, read receipts and the wipe of one's own devices.</summary>
public class SignalTests
{
    [Fact]
    public async Task Reactions_are_stored_shown_and_ordered()
    {
        await using var net = await Net.StartAsync();
        var a = await net.ClientAsync("ann");
        // With a single 400 ms step in AckBackoff, a letter Ann dropped is sent again soon, so the
        // late reaction arrives within the test.
        var b = await net.ClientAsync("bob", options: new ClientOptions
            { ProfileDir = net.Dir("bob"), ServerUrl = net.Relay.Url, AckBackoff = [TimeSpan.FromMilliseconds(400)] });
        await Net.BefriendAsync(a, b);
        var changes = new List<MessageChange>();
        a.MessageChanged += c => { lock (changes) changes.Add(c); };
        var toB = Net.With(a, b);
        var toA = Net.With(b, a);
        await a.SendAsync(toB, "lunch?");
        await Net.Until(() => b.MessageCount(toA) == 1);
        // The message id from Ann's history is the key of the reaction maps on both sides.
        var id = a.GetHistory(toB)[0].Entry.Id;

        await b.ReactAsync(toA, 1, "👍");
        await Net.Until(() => changes.Count == 1);
        Assert.Equal((MessageChangeKind.Reacted, 1), (changes[0].Kind, changes[0].HistoryIndex));
        // On Ann's side the reaction records Bob's id and name with Mine false; Bob sees the same
        // reaction as his own.
        Assert.Equal(new Reaction(b.Identity!.DiscoveryId, "bob", "👍", false), Assert.Single(a.GetReactions(toB)[id]));
        Assert.True(Assert.Single(b.GetReactions(toA)[id]).Mine);
        // Five emoji exceed the allowed length and fail as msg_reaction_long.
        Assert.Equal("msg_reaction_long", (await Assert.ThrowsAsync<ClientException>(() => b.ReactAsync(toA, 1, "👍👍👍👍👍"))).Code);

        // An older reaction that arrives late does not overwrite a newer one.
        a.DropIncoming = true;
        await b.ReactAsync(toA, 1, "😀");
        await Task.Delay(300);
        a.DropIncoming = false;
        await b.ReactAsync(toA, 1, "🎉");
        // Waiting for Bob's outbox to empty makes sure the retried older reaction has been
        // delivered, so the final check shows it did not replace the newer one.
        await Net.Until(() => a.GetReactions(toB)[id].Single().Emoji == "🎉" && b.Outbox.Count == 0);
        Assert.Equal("🎉", Assert.Single(a.GetReactions(toB)[id]).Emoji);

        // An empty emoji removes the reaction, and the message drops out of the map entirely.
        await b.ReactAsync(toA, 1, "");
        await Net.Until(() => a.GetReactions(toB).Count == 0);
    }

    [Fact]
    public async Task Typing_is_told_at_most_once_per_period_and_only_when_allowed()
    {
        await using var net = await Net.StartAsync();
        var (a, b) = await net.PairAsync();
        var typing = new List<(Conversation, string)>();
        b.Typing += (c, who) => { lock (typing) typing.Add((c, who)); };

        Assert.True(await a.SendTypingAsync(Net.With(a, b)));
        // A second call within the period sends nothing and returns false.
        Assert.False(await a.SendTypingAsync(Net.With(a, b)));
        await Net.Until(() => typing.Count == 1);
        // Bob receives the conversation as seen from his side, with Ann's id as the one typing.
        Assert.Equal((Net.With(b, a), a.Identity!.DiscoveryId), typing[0]);

        b.SendTypingIndicator = false;
        Assert.False(await b.SendTypingAsync(Net.With(b, a)));

        var names = new List<string>();
        // Ann befriends MaxTypingGroupMembers contacts; SendTypingAsync returns false for a group
        // made of all of them.
        for (int i = 0; i < WelroRoClient.MaxTypingGroupMembers; i++)
        {
            var friend = await net.ClientAsync("friend" + i);
            await Net.BefriendAsync(a, friend);
            names.Add("friend" + i);
        }
        var big = await a.CreateGroupAsync("big", names);
        Assert.False(await a.SendTypingAsync(WelroRoClient.GroupConversation(big)));
    }

    [Fact]
    public async Task Read_marks_advance_here_and_at_the_contact()
    {
        await using var net = await Net.StartAsync();
        var (a, b) = await net.PairAsync();
        var toB = Net.With(a, b);
        var toA = Net.With(b, a);
        await a.SendAsync(toB, "one");
        await a.SendAsync(toB, "two");
        await Net.Until(() => b.ReadState(toA).Unread == 2);

        await b.MarkReadAsync(toA);
        var last = a.GetHistory(toB)[1].Entry;
        // Marking read clears the unread count and sets ReadHere to the last message, whose id
        // matches Ann's entry.
        Assert.Equal((0, last.Id), (b.ReadState(toA).Unread, b.ReadState(toA).ReadHere?.Id));
        await Net.Until(() => a.ReadState(toB).ReadByPeer?.Id == last.Id);

        b.SendReadReceipts = false;
        await a.SendAsync(toB, "three");
        await Net.Until(() => b.ReadState(toA).Unread == 1);
        await b.MarkReadAsync(toA);
        Assert.Equal(0, b.ReadState(toA).Unread);
        // Bob's message is a marker: once Ann has it, the read mark is checked to still name the
        // second message.
        await b.SendAsync(toA, "after reading");
        await Net.Until(() => a.MessageCount(toB) == 4);
        Assert.Equal(last.Id, a.ReadState(toB).ReadByPeer?.Id);
    }

    [Fact]
    public async Task A_wipe_reaches_the_other_devices_of_the_same_identity_only()
    {
        await using var net = await Net.StartAsync();
        var a1 = await net.ClientAsync("ann");
        // A second device: its own profile folder, but the same phrases, so the same identity and
        // DiscoveryId.
        var a2 = await net.ClientAsync("ann2", phrasesOf: "ann");
        var b = await net.ClientAsync("bob");
        await Net.BefriendAsync(a1, b);
        var toB = Net.With(a1, b);
        await a1.SendAsync(toB, "a secret");
        await Net.Until(() => a2.MessageCount(toB) == 1);
        // A message sent from one device shows up on the other as Sent.
        Assert.True(a2.GetHistory(toB)[0].Entry.Direction == MessageDirection.Sent);

        // From a contact, the same letter does nothing.
        await b.SendLetterForTestsAsync(a1.Identity!.DiscoveryId, "wipe", "{\"ts\":1}");
        await b.SendAsync(Net.With(b, a1), "after the wipe letter");
        // Bob's following message is a marker; Ann still holding both messages shows the contact's
        // wipe letter erased nothing.
        await Net.Until(() => a1.MessageCount(toB) == 2);

        // True means another device was reached; that device's history empties while the sending
        // device keeps its own.
        Assert.True(await a1.WipeOtherDevicesAsync());
        await Net.Until(() => a2.MessageCount(toB) == 0);
        Assert.Equal(2, a1.MessageCount(toB));

        // A wipe that finds no other device waits and goes when one is back.
        await a1.SendAsync(toB, "another secret");
        await Net.Until(() => a2.MessageCount(toB) == 1);
        await net.Forget(a2);
        Assert.False(await a1.WipeOtherDevicesAsync());
        // Same name, and so the same profile folder: the device that was gone comes back and
        // applies the waiting wipe.
        var back = await net.ClientAsync("ann2", phrasesOf: "ann");
        await Net.Until(() => back.MessageCount(toB) == 0);
        Assert.Equal(3, a1.MessageCount(toB));
    }
}

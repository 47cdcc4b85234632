using System.Globalization;
using System.Text.Json;
using WelroRo.Client.History;
using WelroRo.Client.Outbox;
using WelroRo.Client.Storage;

namespace WelroRo.Client;

public sealed partial class WelroRoClient
{
    /// <summary>Letter types that get a receipt, and stay in the outbox until it comes.</summary>
    private static readonly HashSet<string> AckTypes =
        ["message", "attachment", "identity_update", TypeEdit, TypeRetract, TypeFileRetract, TypeReaction];

    /// <summary>How long a sent letter waits for its receipt before each resend; after the last it is dropped.</summary>
    private static readonly TimeSpan[] DefaultAckBackoff =
        [TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(30), TimeSpan.FromHours(2), TimeSpan.FromHours(12)];

    /// <summary>How often the background upkeep runs. Lowered by tests.</summary>
    internal static TimeSpan BackgroundTickInterval = TimeSpan.FromSeconds(5);

    private static readonly TimeSpan SyncRequestValidFor = TimeSpan.FromMinutes(10);

    /// <summary>At most one typing indicator per conversation in this time.</summary>
    private static readonly TimeSpan TypingEvery = TimeSpan.FromSeconds(5);

    /// <summary>Ids that arrive while a flush for the same sender waits join it.</summary>
    private static readonly TimeSpan AckGathering = TimeSpan.FromMilliseconds(200);

    /// <summary>The receipts queued for one sender, sent as one <c>ack</c> letter.</summary>
    private async Task SendAcksAsync(string from)
    {
        await Task.Delay(AckGathering);
        List<string> ids;
        lock (_ackLock)
        {
            ids = _acks[from];
            _acks.Remove(from);
        }
        try
        {
            // A receipt that does not get through is not kept: the sender resends, and the
            // repeat queues it again.
            await SendLetterOnceAsync(from, TypeAck, JsonSerializer.Serialize(new AckOp { Ids = ids }));
        }
        catch (Exception e) when (e is InvalidOperationException or HttpRequestException or FormatException)
        {
            ClientLog.Debug("ack", $"receipt to {ClientLog.Short(from)} not sent ({e.Message})");
        }
    }

    /// <summary>The op a change letter carries, or null when its JSON is bad.</summary>
    private static MessageOp? ReadOp(string payload)
    {
        try { return JsonSerializer.Deserialize<MessageOp>(payload); }
        catch (JsonException) { return null; }
    }

    // --- Reactions ---

    /// <summary>Reacts to message #index with an emoji; an empty one takes the reaction back.</summary>
    public async Task<SentMessage> ReactAsync(Conversation c, int index, string emoji)
    {
        var e = EntryAt(c, index);
        emoji = emoji.Trim();
        if (new StringInfo(emoji).LengthInTextElements > MaxEmojiTextElements)
            throw new ClientException($"At most {MaxEmojiTextElements} emoji.", "msg_reaction_long", MaxEmojiTextElements);
        if (e.State != MessageState.Normal)
            throw new ClientException($"#{index} was deleted.", "msg_deleted", index);
        var ts = NextTs();
        var result = await SendChangeAsync(c, TypeReaction, new MessageOp { Target = e.Id, Emoji = emoji }, ts, emoji);
        _history.SetReaction(c.HistoryKey, e.Id, _identity.DiscoveryId, emoji, ts);
        return result;
    }

    /// <summary>A conversation's reactions, by message id.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<Reaction>> GetReactions(Conversation c) =>
        _history.Reactions(c.HistoryKey).ToDictionary(kv => kv.Key, kv => (IReadOnlyList<Reaction>)kv.Value
            .Select(r => new Reaction(r.Who, DisplayNameOf(c, r.Who), r.Emoji, r.Who == _identity.DiscoveryId)).ToList());

    private void ApplyRemoteReaction(Conversation c, string from, string payload, long ts)
    {
        var op = ReadOp(payload);
        if (op is null || op.Target.Length == 0 || op.Emoji is null
            || new StringInfo(op.Emoji).LengthInTextElements > MaxEmojiTextElements)
        {
            RaiseNotice($"[!] Malformed '{TypeReaction}' from {from} — ignored.");
            return;
        }
        // The letter's own timestamp orders reactions, so an older one that arrives late is kept
        // out by the store.
        if (!_history.SetReaction(c.HistoryKey, op.Target, from, op.Emoji, ts)) return;
        int index = _history.IndexOf(c.HistoryKey, op.Target);
        if (index > 0)
            MessageChanged?.Invoke(new MessageChange(c, op.Target, index, from, DisplayNameOf(c, from),
                MessageChangeKind.Reacted, null));
    }

    // --- Typing ---

    /// <summary>Someone is typing in a conversation: the conversation, then who.</summary>
    public event Action<Conversation, string>? Typing;

    /// <summary>
    /// Tells the conversation "I am typing", at most once per throttle period, never when
    /// <see cref="SendTypingIndicator"/> is off or to a group over <see cref="MaxTypingGroupMembers"/>.
    /// False when nothing was sent.
    /// </summary>
    public async Task<bool> SendTypingAsync(Conversation c)
    {
        if (!SendTypingIndicator) return false;
        if (c.Group is not null && _groups.Members(c.Group).Count > MaxTypingGroupMembers) return false;
        lock (_typingLock)
        {
            if (_typingSent.TryGetValue(c.HistoryKey, out var last) && DateTime.UtcNow - last < TypingEvery) return false;
            _typingSent[c.HistoryKey] = DateTime.UtcNow;
        }
        if (c.Group is null)
            return await SendLetterOnceAsync(c.ContactId!, TypeTyping, "");
        bool any = false;
        foreach (var m in _groups.Members(c.Group).Where(m => m.DiscoveryId != _identity.DiscoveryId))
            any |= await SendLetterOnceAsync(m.DiscoveryId, TypeTyping, c.Group.GroupId);
        return any;
    }

    /// <summary>The payload is empty for a one-to-one chat, else the group's id.</summary>
    private void HandleTyping(string from, string payload)
    {
        if (payload.Length == 0)
            Typing?.Invoke(new Conversation(from, from, null), from);
        else if (_groups.Store.Find(payload) is { Active: true } group && _groups.IsMember(group.GroupId, from))
            Typing?.Invoke(GroupConversation(group), from);
    }

    // --- Read receipts ---

    /// <summary>
    /// Marks a conversation read up to its newest received message and, when
    /// <see cref="SendReadReceipts"/> is on, tells the contact.
    /// </summary>
    public async Task MarkReadAsync(Conversation c)
    {
        var last = _history.LastReceived(c.HistoryKey);
        if (last is null || !_history.AdvanceRead(c.HistoryKey, HistoryStore.ReadByMe, new HistoryCursor(last.Ts, last.Id)))
            return;
        if (SendReadReceipts && c.Group is null)
            await SendLetterOnceAsync(c.ContactId!, TypeReadReceipt, JsonSerializer.Serialize(new MessageOp { Target = last.Id }));
    }

    /// <summary>How many received messages are unread here, how far this side read, and how far the contact read.</summary>
    public (int Unread, HistoryCursor? ReadHere, HistoryCursor? ReadByPeer) ReadState(Conversation c) =>
        (_history.UnreadCount(c.HistoryKey),
            _history.ReadCursor(c.HistoryKey, HistoryStore.ReadByMe),
            _history.ReadCursor(c.HistoryKey, HistoryStore.ReadByPeer));

    private void HandleReadReceipt(string from, string payload)
    {
        var op = ReadOp(payload);
        // Only a message of ours that the contact holds can be the mark of what they read.
        if (op is null || AuthorOf(op.Target) != _identity.DiscoveryId || _history.Find(from, op.Target) is not { } read)
            return;
        _history.AdvanceRead(from, HistoryStore.ReadByPeer, new HistoryCursor(read.Ts, read.Id));
    }

    // --- Wipe of one's other devices ---

    private DocCollection<PendingWipe> PendingWipes => _pendingWipeDocs ??= new(_db, "pending_wipe", _ => "wipe");

    /// <summary>
    /// Wipes the history and files of this identity's other devices. A wipe that reaches none of
    /// them now is kept and sent again by the outbox flush until it does. True when it went out.
    /// </summary>
    public async Task<bool> WipeOtherDevicesAsync()
    {
        var wipe = new PendingWipe { Ts = NextTs(), CreatedAt = DateTime.UtcNow };
        PendingWipes.Save([wipe]);
        _lastWipeAttempt = DateTime.MinValue;
        return await SendWipeAsync(wipe);
    }

    private async Task ResendPendingWipeAsync()
    {
        if (DateTime.UtcNow - _lastWipeAttempt < BackgroundTickInterval) return;
        if (PendingWipes.Load().FirstOrDefault() is { } wipe)
            await SendWipeAsync(wipe);
    }

    private async Task<bool> SendWipeAsync(PendingWipe wipe)
    {
        _lastWipeAttempt = DateTime.UtcNow;
        _wipeSentTs = wipe.Ts;
        if (!await SendToMyDevicesAsync(TypeWipe, JsonSerializer.Serialize(wipe))) return false;
        PendingWipes.Save([]);
        RaiseNotice("[i] Your other devices were told to wipe their history and files.");
        return true;
    }

    private void HandleWipe(string payload)
    {
        PendingWipe? wipe;
        try { wipe = JsonSerializer.Deserialize<PendingWipe>(payload); }
        catch (JsonException) { return; }
        // The device that sent the wipe is not wiped by it.
        if (wipe is null || wipe.Ts == _wipeSentTs) return;
        foreach (var conversation in _history.Conversations())
        {
            foreach (var entry in _history.Get(conversation))
                if (IsFileMessage(entry))
                    _attachments.RemoveContent(entry.Id);
            _history.DeleteConversation(conversation);
        }
        foreach (var p in _pendingMessages.All.ToList()) _pendingMessages.Remove(p.Id);
        RaiseNotice("[!] Another device of yours wiped this device's history and files.");
    }
}

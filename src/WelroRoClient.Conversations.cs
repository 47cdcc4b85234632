using WelroRo.Client.Attachments;
using WelroRo.Client.Contacts;
using WelroRo.Client.Groups;
using WelroRo.Client.History;
using WelroRo.Client.Identity;
using WelroRo.Client.Outbox;
using WelroRo.Client.Relay;
using System.Text.Json;

namespace WelroRo.Client;

/// <summary>
/// The application client. Every sent and every received message lands in
/// <see cref="HistoryStore"/>, keyed by the contact's id.
/// </summary>
public sealed partial class WelroRoClient : IGroupTransport, IAsyncDisposable
{
    // ── device-to-device synchronization ──

    /// <summary>Approve: gathers the history and sends it to the other device.</summary>
    public async Task<int> ApproveDeviceSyncAsync(string requestId, string code)
    {
        var cancelled = false;
        int left = 0;
        DeviceSyncRequest? request;
        string? toDevice;
        lock (_syncLock)
        {
            // FirstOrDefault on a tuple list yields a default tuple when nothing matches, so
            // Request is then null rather than throwing.
            request = _syncIn.FirstOrDefault(x => x.Request.Id == requestId).Request;
            toDevice = request?.Device;
            // An unknown or stale request is reported with left = -1, which selects the
            // "sync_expired" error below.
            if (request is null || !Fresh(request))
            {
                request = null;
                left = -1;
            }
            else if (Digits(code) == request.Code && request.Code.Length == 6)
                _syncIn.RemoveAll(x => x.Request.Id == requestId);
            else
            {
                // Wrong attempts are counted per request id: the first miss leaves 2, the third
                // leaves 0 and cancels.
                int wrong = _syncWrong.GetValueOrDefault(requestId) + 1;
                _syncWrong[requestId] = wrong;
                left = SyncCodeTries - wrong;
                if (left <= 0)
                {
                    _syncIn.RemoveAll(x => x.Request.Id == requestId);
                    cancelled = true;
                }
                request = null;
            }
        }
        // The refusal is sent outside the lock, since sending awaits; it tells the new device the
        // transfer is over.
        if (cancelled)
            await SendToMyDevicesAsync(TypeSyncData, JsonSerializer.Serialize(
                new DeviceSyncData
                {
                    Request = requestId,
                    ToDevice = toDevice ?? "",
                    Refused = true,
                    Last = true
                }));

        // Exactly one of three failures reaches here; left is passed along so the caller can show
        // the remaining attempts.
        if (request is null)
            throw new ClientException(
                left < 0 ? "This request is no longer valid."
                : cancelled ? "Too many wrong codes: the request is cancelled."
                : "Wrong code.",
                left < 0 ? "sync_expired"
                : cancelled ? "sync_cancelled"
                : "sync_wrong_code",
                left);

        // ── part splitting: never let a part exceed the cap ──
        int sent = 0;
        // Every part names the request and target device, so other devices ignore it and the
        // receiver matches it to its own pending request.
        DeviceSyncData part = new() { Request = request.Id, ToDevice = request.Device };
        int size = 0;

        // Contacts that moved to a new identity are not copied.
        foreach (var c in _confirmedContacts.All.Where(x => x.MovedTo is null).ToList())
        {
            part.Contacts.Add(c);
            await Add(JsonSerializer.Serialize(c).Length);
        }
        // Incremental sync: only what differs from what the new device already
        // has.
        var mine = _history.Digests()
            .Where(kv => !kv.Key.StartsWith("group:", StringComparison.Ordinal))
            .ToDictionary(kv => kv.Key, kv => kv.Value);
        // Conversations the new device has but this one no longer holds are listed for deletion
        // there; group conversations are never listed, since they are not synced this way.
        part.Remove.AddRange(request.Have.Keys.Where(c => !mine.ContainsKey(c) && !c.StartsWith("group:", StringComparison.Ordinal)));
        foreach (var (conv, digest) in mine)
        {
            // A conversation the new device reports with the same digest is skipped entirely; any
            // other digest resends the whole conversation, which the receiver then replaces.
            if (request.Have.TryGetValue(conv, out var had) && had == digest)
                continue; // identical: not a byte over the wire
            part.Replace.Add(conv);
            var list = part.History[conv] = new();
            foreach (var e in _history.Get(conv))
            {
                sent++;
                // Size is estimated, not measured: text length plus 120 for the entry's fields,
                // plus 300 more when an attachment record rides along. A 500-character message
                // with a file counts as 920.
                int bytes = e.Text.Length + 120;
                // Metadata of the attachment too, so the new device can
                // complete it along with this message.
                var att = _attachments.Store.Find(e.Id);
                if (att != null) bytes += 300;
                // Before adding an entry that would reach the cap, the current part is sent and
                // the conversation restarts in a fresh list; the receiver's per-download replace
                // rule keeps the earlier half from being deleted.
                if (size + bytes >= SyncPartBytes)
                {
                    await Flush(false);
                    list = part.History[conv] = new();
                }
                list.Add(e);
                if (att != null)
                {
                    // The copy is always marked Offered, whatever its local state, because the new
                    // device has no file yet.
                    part.Attachments.Add(new()
                    {
                        Ref = att.Ref,
                        ContactId = att.ContactId,
                        GroupId = att.GroupId,
                        Direction = att.Direction,
                        Name = att.Name,
                        Mime = att.Mime,
                        Size = att.Size,
                        Root = att.Root,
                        Chunks = att.Chunks,
                        State = AttachmentState.Offered,
                    });
                    // Only complete files are remembered as served, so the new device can later
                    // fetch content this device actually holds.
                    if (att.State == AttachmentState.Complete)
                        lock (_syncLock) _syncServed.Add(att.Ref);
                }
                await Add(bytes);
            }
        }
        // The final part is always sent, even empty, so the receiver learns the transfer is done.
        await Flush(true);
        // The count is history entries sent, not parts or contacts.
        return sent;
        // ── part splitting: never let a part exceed the cap ──

        async Task Flush(bool last)
        {
            // Empty intermediate parts are not sent; a last part always is.
            if (size > 0 || last)
            {
                part.Last = last;
                await SendToMyDevicesAsync(TypeSyncData, JsonSerializer.Serialize(part));
            }
            part = new() { Request = request.Id, ToDevice = request.Device };
            size = 0;
        }
        async Task Add(int bytes)
        {
            size += bytes;
            // A part is flushed once its estimate reaches SyncPartBytes, so one large entry can
            // still push a part over that size.
            if (size >= SyncPartBytes)
                await Flush(false);
        }
    }
    public async Task RejectDeviceSyncAsync(string requestId)
    {
        DeviceSyncRequest? request;
        lock (_syncLock)
        {
            // Unknown ids are ignored silently: nothing is removed and nothing is sent.
            request = _syncIn.FirstOrDefault(x => x.Request.Id == requestId).Request;
            _syncIn.RemoveAll(x => x.Request.Id == requestId);
        }
        if (request is null)
            return;
        // The rejection answers (so the new device stops showing it) but flags
        // itself as a reject, not data.
        await SendToMyDevicesAsync(TypeSyncData, JsonSerializer.Serialize(
            new DeviceSyncData
            {
                Request = request.Id,
                ToDevice = request.Device,
                Refused = true,
                Last = true
            }));
    }

    private void HandleDeviceSyncData(string payload)
    {
        DeviceSyncData? data;
        // A part that does not parse is dropped without touching local data.
        try { data = JsonSerializer.Deserialize<DeviceSyncData>(payload); }
        catch (JsonException) { return; } // A corrupt part never pours anything.
        if (data is null)
            return;
        // ANY of my devices' answer closes the peers' request lists: two pending
        // dialogues for the same transfer would be a trap.
        bool closed;
        lock (_syncLock)
        {
            // Removing the request and its wrong-code count happens for every part seen, before
            // the target check, so other devices close their dialogue too.
            closed = _syncIn.RemoveAll(x => x.Request.Id == data.Request) > 0;
            _syncWrong.Remove(data.Request);
        }
        if (closed)
            DeviceSyncChanged?.Invoke("closed");
        if (data.ToDevice != _device) // A broadcast echo of someone else's transfer.
            return;
        lock (_syncLock)
        {
            // Parts are applied only while this device is waiting for exactly this request; late
            // or foreign parts are dropped.
            if (_syncOut?.Request.Id != data.Request)
                return;
        }
        if (data.Refused)
        {
            lock (_syncLock) _syncOut = null;
            DeviceSyncChanged?.Invoke("refused");
            return;
        }
        foreach (var c in data.Contacts)
            _confirmedContacts.Upsert(c);
        // Conversations this device has that the approving device lacks are deleted.
        foreach (string c in data.Remove)
            _history.DeleteConversation(c);
        // A conversation is replaced once per download: a later part of the
        // same download must not delete what an earlier part just wrote.
        foreach (string c in data.Replace)
        {
            // The key joins request id and conversation, so each conversation is cleared once per
            // download even when it spans several parts.
            if (_syncReplaced.Add(data.Request + "|" + c))
                _history.DeleteConversation(c);
        }
        int copied = 0;
        foreach (var (conv, entries) in data.History)
        {
            foreach (var e in entries)
            {
                // Append reports whether it stored the entry; only those count toward
                // DeviceSyncMessages.
                if (_history.Append(conv, e.Id, e.Ts, e.Direction, e.Text, e.ReplyToId, e.From, e.State, e.EditedTs))
                    copied++;
            }
        }
        // An attachment unknown here is recorded as offered by my own device,
        // without a local file.
        foreach (var a in data.Attachments)
        {
            // An attachment already known here is left as it is; a new one is stored as received
            // from this user's own device, with no local path, awaiting download.
            if (_attachments.Store.Find(a.Ref) is null)
            {
                a.Direction = AttachmentDirection.Received;
                a.FromMyDevice = true;
                a.Path = null;
                a.State = AttachmentState.Offered;
                _attachments.Store.Add(a);
            }
        }
        lock (_syncLock) DeviceSyncMessages += copied;
        if (data.Last)
        {
            lock (_syncLock)
            {
                _syncOut = null;
                // Clearing the replace marks on the last part lets a later download replace the
                // same conversations again.
                _syncReplaced.Clear();
            }
            DeviceSyncChanged?.Invoke("done");
            return;
        }
        DeviceSyncChanged?.Invoke("received");
    }
    // ──────────────────────────────────── groups ─────────────────────────────

    public GroupService Groups => _groups;

    public GroupRecord ResolveGroup(string nameOrId) =>
        _groups.Store.Resolve(nameOrId)
        ?? throw new ClientException($"No group '{nameOrId}' (see 'group list').");

    public GroupMember ResolveGroupMember(GroupRecord rec, string arg)
    {
        var members = _groups.Members(rec);
        var originalNames = _groups.CurrentState(rec).Members;
        // Lookup order: current nickname, then the nickname in the group's own member list, then
        // exact id, then id prefix; the first match wins.
        return members.FirstOrDefault(x => string.Equals(x.Nickname, arg, StringComparison.OrdinalIgnoreCase))
            ?? members.FirstOrDefault(x => originalNames.Any(o => o.DiscoveryId == x.DiscoveryId && string.Equals(o.Nickname, arg, StringComparison.OrdinalIgnoreCase)))
            ?? members.FirstOrDefault(x => x.DiscoveryId == arg)
            ?? members.FirstOrDefault(x => x.DiscoveryId.StartsWith(arg, StringComparison.OrdinalIgnoreCase))
            ?? throw new ClientException($"'{arg}' is not a member of '{rec.Name}'.");
    }

    public static GroupMember ToGroupMember(Contact c) => new()
    {
        DiscoveryId = c.DiscoveryId,
        Nickname = c.Nickname,
        EncryptionPublicKey = c.EncryptionPublicKey,
        SigningPublicKey = c.SigningPublicKey,
        Servers = c.Servers,
    };

    public async Task<GroupRecord> CreateGroupAsync(string name, IEnumerable<string> contacts)
        => await _groups.CreateAsync(name, contacts.Select(c => ToGroupMember(RequireContact(c))).ToList());

    public Task AddGroupMemberAsync(GroupRecord rec, string contact)
        => _groups.AddMemberAsync(rec, ToGroupMember(RequireContact(contact)));

    /// <summary>A null file removes the photo.</summary>
    public Task SetGroupPhotoAsync(GroupRecord rec, string? path)
        => path is null
            ? _groups.SetProfileAsync(rec, null, null, true)
            : _groups.SetProfileAsync(rec, null, ReadPicture(path), false);

    async Task<bool> IGroupTransport.SendLetterAsync(GroupMember to, string type, string payload, bool queue)
    {
        // A fresh timestamp also builds the queued id, so a resend keeps the same id.
        long ts = NextTs();
        string msg = MessageCrypto.Encrypt(_identity.DiscoveryId, to.DiscoveryId,
            type, payload, ts, Convert.FromBase64String(to.EncryptionPublicKey),
            _identity.SigningPrivateKey);
        var env = new Envelope
        {
            From = _identity.DiscoveryId,
            To = to.DiscoveryId,
            Crypto = RelayPool.Crypto.Post,
            Msg = msg,
            Ts = ts
        };
        var res = await _relay.SendAsync(_relay.Candidates(to.Servers), env);
        // A group letter is queued only when the caller asks for it; otherwise a failed delivery
        // is just reported.
        if (!res.Delivered && queue)
            _pendingMessages.Add(new PendingMessage
            {
                Id = $"{_identity.DiscoveryId}:{ts}",
                To = to.DiscoveryId, Type = type, Text = payload, Ts = ts,
                CreatedAt = DateTime.UtcNow,
                RecipientEncKey = to.EncryptionPublicKey,
                RecipientServers = to.Servers,
            });
        return res.Delivered;
    }

    /// <summary>The sealed group leg, sent through the recipient's servers.</summary>
    async Task<bool> IGroupTransport.SendGroupMessageAsync(GroupMember to, string sealedMsg, long ts)
    {
        var env = new Envelope
        {
            From = _identity.DiscoveryId,
            To = to.DiscoveryId,
            Crypto = RelayPool.Crypto.Group,
            Msg = sealedMsg,
            Ts = ts,
        };
        return (await _relay.SendAsync(_relay.Candidates(to.Servers), env)).Delivered;
    }

    // ────────────────────────── conversations & history ─────────────────────

    /// <summary>
    /// Resolves a contact by nickname, otherwise through the alias store.
    /// </summary>
    public string ResolveContact(string nameOrId)
        => _confirmedContacts.FindByNickname(nameOrId)?.DiscoveryId
           ?? _aliases.Resolve(nameOrId);

    public Conversation ContactConversation(string nameOrId)
    {
        string id = ResolveContact(nameOrId);
        return new Conversation(id, id, null);
    }

    public static Conversation GroupConversation(GroupRecord group)
        => new("group:" + group.GroupId, null, group);

    /// <summary>A contact or, failing that, a group ('group:' forces a group).</summary>
    public Conversation ResolveConversation(string arg)
    {
        // The "group:" prefix is matched without case and forces a group lookup, skipping
        // contacts.
        bool forced = arg.StartsWith("group:", StringComparison.OrdinalIgnoreCase);
        if (!forced)
        {
            string contact = ResolveContact(arg);
            // A contact resolves as a conversation when it is confirmed or already has history
            // here.
            if (_confirmedContacts.FindById(contact) is not null || _history.Count(contact) > 0)
                return new Conversation(contact, contact, null);
        }
        // Six characters is the length of "group:".
        if (_groups.Store.Resolve(forced ? arg[6..] : arg) is { } group)
            return GroupConversation(group);
        throw new ClientException($"'{arg}' is neither a contact nor a group (use 'group:<name>' to force a group).");
    }

    /// <summary>
    /// The full conversation, every message with its number (1..count, oldest
    /// first).
    /// </summary>
    public IReadOnlyList<HistoryLine> GetHistory(Conversation conversation)
    {
        var entries = _history.Get(conversation.HistoryKey);
        var lines = new List<HistoryLine>(entries.Count);
        for (int i = 0; i < entries.Count; i++)
        {
            int? replyIndex = null;
            if (entries[i].ReplyToId is not null)
            {
                int found = -1;
                for (int j = 0; j < entries.Count; j++)
                    if (entries[j].Id == entries[i].ReplyToId)
                    {
                        found = j;
                        break;
                    }
                // A reply whose original is not in this history gets number 0, since found stays
                // -1.
                replyIndex = found + 1;
            }
            // Numbers start at 1, oldest first, matching what EntryAt takes.
            lines.Add(new HistoryLine(i + 1, entries[i], replyIndex));
        }
        return lines;
    }

    /// <summary>The message with a number in this conversation, as stored.</summary>
    private HistoryEntry EntryAt(Conversation c, int index)
        => _history.At(c.HistoryKey, index)
           ?? throw new ClientException($"No message #{index} {(c.Group is null ? "with this contact" : "in this group")}.");

    public HistoryPage GetLatestMessages(Conversation conversation, int limit = 50)
        => _history.Latest(conversation.HistoryKey, limit);

    public HistoryPage GetMessagesBefore(Conversation conversation, HistoryCursor cursor, int limit = 50)
        => _history.Before(conversation.HistoryKey, cursor, limit);

    public HistoryPage GetMessagesAfter(Conversation conversation, HistoryCursor cursor, int limit = 50)
        => _history.After(conversation.HistoryKey, cursor, limit);

    public HistoryPage GetMessagesAround(Conversation conversation, string messageId, int limit = 50)
        => _history.Around(conversation.HistoryKey, messageId, limit);

    /// <summary>Converts a DB-backed page to numbered lines without needing the full conversation.</summary>
    public IReadOnlyList<HistoryLine> GetLines(Conversation conversation, HistoryPage page)
    {
        if (page.Entries.Count == 0) return [];
        // Numbering starts from the store's position of the first entry on the page, so pages line
        // up with GetHistory numbers.
        int first = _history.IndexOf(conversation.HistoryKey, page.Entries[0].Id);
        return page.Entries.Select((e, i)
            => new HistoryLine(first + i, e, e.ReplyToId is null ? null : _history.IndexOf(conversation.HistoryKey, e.ReplyToId)))
            .ToList();
    }

    public HistoryCursor CursorAt(Conversation conversation, int index)
    {
        var e = EntryAt(conversation, index);
        return new HistoryCursor(e.Ts, e.Id);
    }

    public HistoryEntry? FindMessage(Conversation conversation, string messageId)
        => _history.Find(conversation.HistoryKey, messageId);

    public int MessageCount(Conversation conversation) => _history.Count(conversation.HistoryKey);

    /// <summary>
    /// The message clock, shared through <see cref="MessageClock"/>.
    /// </summary>
    private long NextTs() => MessageClock.Next();
    private static void CheckTextLength(string text)
    {
        if (text.Length > MaxTextLength)
            throw new ClientException(
                $"Message too long ({text.Length} characters, {MaxTextLength} at most).",
                "msg_too_long", text.Length, MaxTextLength);
    }

    /// <summary>Sends a conversation message and keeps it in the history.</summary>
    public async Task<SentMessage> SendAsync(Conversation to,
        string text, string? replyToId = null)
    {
        CheckTextLength(text);
        if (to.Group is not null)
        {
            // A group message is recorded as Delivered whatever the per-member results; those come
            // back as counts.
            var sent = await _groups.SendAsync(to.Group, text, "message", null, replyToId);
            // The history id is sender id plus timestamp, the same form used for one-to-one
            // letters and queued resends.
            AppendHistorySafe(to.HistoryKey, $"{_identity.DiscoveryId}:{sent.Ts}", sent.Ts, MessageDirection.Sent, text, replyToId, _identity.DiscoveryId);
            return new SentMessage(to, text, sent.Ts, false, SendStatus.Delivered, sent.Delivered, sent.Recipients);
        }
        return await SendLetterAsync(to, "message", text, replyToId, null, text);
    }

    public Task<SentMessage> ReplyAsync(Conversation to, int index, string text)
        => SendAsync(to, text, EntryAt(to, index).Id);

    /// <summary>
    /// Prepares a file and offers it to the conversation.
    /// </summary>
    public async Task<SentMessage> UploadAsync(Conversation to, string path)
    {
        long ts = NextTs();
        // The quotes around a path are trimmed, so a pasted quoted path still opens; a group
        // upload is prepared with the group id as target.
        return to.Group is null
            ? await OfferAsync(to, _attachments.Prepare(_identity.DiscoveryId, to.ContactId, path.Trim('"'), ts), ts)
            : await OfferAsync(to, _attachments.Prepare(_identity.DiscoveryId, to.Group.GroupId, path.Trim('"'), ts, to.Group.GroupId), ts);
    }

    /// <summary>
    /// Message and attachment travel through the same path; only the type
    /// (and so the meaning to the receiver) differs.
    /// </summary>
    private async Task<SentMessage> OfferAsync(Conversation to, (AttachmentRecord record, string label) offer, long ts)
    {
        // History stores this readable line instead of the descriptor sent over the wire.
        string text = $"[file] {offer.record.Name} ({offer.record.Size} bytes, {offer.record.Mime})";
        if (to.Group is null)
            return await SendLetterAsync(to, "attachment", offer.label, null, ts, text);
        var sent = await _groups.SendAsync(to.Group, offer.label, "attachment", ts, null);
        AppendHistorySafe(to.HistoryKey, $"{_identity.DiscoveryId}:{ts}", ts, MessageDirection.Sent, text, null, _identity.DiscoveryId);
        return new SentMessage(to, text, ts, true, SendStatus.Delivered, sent.Delivered, sent.Recipients);
    }

    /// <summary>
    /// Forwards a message to another conversation. Only what this client knows
    /// travels: a file must be one it holds IN FULL; anything else goes as text.
    /// </summary>
    public async Task<SentMessage> ForwardAsync(Conversation source, int index, Conversation target)
    {
        // Forwarding within one conversation is refused.
        if (source.HistoryKey == target.HistoryKey)
            throw new ClientException(
                "Source and destination are the same conversation.",
                "msg_same_conversation");
        var message = EntryAt(source, index);
        var file = _attachments.Store.Find(message.Id);
        if (file is null)
        {
            // A "[file]" text without a stored record cannot be forwarded; sending it as text
            // would pass a label off as a file.
            if (message.Text.StartsWith("[file]")) // a file this client holds nothing of: its own message is all it keeps
                throw new ClientException(
                    "That file is no longer known locally — cannot forward it.",
                    "msg_file_unknown");
            return await SendAsync(target, message.Text);
        }
        // Only complete files are forwarded; offered or partial ones must be downloaded first.
        if (file.State != AttachmentState.Complete)
            throw new ClientException(
                "Download it first — you can only forward a file you hold.",
                "msg_download_first");
        // One timestamp is used for the offer and its history entry.
        long ts = NextTs();
        return target.Group is null
            ? await OfferAsync(target, _attachments.Forward(_identity.DiscoveryId, target.ContactId, file, ts), ts)
            : await OfferAsync(target, _attachments.Forward(_identity.DiscoveryId, target.Group.GroupId, file, ts, target.Group.GroupId), ts);
    }

    // ──────────────────────────────── transports ─────────────────────────────

    /// <summary>
    /// Encrypts and sends one letter (a message or an attachment descriptor):
    /// try the contact's servers; if no server takes it, queue it for a later
    /// resend — same <c>ts</c>/id, so the resend is recognized instead of
    /// duplicated. <paramref name="historyText"/> is how the sent letter is
    /// remembered (a file keeps <c>[file] ...</c> rather than its descriptor).
    /// </summary>
    private async Task<SentMessage> SendLetterAsync(Conversation to, string type, string text,
        string? replyToId, long? ts, string? historyText = null)
    {
        string peer = to.ContactId;
        var contact = _confirmedContacts.FindById(peer)
            ?? throw new ClientException(
                $"No confirmed contact for {peer} — exchange a ContactCard first ('export'/'import') so the message can be encrypted for them.");
        // Messages to a contact who moved are refused, so nothing is encrypted to the old
        // identity.
        if (contact.MovedTo is not null)
            throw new ClientException(
                $"{contact.DisplayName} moved to a new identity: write to the new one.",
                "contact_moved", contact.DisplayName);
        // A caller-supplied ts is kept so an attachment's offer and its history share one id.
        long sendTs = ts ?? NextTs();
        string sealedMsg = MessageCrypto.Encrypt(_identity.DiscoveryId, peer, type, text, sendTs,
            Convert.FromBase64String(contact.EncryptionPublicKey), _identity.SigningPrivateKey);
        var env = new Envelope
        {
            From = _identity.DiscoveryId,
            To = peer,
            Crypto = RelayPool.Crypto.Post,
            Msg = sealedMsg,
            Ts = sendTs,
            ReplyTo = replyToId
        };
        var result = await _relay.SendAsync(CandidatesFor(peer), env);
        SendStatus status;
        if (result.Delivered)
        {
            status = SendStatus.Delivered;
            // A copy of THIS message goes to my other devices, which store it
            // as sent.
            if (result.SelfMultiDevice && type == "message")
                await SendSelfSyncCopyAsync(result.DeliveredVia, peer, text, sendTs, replyToId);
            // Types that wait for a delivery confirmation stay tracked.
            if (AckTypes.Contains(type))
                _pendingMessages.Add(new PendingMessage
                {
                    Id = $"{_identity.DiscoveryId}:{sendTs}",
                    To = peer, Type = type, Text = text, Ts = sendTs,
                    ReplyToId = replyToId, CreatedAt = DateTime.UtcNow, SentAt = DateTime.UtcNow
                });
        }
        else
        {
            if (result.AnyReachable)
            {
                // A server was reachable but the recipient is offline.
                status = SendStatus.QueuedRecipientOffline;
                // The waiting flag is set only on servers that answered, so the recipient learns
                // there is mail when back online.
                await TrySetWaitingFlagAsync(result.ReachableUrls, peer);
            }
            else
                status = SendStatus.QueuedNoServer;
            // Undelivered letters are queued under the same id as the history entry, so a resend
            // matches it instead of duplicating.
            _pendingMessages.Add(new PendingMessage
            {
                Id = $"{_identity.DiscoveryId}:{sendTs}",
                To = peer, Type = type, Text = text, Ts = sendTs,
                ReplyToId = replyToId, CreatedAt = DateTime.UtcNow
            });
        }
        // A null historyText sends without recording anything in the conversation.
        if (historyText is not null) // The conversation holds the letter, not its payload.
            AppendHistorySafe(peer, $"{_identity.DiscoveryId}:{sendTs}", sendTs, MessageDirection.Sent, historyText, replyToId, null);
        // Delivery counts for a contact are 1 of 1 or 0 of 1; queued letters count as not
        // delivered.
        return new SentMessage(to, historyText ?? text, sendTs, type == "attachment",
            status, status == SendStatus.Delivered ? 1 : 0, 1);
    }
}

/*
 * Decrypts and checks each incoming chat envelope, then routes it by its inner type to group,
 * attachment, sync, edit, reaction, typing, receipt or plain-message handling. The key used to
 * check it depends on who sent it: our own identity, a confirmed contact, a group member, a
 * provisioner or a group inviter. That choice also limits which types are accepted. Plain and
 * group messages are written to local history, with retries, and MessageReceived fires only if the
 * stored entry is still shown afterwards. Device sync keeps one outgoing request in _syncOut and
 * incoming ones in _syncIn, both guarded by _syncLock; an unsent request is resent until it goes
 * out or goes stale.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using WelroRo.Client.Contacts;
using WelroRo.Client.Groups;
using WelroRo.Client.History;
using WelroRo.Client.Identity;
using WelroRo.Client.Relay;

namespace WelroRo.Client;

public sealed partial class WelroRoClient : IAsyncDisposable, IGroupTransport
{
    /// <summary>
    /// Order matters: choose a key, decrypt, check the signature, then apply sender limits before
    /// dispatch. Nothing past the signature check acts on unverified content.
    /// </summary>
    private void HandleIncomingChatEnvelope(Envelope envelope)
    {
        // True only when both ends are our own id. SendToMyDevicesAsync addresses copies that way,
        // so these are letters from another device sharing this identity.
        bool ownDevice = envelope.From == _identity.DiscoveryId
                         && envelope.To == _identity.DiscoveryId;

        // The key to verify against: our own, a contact's, a group member's,
        // a provisioner's or a group inviter's.
        byte[]? signKey;
        // Set for senders who are not confirmed contacts. Further down, such senders are limited
        // to group letters, moves and attachment transfers.
        bool inGroup = false;
        // Set only for provisioners, which are limited further still to group_state.
        bool viaProvisioner = false;
        if (ownDevice)
        {
            signKey = _identity.SigningPublicKey;
        }
        else
        {
            // Contacts are looked up first, so a sender who is both a contact and a group member
            // is treated as a contact, with inGroup false.
            Contact? sender = _confirmedContacts.FindById(envelope.From);
            if (sender is not null)
            {
                signKey = Convert.FromBase64String(sender.SigningPublicKey);
            }
            else
            {
                GroupMember? member = _groups.FindMember(envelope.From);
                if (member is not null)
                {
                    signKey = Convert.FromBase64String(member.SigningPublicKey);
                    inGroup = true;
                }
                else
                {
                    // Announcements from a provisioner verify with its signing key.
                    ProvisionerInfo? provisioner = _relay.FindProvisioner(envelope.From);
                    if (provisioner is not null)
                    {
                        signKey = Convert.FromBase64String(provisioner.SignKey);
                        inGroup = true;
                        viaProvisioner = true;
                    }
                    else
                    {
                        // None of the above: the sender may have invited us to a group.
                        signKey = GroupInviterKey(envelope);
                        // A null result means no source gave a key for this sender.
                        if (signKey is not null)
                        {
                            inGroup = true;
                        }
                        else
                        {
                            // Dropped before decryption, since there is no key to check the
                            // signature with.
                            RaiseNotice($"[!] Message from unknown contact {envelope.From} — cannot verify, dropped.");
                            return;
                        }
                    }
                }
            }
        }

        // Null means the envelope could not be decrypted. Otherwise the tuple gives type, payload,
        // an optional original recipient id and whether the signature verified.
        var content =
            MessageCrypto.TryDecrypt(envelope.From, envelope.To, envelope.Msg,
                                     envelope.Ts, _identity.EncryptionPrivateKey, signKey);
        if (content is null)
        {
            RaiseNotice($"[!] Could not decrypt message from {envelope.From} — dropped.");
            return;
        }
        (string type, string payload, string? senderOriginalId, bool signatureValid) = content.Value;
        // A message that decrypts but fails signature checking is dropped like an unknown sender,
        // with only a notice.
        if (!signatureValid)
        {
            RaiseNotice($"[!] Message from {envelope.From} has an invalid signature — dropped.");
            return;
        }

        // A provisioner's signed announcement: group state only.
        if (viaProvisioner && type != "group_state")
        {
            // Any other type from a provisioner is ignored silently, with no notice.
            return;
        }

        // Acks go only to confirmed contacts, and only for types in AckTypes; own copies and
        // group-only senders are never acked.
        if (!ownDevice && !inGroup && AckTypes.Contains(type))
        {
            QueueAck(envelope.From, envelope.Ts);
        }

        // Group letters are handled before the inGroup limit, so members who are not contacts can
        // still take part in the group protocol.
        if (GroupService.IsGroupLetter(type))
        {
            // Own devices receive copies and skip the protocol dispatch.
            if (!ownDevice)
            {
                // The returned task is not awaited, so this handler returns at once.
                _groups.OnLetterAsync(envelope.From, type, payload);
            }
            return;
        }

        if (type == TypeMoved)
        {
            // The last argument is true only when the sender resolved as a confirmed contact,
            // since own copies never reach the call.
            if (!ownDevice)
            {
                // Verification and trust decision run in the background.
                _ = HandleMovedSafeAsync(envelope.From, payload, !inGroup);
            }
            return;
        }

        // From here on, non-contacts get only transfer traffic. An "attachment" offer is excluded,
        // so they cannot offer files directly.
        if (inGroup && !(type == "attachment_request" || type == "attachment_chunk"
                         || type == "attachment_have"))
        {
            RaiseNotice($"[!] '{type}' from {envelope.From}, who is a group " +
                        "member but not a contact — ignored.");
            return;
        }

        if (type == "identity_update")
        {
            HandleIncomingIdentityUpdate(envelope.From, payload);
            return;
        }

        // Sync types always return here: on our own devices they are handled, and from anyone else
        // they are discarded.
        if (type == TypeSyncRequest || type == TypeSyncData)
        {
            if (ownDevice)
            {
                if (type == TypeSyncRequest) HandleDeviceSyncRequest(payload);
                else HandleDeviceSyncData(payload);
            }
            // A sync is one device's business: a letter that arrived at
            // another device with the same service key is none of its.
            return;
        }

        if (type == TypeAck)
        {
            if (!ownDevice)
            {
                HandleAck(envelope.From, payload);
            }
            return;
        }

        if (type == TypeWipe)
        {
            if (ownDevice) // one device's command does not bind another's files
            {
                HandleWipe(payload);
            }
            return;
        }

        // From our own id only requests and chunks pass. Offers and "have" notices that come back
        // as copies are ignored.
        if (type is "attachment" or "attachment_request"
                 or "attachment_chunk" or "attachment_have")
        {
            // From one's own other devices only requests and chunks are handled.
            if (ownDevice && !(type == "attachment_request" || type == "attachment_chunk"))
            {
                return;
            }
            switch (type)
            {
                case "attachment":
                    HandleIncomingAttachmentOffer(envelope, payload);
                    return;
                case "attachment_request":
                    _attachments.OnRequest(envelope.From, payload);
                    return;
                case "attachment_have":
                    _attachments.OnHave(envelope.From, payload);
                    return;
                default: // attachment_chunk
                    _attachments.OnChunk(envelope.From, payload);
                    return;
            }
        }

        // A direct chat's conversation is keyed by the sender's id, so changes apply to the
        // history under that id.
        if (type is TypeEdit or TypeRetract or TypeFileRetract)
        {
            if (!ownDevice)
            {
                ApplyRemoteChange(
                    new Conversation(envelope.From, envelope.From, null),
                    envelope.From, type, payload, envelope.Ts);
            }
            return;
        }

        if (type == TypeReaction)
        {
            if (!ownDevice)
            {
                ApplyRemoteReaction(
                    new Conversation(envelope.From, envelope.From, null),
                    envelope.From, payload, envelope.Ts);
            }
            return;
        }

        if (type == TypeTyping)
        {
            if (!ownDevice)
            {
                HandleTyping(envelope.From, payload);
            }
            return;
        }

        if (type == TypeReadReceipt)
        {
            if (!ownDevice)
            {
                HandleReadReceipt(envelope.From, payload);
            }
            return;
        }

        // Unknown types end here silently.
        if (type != "message")
        {
            return;
        }

        // Checked before anything is saved, so oversized text never reaches history.
        if (payload.Length > MaxIncomingTextLength)
        {
            RaiseNotice($"[!] A message of {payload.Length} characters from {envelope.From} is over the limit — dropped.");
            return;
        }

        // Id is "sender:timestamp"; for example sender "abc" with Ts 42 gives "abc:42". The same
        // sender and Ts always give the same id.
        string messageId = $"{envelope.From}:{envelope.Ts}";
        // A copy of something we sent is filed under its original recipient when that is known.
        // Otherwise it falls back to To, which is our own id.
        string conversationKey = ownDevice ? senderOriginalId ?? envelope.To : envelope.From;
        MessageDirection direction = ownDevice ? MessageDirection.Sent : MessageDirection.Received;
        // Resolved before the append, against the history as it stood.
        int? replyIndex = ReplyIndexOf(conversationKey, envelope.ReplyTo);
        if (!AppendHistorySafe(conversationKey, messageId, envelope.Ts, direction, payload, envelope.ReplyTo)) return;
        // Read back after saving; the event carries the stored text, not the raw payload.
        HistoryEntry? committed = _history.Find(conversationKey, messageId);
        // Only a Normal entry is raised; a missing or changed entry stays silent.
        if (committed is null || committed.State != MessageState.Normal) return;
        // ownDevice fills both the own-message slot and the next flag. The attachment flag is
        // false, and the display name falls back to the sender's id.
        MessageReceived?.Invoke(new ChatMessage(
            new Conversation(conversationKey, conversationKey, null),
            envelope.From,
            _confirmedContacts.FindById(envelope.From)?.DisplayName ?? envelope.From,
            ownDevice,
            ownDevice,
            false,
            committed.Text,
            envelope.ReplyTo,
            replyIndex,
            HistoryIndexOf(conversationKey, messageId)));
    }

    /// <summary>
    /// A transfer offer is shown like any other chat message; the user
    /// decides whether the announced file is downloaded.
    /// </summary>
    private void HandleIncomingAttachmentOffer(Envelope envelope, string payload)
    {
        // Null means the offer was rejected, and nothing is stored or shown.
        WelroRo.Client.Attachments.AttachmentRecord? record = _attachments.OnOffer(envelope.From, envelope.Ts, payload);
        if (record is null) return;
        // A one-line summary stands in for the file in history, keyed by record.Ref rather than
        // "sender:ts".
        string line = $"[file] {record.Name} ({record.Size} bytes, {record.Mime})";
        int? replyIndex = ReplyIndexOf(envelope.From, envelope.ReplyTo);
        if (!AppendHistorySafe(envelope.From, record.Ref, envelope.Ts,
                MessageDirection.Received, line, envelope.ReplyTo))
            return;
        // A wipe that raced in may already have removed the entry.
        if (!StillShown(envelope.From, record.Ref)) return;
        // The flags mark it as not ours and as an attachment. The text shown is the summary line.
        MessageReceived?.Invoke(new ChatMessage(
            new Conversation(envelope.From, envelope.From, null),
            envelope.From,
            _confirmedContacts.FindById(envelope.From)?.DisplayName ?? envelope.From,
            false, false, true,
            line, envelope.ReplyTo, replyIndex, HistoryIndexOf(envelope.From, record.Ref)));
    }

    // A contact's updated card: display properties only, the crypto keys must stay the same.
    private void HandleIncomingIdentityUpdate(string fromDiscoveryId, string payload)
    {
        ContactCard? card;
        // Bad JSON is treated the same as a missing card.
        try { card = JsonSerializer.Deserialize<ContactCard>(payload); }
        catch (JsonException) { card = null; }

        // A card must describe its own sender, so no one can update someone else's card.
        if (card is null || card.DiscoveryId != fromDiscoveryId)
        {
            RaiseNotice($"[!] Malformed identity_update from {fromDiscoveryId} — dropped.");
            return;
        }

        Contact? existing = _confirmedContacts.FindById(fromDiscoveryId);
        if (existing is null)
        {
            RaiseNotice($"[!] identity_update from unconfirmed contact {fromDiscoveryId} — dropped.");
            return;
        }

        // Keys are compared as stored strings, so any difference rejects the whole update.
        if (card.EncryptionPublicKey != existing.EncryptionPublicKey
            || card.SigningPublicKey != existing.SigningPublicKey)
        {
            RaiseNotice($"[!] identity_update from {fromDiscoveryId} changes crypto keys — rejected (possible impersonation).");
            return;
        }

        // A revocation key other than the pinned one is not taken over.
        if (!string.IsNullOrEmpty(card.RevocationPublicKey)
            && !_pins.TryPin(fromDiscoveryId, card.RevocationPublicKey))
        {
            // Only a notice: the display fields below are still applied.
            RaiseNotice($"[!] identity_update from {fromDiscoveryId} announces another " +
                        "revocation key than the pinned one — ignored.");
        }

        // Only these four fields are copied. Keys and all other stored data stay as they were.
        existing.Nickname = card.Nickname;
        existing.Photo = card.Photo;
        existing.Description = card.Description;
        existing.Servers = card.Servers;

        // Saved before ContactUpdated fires, so listeners see the stored state.
        _confirmedContacts.Upsert(existing);
        ContactUpdated?.Invoke(existing);
    }

    /// <summary>
    /// Is a chat item still shown under this key? If not, any stored
    /// attachment content for it is removed.
    /// </summary>
    private bool StillShown(string key, string reference)
    {
        // A FileDeleted entry still counts as shown; its line stays even though the file is gone.
        HistoryEntry? entry = _history.Find(key, reference);
        if (entry is not null && (entry.State == MessageState.Normal
                                  || entry.State == MessageState.FileDeleted))
            return true;
        // Any other state, or no entry, means the item was removed, so leftover content for the
        // reference is deleted.
        _attachments.RemoveContent(reference);
        return false;
    }

    // A message delivered in one of our groups.
    private void HandleGroupMessage(
        string groupId, string from, long ts, string type, string payload, string? replyTo)
    {
        // Letters for groups not in the store are dropped silently.
        GroupRecord? group = _groups.Store.Find(groupId);
        if (group is null)
        {
            return; // not one of our groups
        }

        // Edits, retractions and reactions apply to existing group messages.
        if (type == TypeEdit || type == TypeRetract || type == TypeFileRetract)
        {
            // Group changes go to the group conversation rather than the sender's direct chat.
            ApplyRemoteChange(GroupConversation(group), from, type, payload, ts);
            return;
        }
        if (type == TypeReaction)
        {
            ApplyRemoteReaction(GroupConversation(group), from, payload, ts);
            return;
        }

        // Falls back to the first eight characters of the sender id when no member nickname
        // matches.
        string sender = _groups.Members(group).FirstOrDefault(m => m.DiscoveryId == from)?.Nickname
                        ?? from[..8];
        // Our own group messages, echoed back, are stored as Sent.
        bool ownMessage = from == _identity.DiscoveryId;
        bool isAttachment = type == "attachment";
        string line = payload;
        if (isAttachment)
        {
            // Passing groupId ties the offer to the group. A null result rejects it.
            var record = _attachments.OnOffer(from, ts, payload, groupId);
            if (record is null) return;
            line = $"[file] {record.Name} ({record.Size} bytes, {record.Mime})";
        }
        else if (type == "message")
        {
            if (payload.Length > MaxIncomingTextLength)
            {
                RaiseNotice($"[!] A group message of {payload.Length} characters is over the limit — dropped.");
                return;
            }
        }
        else
        {
            // Group types other than message and attachment are ignored.
            return;
        }

        // The "group:" prefix keeps group histories apart, and RequestDeviceSyncAsync leaves them
        // out of sync digests.
        string conversationKey = "group:" + groupId;
        string messageId = $"{from}:{ts}";
        int? replyIndex = ReplyIndexOf(conversationKey, replyTo);
        // The author id is stored with the entry, since one group conversation holds many senders.
        if (!AppendHistorySafe(conversationKey, messageId, ts, ownMessage
                ? MessageDirection.Sent
                : MessageDirection.Received, line,
            replyTo, from)) return;
        HistoryEntry? committed = _history.Find(conversationKey, messageId);
        bool shown = committed is not null
                     && (committed.State == MessageState.Normal
                         || committed.State == MessageState.FileDeleted);
        // Here shown means Normal or FileDeleted, the same rule as StillShown.
        if (!shown)
        {
            // Removed by a remote wipe as the write landed: drop the remnant.
            if (type == "attachment") _attachments.RemoveContent(messageId);
            return;
        }
        // The null-forgiving access holds because shown required a non-null entry.
        MessageReceived?.Invoke(new ChatMessage(
            new Conversation(conversationKey, null, group),
            from,
            sender,
            ownMessage,
            false,
            type == "attachment",
            committed!.Text, replyTo, replyIndex,
            HistoryIndexOf(conversationKey, messageId)));
    }

    private int HistoryIndexOf(string key, string id) => _history.IndexOf(key, id);

    // Index of the message a reply refers to, or null when it is no reply.
    private int? ReplyIndexOf(string key, string? replyToId) =>
        replyToId is null ? null : _history.IndexOf(key, replyToId);

    /// <summary>
    /// Appends to the history, retrying briefly while the store is busy.
    /// </summary>
    private bool AppendHistorySafe(
        string key, string messageId, long originTs,
        MessageDirection direction, string text,
        string? replyToId = null, string? from = null)
    {
        // Attempts 0 to 4 sleep 50 ms after an IOException, and a sixth failure goes to the
        // notice. That is at most six tries and about 250 ms of waiting. Other exceptions pass to
        // the caller.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // Append's own boolean is returned, so a false from the store also stops the
                // caller.
                return _history.Append(key, messageId, originTs, direction, text,
                    replyToId, from);
            }
            catch (IOException) when (attempt < 5)
            {
                Thread.Sleep(50);
            }
            catch (IOException e)
            {
                // An unsaved message must not go unnoticed; the caller does not show it.
                RaiseNotice($"[!] Could not save to local history: {e.Message}");
                return false;
            }
        }
    }

    /// <summary>
    /// SHA-256 of the contact's JSON, kept as its first 16 hex characters (64 bits). It changes
    /// whenever any serialized field changes.
    /// </summary>
    private static string ContactDigest(Contact c) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(c))))[..16];

    /// <summary>
    /// True only for a complete record whose reference is in _syncServed, read under the sync lock.
    /// </summary>
    private bool ServedToMyDevice(WelroRo.Client.Attachments.AttachmentRecord rec)
    {
        lock (_syncLock)
        {
            return rec.State == WelroRo.Client.Attachments.AttachmentState.Complete
                   && _syncServed.Contains(rec.Ref);
        }
    }

    public IReadOnlyList<DeviceSyncRequestInfo> PendingDeviceSyncs
    {
        get
        {
            lock (_syncLock)
            {
                // A copy taken under the lock; stale requests are filtered out here but not
                // removed.
                return [.. _syncIn.Where(x => Fresh(x.Request)).Select(x => Info(x.Request, x.At))];
            }
        }
    }

    public event Action<DeviceSyncRequestInfo>? DeviceSyncRequested;

    public event Action<string>? DeviceSyncChanged;

    /// <summary>
    /// Reset to zero whenever a new outgoing request is made.
    /// </summary>
    public int DeviceSyncMessages { get; private set; }

    public string? DeviceSyncCode
    {
        get
        {
            lock (_syncLock)
            {
                // Shows the six-digit code split three and three, for example "042917" as "042
                // 917". Null when no request is pending.
                return _syncOut is { } pending
                    ? pending.Request.Code[..3] + " " + pending.Request.Code[3..]
                    : null;
            }
        }
    }

    public async Task<bool> RequestDeviceSyncAsync()
    {
        // The id is 16 random bytes, which is 32 lowercase hex characters and fits the receiver's
        // 16 to 64 length check. The code runs from 000000 to 999999, padded to six digits.
        var request = new DeviceSyncRequest
        {
            Id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
            Device = _device,
            Code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6"),
            Have = _history.Digests()
                .Where(kv => !kv.Key.StartsWith("group:", StringComparison.Ordinal))
                .ToDictionary(kv => kv.Key, kv => kv.Value),
            // A digest per confirmed contact, so the other device can tell which records differ.
            Contacts = _confirmedContacts.All.ToDictionary(c => c.DiscoveryId, ContactDigest),
            Ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
        // Recorded as unsent before sending, so RepeatDeviceSyncAsync can pick it up if the send
        // fails.
        lock (_syncLock) { _syncOut = (request, DateTime.UtcNow, false); DeviceSyncMessages = 0; }
        var sent = await SendToMyDevicesAsync(TypeSyncRequest, JsonSerializer.Serialize(request));
        // Marked sent only if no newer request replaced this one during the await.
        lock (_syncLock)
        {
            if (_syncOut is { } pending && pending.Request.Id == request.Id)
                _syncOut = (pending.Request, pending.At, sent);
        }
        // DeviceSyncChanged fires only on success; a failed send is just returned as false.
        if (sent) DeviceSyncChanged?.Invoke("sent");
        return sent;
    }

    // A request whose first send failed is sent again until it goes out or expires.
    private async Task RepeatDeviceSyncAsync()
    {
        (DeviceSyncRequest Request, DateTime At, bool Sent)? pending;
        // The snapshot is taken under the lock, but the send happens outside it.
        lock (_syncLock) pending = _syncOut;
        // Returns when nothing is pending, or when the pending request has already gone out.
        if (pending is not { Sent: false }) return;
        // An expired request is dropped instead of being resent.
        if (!Fresh(pending.Value.Request))
        {
            lock (_syncLock) _syncOut = null;
            return;
        }
        if (await SendToMyDevicesAsync(TypeSyncRequest, JsonSerializer.Serialize(pending.Value.Request)))
        {
            // The same replacement check as in RequestDeviceSyncAsync.
            lock (_syncLock)
                if (_syncOut is { } now && now.Request.Id == pending.Value.Request.Id)
                    _syncOut = (now.Request, now.At, true);
            DeviceSyncChanged?.Invoke("sent");
        }
    }

    /// <summary>
    /// A letter to one's own other devices, addressed to one's own id.
    /// False when it could not be delivered.
    /// </summary>
    private async Task<bool> SendToMyDevicesAsync(string type, string payload)
    {
        try
        {
            // The letter is encrypted to our own public key and signed with our own private key.
            // The receiving device checks it against SigningPublicKey in the own-device branch.
            long ts = NextTs();
            string msg = MessageCrypto.Encrypt(_identity.DiscoveryId, _identity.DiscoveryId, type, payload, ts,
                _identity.EncryptionPublicKey, _identity.SigningPrivateKey, null);
            var envelope = new Envelope
            {
                From = _identity.DiscoveryId,
                To = _identity.DiscoveryId,
                Crypto = RelayPool.Crypto.Post,
                Msg = msg,
                Ts = ts,
            };
            // The result is the relay's Delivered flag.
            return (await _relay.SendAsync(_relay.Candidates(null), envelope)).Delivered;
        }
        catch (Exception e) when (e is ClientException or HttpRequestException
                                      or InvalidOperationException or TaskCanceledException)
        {
            // Only these exception types become false; any other exception still propagates.
            return false;
        }
    }

    private void HandleDeviceSyncRequest(string payload)
    {
        DeviceSyncRequest? request;
        try { request = JsonSerializer.Deserialize<DeviceSyncRequest>(payload); }
        catch (JsonException) { return; }
        // Ids outside 16 to 64 characters are rejected, as are requests from this same device (its
        // own echo) and stale ones.
        if (request is null || request.Id.Length is < 16 or > 64 || request.Device == _device
            || !Fresh(request))
            return;
        // The push wakes several WebSockets at once: the same request must be
        // reported only once.
        DeviceSyncRequestInfo? info;
        lock (_syncLock)
        {
            _syncIn.RemoveAll(x => !Fresh(x.Request)); // stale ones must not hold back new ones
            if (_syncIn.Any(x => x.Request.Id == request.Id))
            {
                return;
            }
            // The stored time is when the request arrived, not its Ts.
            _syncIn.Add((request, DateTime.UtcNow));
            info = Info(request, DateTime.UtcNow);
        }
        // Raised outside the lock, so handlers can read PendingDeviceSyncs without blocking.
        DeviceSyncRequested?.Invoke(info);
    }

    /// <summary>
    /// Age is measured from the sender's Ts. A timestamp in the future gives a negative age and
    /// counts as fresh.
    /// </summary>
    private static bool Fresh(DeviceSyncRequest r) =>
        DateTime.UtcNow - DateTimeOffset.FromUnixTimeMilliseconds(r.Ts).UtcDateTime < SyncRequestValidFor;

    private static DeviceSyncRequestInfo Info(DeviceSyncRequest r, DateTime at) =>
        new(r.Id, at);

    /// <summary>
    /// Keeps only ASCII digits, and null gives an empty string; for example "042 917" becomes
    /// "042917".
    /// </summary>
    private static string Digits(string? code) =>
        new(code is null ? [] : code.Where(char.IsAsciiDigit).ToArray());
}

using System.Text.Json;
using WelroRo.Client.Attachments;
using WelroRo.Client.Contacts;
using WelroRo.Client.Groups;
using WelroRo.Client.History;
using WelroRo.Client.Identity;
using WelroRo.Client.Outbox;
using WelroRo.Client.Relay;
using WelroRo.Client.Storage;

namespace WelroRo.Client;

public sealed partial class WelroRoClient : IGroupTransport, IAsyncDisposable
{
    /// <summary>The <c>identity_moved</c> demands a relay may make per day before the client stays put.</summary>
    private const int MaxMovesPerDay = 3;

    /// <summary>The addressee's receipt: a JSON array of message ids received okay.</summary>
    private const string TypeAck = "ack";

    /// <summary>A JSON <see cref="MessageOp"/>: replace the text of a sent message.</summary>
    private const string TypeEdit = "message_edit";

    /// <summary>A JSON <see cref="MessageOp"/>: "delete for everyone".</summary>
    private const string TypeRetract = "message_retract";

    private const string TypeFileRetract = "attachment_retract";

    public const int MinSearchLength = 2;

    private readonly ClientOptions _options;
    private readonly string _cliServerUrl;
    private readonly IKeyCache _keyCache;
    private ClientDatabase _db = null!;
    private IdentityStorage _identityStorage = null!;
    private HistoryStore _history = null!;
    private ContactAliasStore _aliases = null!;
    private OtcEntryStore _otcEntries = null!;
    private PendingContactStore _pendingContacts = null!;
    private ContactStore _confirmedContacts = null!;
    private PendingMessageStore _pendingMessages = null!;
    private AttachmentService _attachments = null!;
    private WelroRo.Client.Backup.BackupService _backup = null!;
    private ArchivedContactStore _archivedContacts = null!;
    private GroupService _groups = null!;
    private RelayPool _relay = null!;
    private UserIdentity _identity = null!;
    private ContactExchangeService _contactExchange = null!;

    private const string TypeSyncRequest = "device_sync_request";
    private const string TypeSyncData = "device_sync_data";
    public const int SyncCodeTries = 3;
    private const int SyncPartBytes = 150000;
    private (DeviceSyncRequest Request, DateTime At, bool Sent)? _syncOut;

    public const int MaxTextLength = 8000;
    private const int MaxIncomingTextLength = 32000;

    public IReadOnlyList<Contact> Contacts => _confirmedContacts.All;

    public IReadOnlyCollection<KeyValuePair<string, string>> Aliases => _aliases.All;

    /// <summary>
    /// The confirmed contact with this id, or null. Accepts whatever name or
    /// number the User typed — on the command line or in the app's box.
    /// </summary>
    public Contact? FindContact(string nameOrId) => _confirmedContacts.FindById(ResolveContact(nameOrId));

    public Contact RequireContact(string nameOrId) => FindContact(nameOrId)
        ?? throw new ClientException(
            $"'{nameOrId}' is not a confirmed contact — exchange contact cards first ('export'/'import').");

    public void SetAlias(string name, string discoveryId) => _aliases.Set(name, discoveryId);

    /// <summary>
    /// Remembers a local name for a contact — never sent anywhere. An empty
    /// name clears it.
    /// </summary>
    public void RenameContact(Contact contact, string? localName)
    {
        localName = localName?.Trim();
        if (localName is not null && localName.Length > 64)
            throw new ClientException("Name too long (max 64 characters).", "profile_name_long");
        // Keeping a local name equal to the contact's own nickname is pointless, so it is stored
        // as null. The shown name then follows their future nickname changes.
        contact.LocalName = string.IsNullOrEmpty(localName) || localName == contact.Nickname
            ? null
            : localName;
        _confirmedContacts.Upsert(contact);
    }

    /// <summary>
    /// The short code both of them can compare over a trusted channel to make
    /// sure no one is sitting in the middle.
    /// </summary>
    public string SafetyNumberOf(Contact contact) => SafetyNumber.Compute(
        _identity.EncryptionPublicKey, _identity.SigningPublicKey,
        Convert.FromBase64String(contact.EncryptionPublicKey),
        Convert.FromBase64String(contact.SigningPublicKey));

    public void SetVerified(Contact contact, bool verified)
    {
        contact.VerifiedAt = verified ? DateTime.UtcNow : null;
        _confirmedContacts.Upsert(contact);
    }

    // --- Contact exchange ---

    public string ExportCard(string kind, bool includePhoto = true)
    {
        if (kind != "manual" && kind != "qr")
            throw new ClientException("Usage: export [manual|qr]");
        return ContactExchangeService.SerializeCard(_contactExchange.ExportCard(kind, includePhoto));
    }

    public async Task<string> ImportCardAsync(string base64)
    {
        var card = ContactExchangeService.DeserializeCard(base64)
            ?? throw new ClientException("Could not parse this ContactCard.");
        await _contactExchange.ImportCardAsync(card);
        return card.Nickname;
    }

    public IReadOnlyList<ContactCard> PendingRequests => _contactExchange.PendingConfirmations.ToList();

    public async Task<string> ConfirmAsync(string nameOrId)
    {
        var id = ResolveContact(nameOrId);
        await _contactExchange.ConfirmPendingAsync(id);
        return id;
    }

    // --- Profile ---

    /// <summary>
    /// Reads a picture from disk, checked by size, then by its real file type
    /// rather than by its name.
    /// </summary>
    public static string ReadPicture(string path)
    {
        path = path.Trim('"');
        if (!File.Exists(path)) throw new ClientException($"File not found: {path}");
        var bytes = File.ReadAllBytes(path);
        // The limit is 102400 bytes, 100 KiB. The message shows whole KiB rounded down, so 102401
        // bytes reads as "100 KiB, max 100".
        if (bytes.Length > 102400)
            throw new ClientException(
                $"Picture too large ({bytes.Length / 1024} KiB, max 100). Resize it first.",
                "profile_picture_big", bytes.Length / 1024, 100);
        // The type is judged from the content alone (no name is given), so a renamed file does not get through.
        var mime = AttachmentService.DetectMime(path, "");
        if (mime is not ("image/jpeg" or "image/png" or "image/webp"))
            throw new ClientException($"Not a JPEG/PNG/WebP picture (looks like {mime}).", "profile_picture_type", mime);
        return Convert.ToBase64String(bytes);
    }

    private int UpdateProfile(Action<UserIdentity> change)
    {
        change(_identity);
        _identityStorage.Save(_identity);
        // Returns how many contacts will need the new profile once it is published.
        return _confirmedContacts.All.Count;
    }

    /// <summary>Sets the name shown after the number. Empty clears it.</summary>
    public int SetNickname(string nickname)
    {
        nickname = nickname.Trim();
        if (nickname.Length > 64)
            throw new ClientException("Name too long (max 64 characters).", "profile_name_long");
        return UpdateProfile(i => i.Nickname = nickname.Length == 0 ? null : nickname);
    }

    /// <summary>Sets the free-text details. Empty removes them.</summary>
    public int SetDescription(string? text)
    {
        text = text?.Trim();
        if (text is not null && text.Length > 300)
            throw new ClientException(
                $"Too long ({text.Length} characters, max 300).",
                "profile_description_long", text.Length, 300);
        return UpdateProfile(i => i.Description = text);
    }

    /// <summary>Sets the picture from a file. Null removes it.</summary>
    public int SetPhoto(string? path)
    {
        var photo = path is null ? null : ReadPicture(path);
        return UpdateProfile(i => i.Photo = photo);
    }

    /// <summary>
    /// Sends the current profile to everyone — one message per contact, then
    /// one per group.
    /// </summary>
    public async Task PublishProfileAsync()
    {
        foreach (var contact in _confirmedContacts.All)
            await SendIdentityUpdateAsync(contact);
        await _groups.PublishMyProfileAsync(
            _identity.Nickname ?? _identity.DiscoveryId[..8], _identity.Photo, _identity.Description);
    }

    // --- Auto-relocation ---

    private const string TypeMoved = "identity_moved";
    private RevocationPinStore _pins = null!;
    private DocCollection<MigrationNotice> _noticeDocs = null!;
    private List<MigrationNotice> _notices = null!;
    private DocCollection<MigrationOut> _outDocs = null!;

    private const string TypeReaction = "message_react";
    private const int MaxEmojiTextElements = 4;
    private const string TypeReadReceipt = "read_ack";
    private const string TypeTyping = "typing";
    public const int MaxTypingGroupMembers = 8;
    private const string TypeWipe = "wipe";
    private DocCollection<PendingWipe> _pendingWipeDocs = null!;
    private long _wipeSentTs;

    private async Task SendIdentityUpdateAsync(Contact contact)
    {
        try
        {
            var payload = JsonSerializer.Serialize(_contactExchange.BuildCurrentCard());
            var ts = DateTime.UtcNow.Ticks;
            var cipher = MessageCrypto.Encrypt(
                _identity.DiscoveryId, contact.DiscoveryId, "identity_update",
                payload, ts,
                Convert.FromBase64String(contact.EncryptionPublicKey),
                _identity.SigningPrivateKey);
            var envelope = new Envelope
            {
                From = _identity.DiscoveryId,
                To = contact.DiscoveryId,
                Crypto = RelayPool.Crypto.Post,
                Msg = cipher,
                Ts = ts,
            };
            // Replace any un-acknowledged earlier update to this contact: the
            // newest card is the only one worth delivering. This keeps the
            // outbox from accumulating one entry per edit.
            foreach (var old in _pendingMessages.All
                         .Where(p => p.Type == "identity_update" && p.To == contact.DiscoveryId)
                         .ToList())
                _pendingMessages.Remove(old.Id);
            // The older queued update is dropped before this send, so at most one identity update
            // per contact is ever pending.
            var result = await _relay.SendAsync(CandidatesFor(contact.DiscoveryId), envelope);

            _pendingMessages.Add(new PendingMessage
            {
                Id = $"{_identity.DiscoveryId}:{ts}",
                To = contact.DiscoveryId,
                Type = "identity_update",
                Text = payload,
                Ts = ts,
                CreatedAt = DateTime.UtcNow,
                SentAt = result.Delivered ? DateTime.UtcNow : null,
            });
            if (!result.Delivered)
                RaiseNotice($"[!] {contact.DisplayName} is offline right now — the profile update is queued and will be sent when they are back.");
        }
        catch (Exception ex)
        {
            RaiseNotice($"[!] Could not notify {contact.DisplayName} of the change: {ex.Message}");
        }
    }

    // --- Relays ---

    public IReadOnlyList<ServerStatus> Servers => _identity.Servers
        .OrderBy(s => s.Priority)
        .Select(s => new ServerStatus(s, _relay.IsConnected(RelayPool.Normalize(s.Url)), _relay.RefusalOf(s.Url), _relay.AccessOf(s.Url)))
        .ToList();

    /// <summary>
    /// Adds a relay of your own and writes it to the profile, so it survives a
    /// restart.
    /// </summary>
    public async Task<ServerStatus> AddServerAsync(string url, int? priority = null, string? invitation = null)
    {
        url = RelayPool.Normalize(url);
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || (u.Scheme != "http" && u.Scheme != "https"))
            throw new ClientException("URL must be http(s)://...", "server_url");
        if (_identity.Servers.Any(s => RelayPool.Normalize(s.Url) == url))
            throw new ClientException("Already in the list.", "server_duplicate");
        var entry = new ServerEntry
        {
            Url = url,
            Priority = priority ?? (_identity.Servers.Count == 0 ? 0 : _identity.Servers.Max(s => s.Priority) + 1),
        };
        _identity.Servers.Add(entry);
        // Adding one back is a deliberate choice, so it leaves "retired".
        _identity.RetiredServers.Remove(url);
        await _relay.AddOwnAsync(url, invitation);
        _identityStorage.Save(_identity);
        return new ServerStatus(entry, _relay.IsConnected(url), _relay.RefusalOf(url), _relay.AccessOf(url));
    }

    /// <summary>
    /// Asks a closed relay to let us register.
    /// </summary>
    public async Task<ServerStatus> RequestServerAccessAsync(string url, string? note = null)
    {
        url = RelayPool.Normalize(url);
        var entry = _identity.Servers.FirstOrDefault(s => RelayPool.Normalize(s.Url) == url)
            ?? throw new ClientException("Not in the list.", "server_unknown");
        await _relay.RequestAccessAsync(url, _identity.Nickname ?? _identity.DiscoveryId[..8], note);
        return new ServerStatus(entry, _relay.IsConnected(url), _relay.RefusalOf(url), _relay.AccessOf(url));
    }

    /// <summary>
    /// Enters an invitation the User typed. It takes effect right away — no
    /// relaunch.
    /// </summary>
    public async Task<ServerStatus> UseInvitationAsync(string url, string invitation)
    {
        url = RelayPool.Normalize(url);
        var entry = _identity.Servers.FirstOrDefault(s => RelayPool.Normalize(s.Url) == url)
            ?? throw new ClientException("Not in the list.", "server_unknown");
        if (string.IsNullOrWhiteSpace(invitation))
            throw new ClientException("Invitation required.", "invitation_required");
        await _relay.AddOwnAsync(url, invitation);
        return new ServerStatus(entry, _relay.IsConnected(url), _relay.RefusalOf(url), _relay.AccessOf(url));
    }

    /// <summary>
    /// The first twelve characters of an id, written out for reading aloud:
    /// upper case, in groups of four.
    /// </summary>
    public static string VerificationCode(string discoveryId)
    {
        // Ids shorter than 12 characters are used whole. An id of 10 characters gives
        // "ABCD-EFGH-IJ".
        var head = (discoveryId.Length >= 12 ? discoveryId[..12] : discoveryId).ToUpperInvariant();
        return string.Join('-', Enumerable.Range(0, (head.Length + 3) / 4)
            .Select(i => head.Substring(i * 4, Math.Min(4, head.Length - i * 4))));
    }

    /// <summary>
    /// Takes the server off the list and withdraws its registration. Refuses to
    /// take the last one off: a client with no server cannot be reached at all.
    /// </summary>
    public async Task<string> RemoveServerAsync(string url)
    {
        url = RelayPool.Normalize(url);
        var entry = _identity.Servers.FirstOrDefault(s => RelayPool.Normalize(s.Url) == url)
            ?? throw new ClientException("Not in the list.", "server_unknown");
        // A client with no server could not be reached at all.
        if (_identity.Servers.Count == 1) throw new ClientException("Cannot remove the last server.", "server_last");
        _identity.Servers.Remove(entry);
        // The server given on the command line is taken off the list but stays registered.
        if (url != _cliServerUrl) await _relay.RemoveOwnAsync(url);
        _identityStorage.Save(_identity);
        return url;
    }

    /// <summary>
    /// Raised after moving to another relay: the old address, then the new.
    /// See <see cref="HandleRedirectAsync"/>.
    /// </summary>
    public event Action<string, string>? ServerMoved;

    private async Task HandleRedirectAsync(string from, IReadOnlyList<string> candidates, string reason)
    {
        // One move at a time.
        if (!await _moveGate.WaitAsync(0)) return;
        try
        {
            from = RelayPool.Normalize(from);
            // Only a relay we are registered with may send us elsewhere. A redirect from any other
            // relay is ignored.
            if (!_relay.OwnUrls.Contains(from))
                return;

            // Moves older than one day are pruned first, so the limit counts a sliding 24 hours,
            // not a calendar day.
            _identity.Moves.RemoveAll(t => t < DateTime.UtcNow.AddDays(-1));
            if (_identity.Moves.Count >= MaxMovesPerDay)
            {
                RaiseNotice($"[!] Server asked us to move, but we moved too often today: staying.");
                return;
            }

            var fromIsHttp = from.StartsWith("http://", StringComparison.OrdinalIgnoreCase);
            // At most the first three candidates are tried, which bounds how many new relays a
            // single redirect can make us register with.
            foreach (var candidate in candidates.Take(3))
            {
                var target = RelayPool.Normalize(candidate);
                if (!Uri.TryCreate(target, UriKind.Absolute, out var u))
                    continue;
                var acceptable = u.Scheme == "https"
                    || (fromIsHttp && u.Scheme == "http");
                if (!acceptable)
                    continue; // https only, unless the old relay was plain http

                // Skipping a target we already use keeps a redirect from being used to just drop
                // one of our existing relays.
                if (target == from || _relay.OwnUrls.Contains(target))
                    continue;

                await _relay.AddOwnAsync(target);
                if (!_relay.IsConnected(target))
                {
                    // Never leave a dead address behind as the registration.
                    await _relay.RemoveOwnAsync(target);
                    continue;
                }

                // The old entry is looked up before anything is removed so the new relay can
                // inherit its priority. If it is missing, the priority is 0.
                var old = _identity.Servers.FirstOrDefault(s => RelayPool.Normalize(s.Url) == from);
                _identity.Servers.Remove(old!);
                // Any existing entry for the target is cleared first so the list never holds the
                // same relay twice.
                _identity.Servers.RemoveAll(s => RelayPool.Normalize(s.Url) == target);
                _identity.Servers.Add(new ServerEntry { Url = target, Priority = old?.Priority ?? 0 });
                // The old relay is marked retired without being added twice. The target is taken
                // out of the retired list because it is now in use.
                if (!_identity.RetiredServers.Contains(from)) _identity.RetiredServers.Add(from);
                _identity.RetiredServers.Remove(target);
                _identity.Moves.Add(DateTime.UtcNow);
                // The old registration is withdrawn only after the new relay has connected, so
                // there is never a moment with neither.
                await _relay.RemoveOwnAsync(from);
                _identityStorage.Save(_identity);

                RaiseNotice($"[i] Moved from {from} to {target} ({reason}).");
                ServerMoved?.Invoke(from, target);
                // Contacts are told last, once the new relay is saved, so the cards they receive
                // already carry the new address.
                await NotifyContactsAsync();
                return;
            }
        }
        catch (Exception ex)
        {
            RaiseNotice($"[!] Could not move to another server: {ex.Message}");
        }
        finally
        {
            _moveGate.Release();
        }
    }

    /// <summary>Sends everyone the updated identity document.</summary>
    public async Task<int> NotifyContactsAsync()
    {
        var contacts = _confirmedContacts.All.ToList();
        foreach (var c in contacts)
            await SendIdentityUpdateAsync(c);
        return contacts.Count;
    }

    public string DefaultBackupPath =>
        Path.Combine(_options.ProfileDir, $"welroro-backup-{DateTime.Now:yyyyMMdd-HHmmss}.enc");

    public WelroRo.Client.Backup.BackupSummary CreateBackup(string? path, WelroRo.Client.Backup.AttachmentBackupMode mode, int months = 6)
        => _backup.Create(path ?? DefaultBackupPath, mode, months);

    public WelroRo.Client.Backup.RestoreSummary RestoreBackup(string path, bool restoreProfile = false)
    {
        path = path.Trim('"');
        if (!File.Exists(path)) throw new ClientException($"File not found: {path}");
        var summary = _backup.Restore(path)
            ?? throw new ClientException("Could not decrypt this backup — it was not made by this identity, or the file is corrupted/truncated.", "backup_decrypt");
        // The saved profile is applied only when asked for and when the backup carries one.
        if (restoreProfile && summary.Profile is { } saved)
        {
            // Only what the backup actually carries — never wipe a photo just
            // because an older backup had none.
            UpdateProfile(i =>
            {
                if (!string.IsNullOrWhiteSpace(saved.Nickname)) i.Nickname = saved.Nickname.Trim();
                if (!string.IsNullOrWhiteSpace(saved.Description)) i.Description = saved.Description;
                if (!string.IsNullOrEmpty(saved.Photo)) i.Photo = saved.Photo;
            });
        }
        return summary;
    }

    private TimeSpan[] AckBackoff => _options.AckBackoff ?? DefaultAckBackoff;

    /// <summary>Tests only: stops processing messages while the client stays logged in.</summary>
    internal bool DropIncoming
    {
        get => _relay.DropIncoming;
        set => _relay.DropIncoming = value;
    }

    private void QueueAck(string from, long ts)
    {
        if (!_options.SendAcks) return;
        lock (_ackLock)
        {
            // The first id queued for a sender starts one background flush for that sender. Later
            // ids only join the same list until that flush takes it.
            if (!_acks.TryGetValue(from, out var list))
            {
                _acks[from] = list = new List<string>();
                _ = SendAcksAsync(from);
            }
            // The receipt id is the sender's id and the message timestamp joined by a colon, the
            // same form AuthorOf and TsOf take apart.
            list.Add($"{from}:{ts}");
        }
    }

    private void HandleAck(string from, string payload)
    {
        AckOp? ack;
        try { ack = JsonSerializer.Deserialize<AckOp>(payload); }
        catch (JsonException) { return; }
        // An unparseable, empty or over-long receipt (more than 500 ids) is dropped whole rather
        // than partly applied.
        if (ack is null || ack.Ids.Count == 0 || ack.Ids.Count > 500) return;
        // Only ids that start with our own id and a colon can name messages we sent, so ids for
        // anyone else are ignored.
        _pendingMessages.Acknowledge(from, ack.Ids.Where(id => id.StartsWith(_identity.DiscoveryId + ":", StringComparison.Ordinal)));
    }

    private bool DueForResend(PendingMessage pm, out bool giveUp)
    {
        var backoff = AckBackoff;
        // The wait for each try comes from the backoff table, indexed by the resend count and
        // capped at its last entry. With a 3-entry table, resends 0, 1 and 2 wait entries 0, 1 and
        // 2, and a message with 3 or more resends only reaches the give-up point once the last
        // interval has passed again.
        var due = DateTime.UtcNow - (pm.SentAt ?? DateTime.UtcNow) >= backoff[Math.Min(pm.Resends, backoff.Length - 1)];
        // Giving up happens only once a message is due and has already been resent as many times
        // as the table has entries, so the final interval is waited out before it is dropped.
        giveUp = due && pm.Resends >= backoff.Length;
        return due && !giveUp;
    }

    // --- Archived contacts ---

    public IReadOnlyList<ArchivedContact> ArchivedContacts => _archivedContacts.All;

    /// <summary>
    /// Moves a contact to the archive and drops any unsent messages for them.
    /// </summary>
    public void RemoveContact(string nameOrId)
    {
        var contact = RequireContact(nameOrId);
        _archivedContacts.Add(new ArchivedContact
        {
            DiscoveryId = contact.DiscoveryId,
            Nickname = contact.DisplayName,
            Photo = contact.Photo,
        });
        // Unsent messages are dropped before the contact is removed, so nothing is resent to
        // someone no longer in the list.
        _pendingMessages.RemoveFor(contact.DiscoveryId);
        _confirmedContacts.Remove(contact.DiscoveryId);
    }

    public void DeleteArchivedContactPermanently(string discoveryId)
    {
        // Only an id that is no longer a confirmed contact can be wiped, so a current conversation
        // can't be erased by mistake.
        if (_confirmedContacts.FindById(discoveryId) is not null)
            throw new ClientException("This contact is not archived.");
        // File content is removed while the history rows still exist, because the rows are how
        // file messages are found.
        foreach (var entry in _history.Get(discoveryId))
            if (IsFileMessage(entry))
                _attachments.RemoveContent(entry.Id);
        // The conversation goes before the archive entry is removed.
        _history.DeleteConversation(discoveryId);
        _archivedContacts.Remove(discoveryId);
    }

    // --- Delete / edit a message ---

    /// <summary>
    /// Raised when an already arrived message has changed.
    /// </summary>
    public event Action<MessageChange>? MessageChanged;

    private static string AuthorOf(string messageId)
    {
        // Splitting at the last colon keeps any colons inside the author part. "a:b:42" gives
        // author "a:b" and timestamp 42.
        var colon = messageId.LastIndexOf(':');
        // With no colon, or a colon at the very start, there is no author, so the empty string
        // never equals our own id and ownership checks fail.
        return colon > 0 ? messageId[..colon] : "";
    }

    private static long TsOf(string messageId) =>
        long.TryParse(messageId[(messageId.LastIndexOf(':') + 1)..], out var ts) ? ts : 0;

    private bool IsFileMessage(HistoryEntry e) => _attachments.Store.Find(e.Id) is not null;

    private HistoryEntry OwnMessage(Conversation c, int index, string what)
    {
        var e = EntryAt(c, index);
        if (AuthorOf(e.Id) != _identity.DiscoveryId)
            throw new ClientException($"You can only {what} your own messages.", "msg_own_only");
        return e;
    }

    /// <summary>Deletes a message from this device only, for me.</summary>
    public void DeleteMessage(Conversation c, int index)
    {
        var e = EntryAt(c, index);
        if (IsFileMessage(e))
            _attachments.RemoveContent(e.Id);
        // Deleting the history row alone would leave the message sitting in the
        // outbox and resending itself. Group posts keep theirs.
        if (c.Group is null)
            _pendingMessages.Remove(e.Id);
        _history.DeleteForMe(c.HistoryKey, e.Id);
    }

    /// <summary>Deletes this file's content — the history entry stays, as gone for me.</summary>
    public void DeleteFile(Conversation c, int index)
    {
        var e = EntryAt(c, index);
        if (!IsFileMessage(e))
            throw new ClientException($"#{index} is not a file.", "msg_not_file", index);
        _attachments.RemoveContent(e.Id);
        _history.FileDelete(c.HistoryKey, e.Id);
    }

    /// <summary>Sends a JSON message op (edit/retract/react) to a conversation, one-to-one or to a group.</summary>
    private async Task<SentMessage> SendChangeAsync(
        Conversation c, string type, MessageOp op, long? ts = null, string notificationText = "")
    {
        var payload = JsonSerializer.Serialize(op);
        if (c.Group is not null)
        {
            var result = await _groups.SendAsync(c.Group, payload, type, ts);
            return new SentMessage(c, notificationText, result.Ts, false, SendStatus.Delivered, result.Delivered, result.Recipients);
        }
        // The returned text is the notification text, not the JSON payload.
        return await SendLetterAsync(c, type, payload, null, ts) with { Text = notificationText };
    }

    /// <summary>
    /// Changes the text of one of this client's own messages, here and at the
    /// contact. Queued while they are away, like the message was.
    /// </summary>
    public async Task<SentMessage> EditMessageAsync(Conversation c, int index, string text)
    {
        var e = OwnMessage(c, index, "edit");
        // Same client-side limit as sending — an edit is a message too.
        text = text.Trim();
        if (text.Length == 0) throw new ClientException("The new text is empty.", "msg_text_empty");
        CheckTextLength(text);
        // Deleted messages can't be edited.
        if (e.State != MessageState.Normal)
            throw new ClientException($"#{index} was deleted.", "msg_deleted", index);
        if (IsFileMessage(e))
            throw new ClientException("Only a text message can be edited.", "msg_only_text_edit");
        var ts = NextTs();
        SentMessage result;
        // SetText succeeds only for a one-to-one message still in the outbox. Group posts always
        // send a separate edit.
        if (c.Group is null && _pendingMessages.SetText(e.Id, text))
        {
            // Still queued, never delivered: the receiver holds no original, so
            // the queued text simply becomes the message — one envelope, not two.
            result = new SentMessage(c, text, ts, false, SendStatus.QueuedRecipientOffline, 0, 1);
        }
        else
        {
            result = await SendChangeAsync(c, TypeEdit, new MessageOp { Target = e.Id, Text = text }, ts, text);
        }
        // The local history is updated in both cases, with the edit's own timestamp.
        _history.Edit(c.HistoryKey, e.Id, text, ts);
        return result;
    }
}

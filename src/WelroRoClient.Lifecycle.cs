using System.Text.Json;
using WelroRo.Client.Attachments;
using WelroRo.Client.Backup;
using WelroRo.Client.Contacts;
using WelroRo.Client.Groups;
using WelroRo.Client.History;
using WelroRo.Client.Identity;
using WelroRo.Client.Outbox;
using WelroRo.Client.Relay;
using WelroRo.Client.Storage;

namespace WelroRo.Client;

/// <summary>
/// Façade of the .NET client: thin (WebSocket + SQLite). The identity is
/// derived locally from three phrases and stored in the profile.
/// </summary>
public sealed partial class WelroRoClient : IGroupTransport, IAsyncDisposable
{
    #region History operations: delete, delete file

    /// <summary>Deletes a message for everyone (operation
    /// <c>message_retract</c>): the peer's client <em>applies</em> the
    /// operation, it does not merely hide a row it put there itself. An
    /// attached file goes with it (<see cref="RetractFileAsync"/>).</summary>
    /// <exception cref="ClientException">
    /// <c>msg_not_yours</c> if the message is not yours,
    /// <c>msg_already_deleted</c> if it is.
    /// </exception>
    public async Task<SentMessage> RetractMessageAsync(
        Conversation c,
        int index
    )
    {
        var entry = OwnMessage(c, index, "delete for everyone");
        if (entry.State == MessageState.Retracted)
        {
            throw new ClientException(
                $"#{index} is already deleted.",
                "msg_already_deleted",
                index
            );
        }

        // If it has not left this device yet, we remove it from the
        // outbox rather than asking the server to delete a letter that
        // exists nowhere but here.
        bool stillLocal =
            c.Group == null &&
            _pendingMessages.Unsent.Any(p =>
                p.Id == entry.Id && p.Type == "message");
        SentMessage message;

        // Nothing went out, so nothing is sent: the returned SentMessage is built here and reports
        // a queued status, no file, and none of its one recipient reached.
        if (stillLocal)
        {
            _pendingMessages.Remove(entry.Id);
            message = new SentMessage(
                c,
                "(not sent yet: removed from the outbox)",
                entry.Ts,
                false,
                SendStatus.QueuedRecipientOffline,
                0,
                1);
        }
        else
        {
            if (c.Group == null)
            {
                // Any copy of this id still in the 1:1 outbox is dropped before the retraction is
                // queued, so a later flush cannot deliver the message after its deletion.
                _pendingMessages.Remove(entry.Id);
            }

            // A 1:1 retraction carries sequence 0; in a group the sequence is looked up from our
            // own id and the message timestamp, so peers can redact the matching entry.
            long seq = c.Group == null
                ? 0
                : _groups.SeqOf(
                    c.Group.GroupId,
                    _identity!.DiscoveryId,
                    TsOf(entry.Id));
            // If sending throws, the exception escapes before any local change, and history, files
            // and group state stay as they were.
            message = await SendChangeAsync(
                c,
                TypeRetract,
                new MessageOp { Target = entry.Id, Seq = seq },
                notificationText: "(message deleted for everyone)"
            );
        }

        // Local effects are applied in both branches, after the outbox removal or the send, and
        // include the file when the message has one.
        ApplyRetractLocally(c, entry, filesToo: true);
        return message;
    }

    /// <summary>Removes a message's FILE only — text kept (operation
    /// <c>attachment_retract</c>), then propagates it. After this the
    /// message shows as text with an empty file.</summary>
    public async Task<SentMessage> RetractFileAsync(Conversation c, int index)
    {
        var entry = OwnMessage(c, index, "remove the file of");
        if (!IsFileMessage(entry))
        {
            throw new ClientException(
                $"#{index} is not a file.",
                "msg_not_file",
                index);
        }

        // The same sequence rule as a full deletion: 0 for a 1:1 chat, the group sequence
        // otherwise.
        long seq = c.Group == null
            ? 0
            : _groups.SeqOf(
                c.Group.GroupId,
                _identity!.DiscoveryId,
                TsOf(entry.Id));
        // The operation is sent first; the file content and history entry are removed only if the
        // send returns without throwing.
        var message = await SendChangeAsync(
            c,
            TypeFileRetract,
            new MessageOp { Target = entry.Id, Seq = seq },
            notificationText: "(file removed for everyone)");

        // The text entry stays; only its stored file content and the file part of the history
        // entry go.
        _attachments.RemoveContent(entry.Id);
        _history.FileRetract(c.HistoryKey, entry.Id);
        if (c.Group != null)
        {
            _groups.Redact(c.Group.GroupId, _identity!.DiscoveryId,
                TsOf(entry.Id), seq);
        }

        return message;
    }

    /// <summary>The local consequences of deleting one of our own
    /// messages: the message's history entry, its file and, for a group,
    /// the redaction of what has spread.</summary>
    private void ApplyRetractLocally(
        Conversation c,
        HistoryEntry entry,
        bool filesToo)
    {
        // The history entry is retracted first; the file content is removed only when the caller
        // asks and the entry is a file message.
        _history.Retract(c.HistoryKey, entry.Id);
        if (filesToo && IsFileMessage(entry))
        {
            _attachments.RemoveContent(entry.Id);
        }

        if (c.Group != null)
        {
            // The group sequence is looked up again here from the message timestamp rather than
            // passed in by the caller.
            _groups.Redact(
                c.Group.GroupId,
                _identity!.DiscoveryId,
                TsOf(entry.Id),
                _groups.SeqOf(
                    c.Group.GroupId,
                    _identity!.DiscoveryId,
                    TsOf(entry.Id)));
        }
    }

    /// <summary>
    /// Applies an edit, a deletion or a file removal that arrived from
    /// a contact. The identifier it targets must be one that sender minted
    /// itself, judged from the identifier: a message is only ever
    /// touchable by its own author.
    /// </summary>
    private void ApplyRemoteChange(
        Conversation c,
        string from,
        string type,
        string payload,
        long ts)
    {
        MessageOp? op;
        try
        {
            // Bad JSON is treated like a missing payload: a notice is raised and nothing changes.
            op = JsonSerializer.Deserialize<MessageOp>(payload);
        }
        catch (JsonException)
        {
            op = null;
        }

        if (op == null || op.Target.Length == 0)
        {
            RaiseNotice($"[!] Malformed '{type}' from {from} — ignored.");
            return;
        }
        // Authorship is read from the target id itself, so a sender can only touch messages whose
        // id names it as author, whatever the payload claims.
        if (AuthorOf(op.Target) != from)
        {
            RaiseNotice(
                $"[!] '{type}' from {from} targets a message that is not theirs — ignored.");
            return;
        }

        string historyKey = c.HistoryKey;
        bool applied;
        MessageChangeKind? kind = null;
        string? newText = null;
        switch (type)
        {
            case TypeEdit:
                // An edit with no text stores an empty string, while the event below reports the
                // null text as given.
                applied = _history.Edit(historyKey, op.Target, op.Text ?? "", ts);
                kind = MessageChangeKind.Edited;
                newText = op.Text;
                break;
            case TypeRetract:
                applied = _history.Retract(historyKey, op.Target);
                // File content is removed on a full deletion whether or not the target was a file
                // message.
                _attachments.RemoveContent(op.Target);
                if (c.Group != null)
                {
                    _groups.Redact(
                        c.Group.GroupId,
                        from,
                        TsOf(op.Target),
                        op.Seq
                    );
                }

                kind = MessageChangeKind.Retracted;
                break;
            // Any type other than an edit or a deletion is handled here as a file removal.
            default:
                // TypeFileRetract.
                applied = _history.FileRetract(historyKey, op.Target);
                _attachments.RemoveContent(op.Target);
                if (c.Group != null)
                {
                    _groups.Redact(
                        c.Group.GroupId,
                        from,
                        TsOf(op.Target),
                        op.Seq);
                }

                kind = MessageChangeKind.FileRemoved;
                break;
        }

        // If the history store reports nothing changed, for example when it has no such target, no
        // event is raised.
        if (!applied)
        {
            return;
        }

        string authorName;
        if (c.Group == null)
        {
            // In a 1:1 chat the contact's display name is used, falling back to the raw sender id.
            authorName = _confirmedContacts.FindById(from)?.DisplayName ?? from;
        }
        else
        {
            // In a group, the member's nickname is used, or else the first eight characters of the
            // sender id.
            authorName = _groups.Members(c.Group)
                    .FirstOrDefault(m => m.DiscoveryId == from)?.Nickname
                ?? from[..8];
        }

        // The index is read after the change, so it is the message's position once the change has
        // been applied.
        MessageChanged?.Invoke(new MessageChange(
            c,
            op.Target,
            _history.IndexOf(historyKey, op.Target),
            from,
            authorName,
            kind.GetValueOrDefault(),
            newText));
    }

    #endregion

    #region Discovery: conversations and search

    /// <summary>Every conversation known to this device: confirmed contacts,
    /// archived contacts and groups, with their most recent message, photo
    /// and message count — for building a chat screen. A pending request
    /// is not a conversation.</summary>
    public IReadOnlyList<ConversationSummary> GetConversations()
    {
        // The list holds confirmed contacts, archived contacts and groups; pending requests are
        // never added.
        var list = new List<ConversationSummary>();
        foreach (var c in _confirmedContacts.All)
        {
            list.Add(Summarize(
                new Conversation(c.DiscoveryId, c.DiscoveryId, null),
                c.DisplayName,
                c.Photo));
        }

        // 1:1 chats removed from the contact list but still known.
        foreach (var archived in _archivedContacts.All.Where(a =>
                     _confirmedContacts.FindById(a.DiscoveryId) == null))
        {
            list.Add(Summarize(
                new Conversation(
                    archived.DiscoveryId,
                    archived.DiscoveryId,
                    null),
                archived.Nickname,
                archived.Photo) with
            {
                ArchivedContact = true,
            });
        }

        foreach (var g in _groups.Store.All)
        {
            list.Add(Summarize(
                GroupConversation(g),
                _groups.Store.Find(g.GroupId)?.Name ?? g.Name,
                _groups.GroupPhoto(g)));
        }

        // Newest conversation first; one with no message counts as timestamp 0 and sorts last, and
        // ties go alphabetically by title, ignoring case.
        return list
            .OrderByDescending(s => s.Last?.Ts ?? 0)
            .ThenBy(s => s.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Full-text search over the whole local history; <paramref
    /// name="within"/> restricts it to one conversation. At least two
    /// characters.</summary>
    public IReadOnlyList<SearchHit> Search(
        string text,
        int limit = 100,
        Conversation? within = null
    )
    {
        text = text.Trim();
        // Queries shorter than two characters after trimming return an empty list without touching
        // the history.
        if (text.Length < MinSearchLength)
        {
            return [];
        }

        // History keys must be unique across conversations; the archived-contact filter above
        // keeps 1:1 keys from repeating.
        var summaries = GetConversations()
            .ToDictionary(s => s.Conversation.HistoryKey);
        var hits = new List<SearchHit>();
        foreach (var (
                     key,
                     entry
                 ) in _history.Search(text, limit, within?.HistoryKey))
        {
            // Hits whose conversation is no longer listed are dropped, though their history is
            // still searched.
            if (!summaries.TryGetValue(key, out var summary))
            {
                // Left group, deleted conversation: the search still finds
                // its history, which remains here untouched.
                continue;
            }

            // Our own messages show our nickname, or an empty string; an incoming hit without a
            // sender falls back to the conversation's contact id.
            string authorName = entry.Direction == MessageDirection.Sent
                ? _identity!.Nickname ?? ""
                : DisplayNameOf(summary.Conversation,
                    entry.From ?? summary.Conversation.ContactId ?? "");
            hits.Add(new SearchHit(
                summary.Conversation,
                summary.Title,
                authorName,
                entry));
        }

        return hits;
    }

    /// <summary>
    /// Each summary takes the newest history entry, or null when the history is empty, plus the
    /// entry count; the archived flag starts false and is set by the caller.
    /// </summary>
    private ConversationSummary Summarize(
        Conversation conversation,
        string title,
        string photo) =>
        new(
            conversation,
            title,
            photo,
            _history.Latest(conversation.HistoryKey, 1).Entries.FirstOrDefault(),
            _history.Count(conversation.HistoryKey),
            ArchivedContact: false);

    /// <summary>Removes a group, its history and its files from THIS
    /// device. Refused while we are still in it: leave first.</summary>
    /// <exception cref="ClientException">
    /// <c>group_still_in</c> if you are still a member.
    /// </exception>
    public void DeleteGroupPermanently(GroupRecord rec)
    {
        // A group we are still active in is refused, so this never deletes history out from under
        // a live membership.
        if (rec.Active)
        {
            throw new ClientException(
                "You are still in this group — leave it first.",
                "group_still_in");
        }

        string key = GroupConversation(rec).HistoryKey;
        // File contents are removed while the history still lists their ids; once the conversation
        // is deleted those ids are no longer available here.
        foreach (var entry in _history.Get(key))
        {
            if (IsFileMessage(entry))
            {
                _attachments.RemoveContent(entry.Id);
            }
        }

        _history.DeleteConversation(key);
        _groups.Forget(rec);
    }

    #endregion

    /// <summary>Who signed a message, by discovery id: ourselves, a
    /// contact, or a group member.</summary>
    public string DisplayNameOf(
        Conversation conversation,
        string authorId)
    {
        // Our own id always resolves to our nickname, or the first eight characters of the id when
        // we have none.
        if (authorId == _identity!.DiscoveryId)
        {
            return _identity.Nickname ?? authorId[..8];
        }

        if (conversation.Group != null)
        {
            // In a group, a confirmed contact's name wins over the member nickname.
            return _confirmedContacts.FindById(authorId)?.DisplayName
                   ?? _groups.Members(conversation.Group)
                       .FirstOrDefault(m => m.DiscoveryId == authorId)
                       ?.Nickname
                   ?? authorId[..8];
        }

        // The length is capped here, so a 1:1 author id shorter than eight characters is returned
        // whole.
        return _confirmedContacts.FindById(authorId)?.DisplayName
               ?? authorId[..Math.Min(8, authorId.Length)];
    }

    /// <summary>Display position of a message in its conversation, as
    /// given by the history store.</summary>
    public int IndexOfMessage(Conversation conversation, string messageId) =>
        _history.IndexOf(conversation.HistoryKey, messageId);

    /// <summary>The conversation a history key identifies, if it is still
    /// known (contact, archived contact or group).</summary>
    public Conversation? FindConversation(string historyKey)
    {
        // Group history keys are "group:" followed by the group id; any other key is treated as a
        // contact id.
        if (historyKey.StartsWith("group:", StringComparison.Ordinal))
        {
            var group = _groups.Store.Find(historyKey["group:".Length..]);
            return group == null ? null : GroupConversation(group);
        }

        // A 1:1 key resolves only while the contact is confirmed or archived.
        return _confirmedContacts.FindById(historyKey) != null ||
               _archivedContacts.Find(historyKey) != null
            ? new Conversation(historyKey, historyKey, null)
            : null;
    }

    private readonly SemaphoreSlim _moveGate = new(1, 1);

    /// <summary>Receipt deduplication (delivery/read), per peer.
    /// </summary>
    private readonly object _ackLock = new();

    private readonly
        Dictionary<string, List<string>>
        _acks = [];

    private readonly BackgroundScheduler _scheduler =
        new(BackgroundTickInterval);

    /// <summary>Consecutive wrong-answer strikes per device id, for as
    /// long as the client stays running.
    /// </summary>
    private readonly Dictionary<string, int> _syncWrong = [];

    /// <summary>Policy deciding which file transfers are allowed.
    /// </summary>
    public TransferPolicy FileTransfer { get; } = new();

    public bool AutoExcludeMigrated { get; set; } = true;

    /// <summary>Whether delivery and read receipts are sent.</summary>
    public bool SendReadReceipts { get; set; } = true;

    /// <summary>Whether typing indicators are sent.</summary>
    public bool SendTypingIndicator { get; set; } = true;

    private readonly object _typingLock = new();

    /// <summary>When a typing indicator was last sent for each
    /// conversation.</summary>
    private readonly Dictionary<string, DateTime> _typingSent = new();
    /// <summary>
    /// A new random device id is made for each client instance: 8 random bytes give 16 lowercase
    /// hex characters.
    /// </summary>
    private readonly string _device =
        Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8))
            .ToLowerInvariant();

    private readonly object _syncLock = new();

    /// <summary>Device sync requests, with the time they were seen.
    /// </summary>
    private readonly List<(DeviceSyncRequest Request, DateTime At)>
        _syncIn = [];

    /// <summary>Devices this device has said it supersedes.</summary>
    private readonly HashSet<string> _syncReplaced = [];

    /// <summary>Attachments already handed to another own device.</summary>
    private readonly HashSet<string> _syncServed = [];

    /// <summary>Serializes the background flush of the outbox.</summary>
    private readonly SemaphoreSlim _flushGate = new(1, 1);

    private DateTime _lastWipeAttempt = DateTime.MinValue;

    public WelroRoClient(ClientOptions options)
    {
        _options = options;
        _keyCache = options.KeyCache ?? new PlainFileKeyCache(options.ProfileDir);
        _cliServerUrl = RelayPool.Normalize(options.ServerUrl);
    }

    /// <summary>
    /// Message received (already deliverable: the contact is confirmed).
    /// </summary>
    public event Action<ChatMessage>? MessageReceived;

    /// <summary>
    /// Contact request received: to be confirmed.
    /// </summary>
    public event Action<ContactCard>? ContactRequested;

    /// <summary>A contact is confirmed and deliverable.</summary>
    public event Action<Contact>? ContactConfirmed;

    /// <summary>A confirmed contact changed.</summary>
    public event Action<Contact>? ContactUpdated;

    /// <summary>A server connection opens or drops (<c>true</c> = up).</summary>
    public event Action<string, bool>? ServerConnectionChanged;

    /// <summary>
    /// Notice of the pool (fallback, full queue, rejected server): to be
    /// shown to the user.
    /// </summary>
    public event Action<string>? Notice;

    internal void RaiseNotice(string text)
    {
        Notice?.Invoke(text);
    }

    /// <summary>The identity, once loaded or created.</summary>
    public UserIdentity? Identity => _identity;

    /// <summary>The URL the CLI was given.</summary>
    public string CliServerUrl => _cliServerUrl;

    /// <summary>The profile directory.</summary>
    public string ProfileDir => _options.ProfileDir;

    /// <summary>
    /// Whether the three phrases are needed anew: profile databases exist
    /// but this device has no usable key for them.
    /// </summary>
    public bool NeedsPhrases { get; private set; }

    private void OpenStores(ClientDatabase db)
    {
        _db = db;
        _identityStorage = new IdentityStorage(db);
        _history = new HistoryStore(db);
        _aliases = new ContactAliasStore(db);
        _otcEntries = new OtcEntryStore(db);
        _pendingContacts = new PendingContactStore(db);
        _archivedContacts = new ArchivedContactStore(db);
        _confirmedContacts = new ContactStore(db);
        _pendingMessages = new PendingMessageStore(db);
        _pins = new RevocationPinStore(db);
    }

    /// <summary>
    /// Loads an existing profile with the cached database key.
    /// </summary>
    /// <returns>
    /// <c>true</c> if an identity was found.
    /// </returns>
    public bool TryLoadIdentity()
    {
        bool profileExists = ClientDatabase.Exists(_options.ProfileDir);
        byte[]? keyBytes = _keyCache.Load();
        // A missing key never creates a new profile here: NeedsPhrases is set whenever profile
        // databases already exist.
        if (keyBytes == null)
        {
            // No cached key: if a profile exists, the three phrases must
            // unlock it; otherwise there is no identity yet.
            NeedsPhrases = profileExists;
            return false;
        }

        try
        {
            // A key that fails to open the databases is handled the same way as a missing key, so
            // an existing profile is not replaced.
            OpenStores(ClientDatabase.Open(_options.ProfileDir, keyBytes));
        }
        catch (ClientException)
        {
            // Databases present and a key found, but it does not open
            // them: ask for the phrases instead of starting from scratch
            // on top of the user's real identity.
            NeedsPhrases = true;
            return false;
        }
        // The key opened the stores; a profile without a stored identity still returns false.
        NeedsPhrases = false;

        var loaded = _identityStorage.Load();
        if (loaded == null)
        {
            return false;
        }

        _identity = loaded;
        return true;
    }

    /// <summary>
    /// Phrase validation (public, without loading the KDF).
    /// </summary>
    public static bool IsPhraseValid(string phrase) =>
        IdentityService.IsPhraseValid(phrase);

    /// <summary>
    /// Whether a backup can be opened with these three phrases. A backup
    /// not in the stream format is always accepted.
    /// </summary>
    public static bool BackupMatchesPhrases(
        string backupPath,
        string phrase1,
        string phrase2,
        string phrase3)
    {
        // A backup not in the stream format returns true without deriving keys or reading the
        // file.
        if (!BackupCrypto.IsStreamFormat(backupPath))
        {
            return true;
        }

        var identity = IdentityService.Derive(phrase1, phrase2, phrase3);
        using var input = File.OpenRead(backupPath);
        // The decrypted output is discarded; only whether decryption succeeds with the derived
        // private key matters.
        return BackupCrypto.TryDecryptStream(
            input,
            Stream.Null,
            identity.EncryptionPrivateKey);
    }

    /// <summary>
    /// Creates a new identity from the three secret phrases, persists it
    /// and opens the stores.
    /// </summary>
    public UserIdentity CreateIdentity(
        string phrase1,
        string phrase2,
        string phrase3,
        string? nickname
    )
    {
        // The identity derived from the phrases must match the one already
        // stored in the profile, if any.
        var derived = IdentityService.Derive(
            phrase1,
            phrase2,
            phrase3,
            nickname
        );
        byte[] dbKeyCandidate =
            IdentityService.DeriveDatabaseKey(phrase1, phrase2, phrase3);
        // The database is opened with the key derived from the same three phrases, and that key is
        // cached for later TryLoadIdentity calls.
        OpenStores(ClientDatabase.Open(_options.ProfileDir, dbKeyCandidate));
        _keyCache.Store(dbKeyCandidate);
        NeedsPhrases = false;

        var stored = _identityStorage.Load();
        // A stored identity with a different discovery id throws "phrases_mismatch".
        if (stored != null && stored.DiscoveryId != derived.DiscoveryId)
        {
            throw new ClientException(
                "These phrases do not match the identity of this profile.",
                "phrases_mismatch");
        }

        // When an identity is already stored it is kept, nickname and all; the derived one is
        // saved only on a first creation.
        _identity = stored ?? derived;
        if (stored == null)
        {
            _identityStorage.Save(_identity);
        }

        return _identity;
    }

    /// <summary>
    /// Opens the relay pool and the exchange/messaging service. To be
    /// called once the identity is loaded or created.
    /// </summary>
    public void Initialize()
    {
        if (_identity == null)
        {
            throw new ClientException("No identity: call TryLoadIdentity or CreateIdentity first.");
        }

        // Legacy identity (single public server, no list of its own): we
        // start it with the URL given on the command line.
        if (_identity.Servers.Count == 0)
        {
            // The server list is filled and saved once; from then on the list is never empty and
            // this branch is skipped.
            _identity.Servers.Add(
                new ServerEntry
                {
                    Url = RelayPool.Normalize(_identity.PublicServer ??
                                              _cliServerUrl),
                    Priority = 0,
                });
            _identityStorage!.Save(_identity);
        }

        _relay = new RelayPool(
            _identity.DiscoveryId,
            new RegisterAuth(
                _identity.EncryptionPublicKey,
                _identity.SigningPublicKey,
                _identity.SigningPrivateKey
            )
        );

        _attachments = new AttachmentService(
            new AttachmentStore(_options.ProfileDir, _db!),
            SendLetterOnceAsync,
            RaiseNotice,
            AuthorizeAttachmentRequest,
            _options.ChunkDelay,
            HoldersOf,
            (rec, from) => rec.GroupId != null && _groups.IsMember(rec.GroupId, from) &&
                           from != _identity.DiscoveryId,
            FileTransfer.Allows);

        _groups = new GroupService(
            _identity,
            new GroupStore(_db!),
            this,
            contact =>
                _confirmedContacts.FindById(contact) != null,
            RaiseNotice,
            id => _relay.IsProvisioner(id))
        {
            // An invitation asks before being joined.
            RequireInvitationApproval = true,
        };
        _groups.OnMessage += HandleGroupMessage;
        _groups.PinRevocation = (id, key) => _pins.TryPin(id, key);
        _backup = new BackupService(
            _identity.EncryptionPrivateKey,
            _confirmedContacts,
            _aliases,
            _history,
            _attachments.Store,
            _groups.Store,
            () =>
                new BackupProfile
                {
                    Nickname = _identity.Nickname,
                    Description = _identity.Description,
                    Photo = _identity.Photo,
                },
            _pins);

        _contactExchange = new ContactExchangeService(
            _identity,
            _relay,
            _otcEntries,
            _pendingContacts,
            _confirmedContacts,
            (id, key) => _pins.TryPin(id, key)
        );
        _contactExchange.OnContactRequestReceived += card =>
            ContactRequested?.Invoke(card);
        _contactExchange.OnContactConfirmed += contact =>
        {
            // A contact that is confirmed again leaves the archive, so GetConversations does not
            // list it twice.
            _archivedContacts.Remove(contact.DiscoveryId);
            ContactConfirmed?.Invoke(contact);
        };
    }

    /// <summary>Connects to the servers and starts the background
    /// maintenance (relay upkeep, pending contact requests, the outbox,
    /// group sync, stalled transfers, device sync).</summary>
    public async Task<IReadOnlyList<ServerStatus>> ConnectAsync()
    {
        _relay.OnMessage += HandleIncomingEnvelope;
        _relay.OnDisconnected += url => ServerConnectionChanged?.Invoke(url, false);
        _relay.OnReconnected += url => ServerConnectionChanged?.Invoke(url, true);
        _relay.OnAccessGranted += url =>
            RaiseNotice(
                "[+] The administrator of " +
                url +
                " accepted your access request: you are connected."
            );
        // A peer coming online starts an outbox flush and resumes that peer's transfers without
        // waiting for either.
        _relay.OnPeerOnline += peer =>
        {
            // Deliberately not awaited.
            _ = FlushPendingMessagesAsync();
            _ = _attachments.ResumeForPeerAsync(peer);
        };

        // A duplicate of a letter addressed to us by a contact: queue its
        // receipt again.
        _relay.OnDuplicate += env =>
        {
            // Only a Post letter addressed to us by a confirmed contact gets its receipt queued
            // again.
            if (env is
                {
                    Crypto: RelayPool.Crypto.Post,
                    To: var to,
                    From: var from,
                }
                && to == _identity.DiscoveryId &&
                _confirmedContacts.FindById(from) != null)
            {
                QueueAck(from, env.Ts);
            }
        };
        // The server redirects us elsewhere.
        _relay.OnRedirect += (from, servers, reason) =>
            _ = HandleRedirectAsync(from, servers, reason);

        // Own servers come first, followed by the command-line URL unless it was retired;
        // duplicates are removed after normalization.
        var resolved = _identity.Servers.Select(s => RelayPool.Normalize(s.Url))
            .Concat(
                _identity.RetiredServers.Contains(
                    RelayPool.Normalize(_cliServerUrl))
                    ? []
                    : [_cliServerUrl])
            .Distinct()
            .ToList();

        var statuses = new List<ServerStatus>();
        foreach (string url in resolved)
        {
            // Servers are added one at a time, and each status reflects whether that server
            // connected at that moment.
            await _relay.AddOwnAsync(url);

            statuses.Add(new ServerStatus(
                new ServerEntry { Url = url },
                _relay.IsConnected(url),
                null,
                null
            ));
        }

        // Maintenance supervised by the shared scheduler.
        _scheduler.OnTick(() => _relay.MaintainAsync());
        _scheduler.OnTick(_contactExchange!.RetryAllPendingAsync);
        _scheduler.OnTick(FlushPendingMessagesAsync);
        _scheduler.OnTick(_groups.SyncAllAsync);
        // Every tick re-aims the transfers still in progress.
        _scheduler.OnTick(_attachments.ResumeStalledAsync);
        _scheduler.OnTick(RepeatDeviceSyncAsync);
        // The ticks are registered before the scheduler starts.
        _scheduler.Start();

        return statuses;
    }

    public async ValueTask DisposeAsync()
    {
        // The scheduler is stopped first so that no tick runs against a relay or database that is
        // being closed.
        await _scheduler.DisposeAsync();
        if (_relay != null)
        {
            await _relay.DisposeAsync();
        }

        _db?.Dispose();
    }

    private IReadOnlyList<string> CandidatesFor(string peerId) =>
        _relay!.Candidates(
            _confirmedContacts.FindById(peerId)?.Servers ??
            _groups.FindMember(peerId)?.Servers);

    /// <summary>
    /// Who may download an attachment: our own devices when it was served
    /// to them, a group member (other than us) for a group attachment, and
    /// otherwise the contact.
    /// </summary>
    private bool AuthorizeAttachmentRequest(AttachmentRecord rec, string from)
    {
        // Our own identity is allowed only for a file served to one of our devices, never just
        // because the id matches.
        if (from == _identity!.DiscoveryId)
        {
            // Only a device the file was actually served to.
            return ServedToMyDevice(rec);
        }

        if (rec.GroupId != null)
        {
            return from != _identity!.DiscoveryId && _groups.IsMember(rec.GroupId, from);
        }

        // A 1:1 attachment is left to the contact-only rule.
        return AttachmentService.ContactOnly(rec, from);
    }

    /// <summary>
    /// Who may SERVE an attachment: our own identity for one from our
    /// device, otherwise the contact, or any member bar us and the banned
    /// (group), the sender first.
    /// </summary>
    private IReadOnlyList<string> HoldersOf(AttachmentRecord rec)
    {
        if (rec.FromMyDevice)
        {
            // Only our own identity serves a file sent from this device.
            return [_identity!.DiscoveryId];
        }

        if (rec.GroupId == null)
        {
            return [rec.ContactId];
        }

        var group = _groups.Store.Find(rec.GroupId);
        if (group == null)
        {
            // A group that is no longer stored falls back to the original sender as the only
            // holder.
            return [rec.ContactId];
        }

        // Banned members are not holders.
        var banned = _groups.Bans(group);
        // The sender is placed first, other members after it, and we and banned members are left
        // out.
        return _groups.Members(group)
            .Select(m => m.DiscoveryId)
            .Where(id => id != _identity!.DiscoveryId && !banned.Contains(id))
            .OrderBy(id => id == rec.ContactId ? 0 : 1)
            .ToList();
    }

    private void HandleIncomingEnvelope(Envelope envelope)
    {
        if (envelope.Crypto == RelayPool.Crypto.Otc)
        {
            // Contact-exchange letters are handled without awaiting; their errors become notices
            // instead of escaping.
            _ = HandleIncomingOtcEnvelopeSafeAsync(envelope);
            return;
        }

        if (envelope.Crypto == RelayPool.Crypto.Group)
        {
            // The group call is not awaited, so this handler returns before the group letter has
            // been processed.
            _groups.OnGroupEnvelopeAsync(
                envelope.From,
                envelope.Msg,
                envelope.Ts);
            return;
        }

        // Everything that is neither a one-time-contact nor a group letter goes to the chat
        // handler.
        HandleIncomingChatEnvelope(envelope);
    }

    private async Task HandleIncomingOtcEnvelopeSafeAsync(Envelope envelope)
    {
        try
        {
            await _contactExchange!.HandleIncomingOtcEnvelopeAsync(
                envelope.From, envelope.Msg);
        }
        catch (Exception error)
        {
            RaiseNotice($"[!] Contact exchange error: {error.Message}");
        }
    }

    /// <summary>
    /// The inviter's signing key, peeked without verification from a
    /// <c>group_state</c> letter: taken from the member list only when
    /// that member's id matches its keys; null otherwise.
    /// </summary>
    private byte[]? GroupInviterKey(Envelope envelope)
    {
        var raw = MessageCrypto.PeekUnverified(
            envelope.Msg,
            _identity!.EncryptionPrivateKey);
        // Anything other than a readable "group_state" letter yields null.
        if (raw is not ("group_state", var body))
        {
            return null;
        }

        try
        {
            var state = JsonSerializer.Deserialize<GroupStateLetter>(body);
            var data = state == null
                ? null
                : JsonSerializer.Deserialize<GroupStateData>(state.State);
            var member = data?.Members
                .FirstOrDefault(m => m.DiscoveryId == envelope.From);
            // The key is returned only for the member whose id is the sender's and whose id
            // matches its own keys.
            return member != null && GroupCrypto.MemberIdMatchesKeys(member)
                ? Convert.FromBase64String(member.SigningPublicKey)
                : null;
        }
        catch (Exception error) when (error is
                                          JsonException or
                                          FormatException)
        {
            // Malformed JSON or base64 yields null instead of throwing.
            return null;
        }
    }
}

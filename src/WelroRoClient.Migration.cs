/*
 * Sends and resends encrypted letters through relay servers, runs the outbox, handles attachment
 * downloads and WAITING/READY flags, and carries identity migration in both directions. On the
 * sending side, SendMovedAsync checks the old phrases and derives the new identity. It signs a
 * move record with the revocation key from the old phrases, mails it to contacts and group
 * moderators, and stores an outgoing record that SwitchToNewIdentity later checks before it
 * replaces the identity and rekeys the database. On the receiving side, HandleMovedSafeAsync wraps
 * HandleMovedAsync, which verifies a notice against the sender's pinned revocation key and the new
 * card's id. It then stores a pending notice for a contact, or only excludes a non-contact from
 * groups this user moderates. Outbox runs share _pendingMessages and are serialized by _flushGate.
 */
using System.Net.Http.Json;
using WelroRo.Client.Attachments;
using WelroRo.Client.Contacts;
using WelroRo.Client.Crypto;
using WelroRo.Client.Groups;
using WelroRo.Client.Identity;
using WelroRo.Client.Outbox;
using WelroRo.Client.Relay;
using WelroRo.Client.Storage;

namespace WelroRo.Client;

public sealed partial class WelroRoClient
{
    /// <summary>
    /// Makes one relay attempt. It returns false without sending when neither a confirmed contact
    /// nor a group member supplies an encryption key for the id; otherwise it returns whether the
    /// relay reported delivery.
    /// </summary>
    private async Task<bool> SendLetterOnceAsync(string to, string type, string payload)
    {
        // Letters addressed to our own id take the separate path to our other devices.
        if (to == _identity.DiscoveryId)
            return await SendToMyDevicesAsync(type, payload);

        // When an id is both a confirmed contact and a group member, the contact's key wins.
        var recipientKey = _confirmedContacts.FindById(to)?.EncryptionPublicKey
            ?? _groups.FindMember(to)?.EncryptionPublicKey;
        if (recipientKey is null) return false;
        // The same ts goes into the encrypted message and the envelope, so both carry one value.
        var ts = NextTs();
        var crypto = MessageCrypto.Encrypt(_identity.DiscoveryId, to, type, payload, ts, Convert.FromBase64String(recipientKey), _identity.SigningPrivateKey);
        var envelope = new Envelope { From = _identity.DiscoveryId, To = to, Crypto = RelayPool.Crypto.Post, Msg = crypto, Ts = ts };
        var result = await _relay.SendAsync(CandidatesFor(to), envelope);
        // Only an attachment request that failed while some relay was still reachable posts a
        // WAITING flag, and only to those reachable relays.
        if (!result.Delivered && result.AnyReachable && type == "attachment_request")
            await TrySetWaitingFlagAsync(result.ReachableUrls, to);
        return result.Delivered;
    }

    /// <summary>
    /// Encrypts the sent text to our own key, with origTo naming the real recipient. It posts the
    /// copy on the single relay that delivered the original, reusing its ts and reply id. A failure
    /// only raises a notice, because the original was already delivered.
    /// </summary>
    private async Task SendSelfSyncCopyAsync(string viaUrl, string origTo, string text, long ts, string replyToId)
    {
        try
        {
            var cryptoJson = MessageCrypto.Encrypt(_identity.DiscoveryId, _identity.DiscoveryId, "message", text, ts, _identity.EncryptionPublicKey, _identity.SigningPrivateKey, origTo: origTo);
            var envelope = new Envelope { From = _identity.DiscoveryId, To = _identity.DiscoveryId, Crypto = RelayPool.Crypto.Post, Msg = cryptoJson, Ts = ts, ReplyTo = replyToId };
            await _relay.SendOnAsync(viaUrl, envelope);
        }
        catch (Exception ex) { RaiseNotice($"[!] Self-sync copy to another device failed: {ex.Message}"); }
    }
    public IReadOnlyList<PendingMessage> Outbox => _pendingMessages.All;

    /// <summary>
    /// _flushGate lets one flush run at a time, so concurrent calls cannot send the same queued
    /// message twice. Releasing in finally keeps the gate usable after an exception.
    /// </summary>
    public async Task FlushPendingMessagesAsync()
    {
        await _flushGate.WaitAsync();
        try
        {
            // Queued messages are flushed first, then the pending wipe is resent.
            await FlushCoreAsync();
            await ResendPendingWipeAsync();
        }
        finally { _flushGate.Release(); }
    }

    public Task SetPushTokenAsync(PushTokenInfo info) => _relay.SetPushAsync(info);

    /// <summary>
    /// Sends from a snapshot of the queue. The finally block logs the tally even when sending
    /// throws; for example, 5 queued with 3 delivered logs "3 sent, 2 still queued". Skipped
    /// entries count as still queued.
    /// </summary>
    private async Task FlushCoreAsync()
    {
        // ToList copies the list, so the loop below can remove entries from the store while it
        // iterates.
        var queued = _pendingMessages.All.ToList();
        int sent = 0;
        if (queued.Count > 0)
            ClientLog.Debug("outbox", $"{queued.Count} message(s) queued, trying to send");
        try
        {
            await FlushQueuedAsync(queued, () => sent++);
        }
        finally
        {
            if (queued.Count > 0)
                ClientLog.Info("outbox", $"run done: {sent} sent, {queued.Count - sent} still queued");
        }
    }

    private async Task FlushQueuedAsync(List<PendingMessage> queued, Action onSent)
    {
        foreach (var pm in queued)
        {
            // A message that was never sent is always attempted. An already-sent one is retried
            // only when DueForResend allows it; otherwise it is skipped, and it is dropped if
            // expired.
            if (pm.SentAt.HasValue && !DueForResend(pm, out var expired))
            {
                if (expired) _pendingMessages.Remove(pm.Id);
                continue;
            }

            byte[] recipientKey;
            IReadOnlyList<string> candidates;
            // A key and server list stored on the message take precedence. Otherwise the confirmed
            // contact supplies both, and if that contact is gone, the message is left queued
            // untouched.
            if (pm.RecipientEncKey != null)
            {
                recipientKey = Convert.FromBase64String(pm.RecipientEncKey);
                candidates = _relay.Candidates(pm.RecipientServers);
            }
            else
            {
                var contact = _confirmedContacts.FindById(pm.To);
                if (contact == null) continue;
                recipientKey = Convert.FromBase64String(contact.EncryptionPublicKey);
                candidates = CandidatesFor(pm.To);
            }

            // The message is re-encrypted on every attempt, but with its stored Ts, so the
            // recipient sees the original timestamp.
            var cryptoJson = MessageCrypto.Encrypt(_identity.DiscoveryId, pm.To, pm.Type, pm.Text, pm.Ts, recipientKey, _identity.SigningPrivateKey);
            var envelope = new Envelope { From = _identity.DiscoveryId, To = pm.To, Crypto = RelayPool.Crypto.Post, Msg = cryptoJson, Ts = pm.Ts, ReplyTo = pm.ReplyToId };
            var result = await _relay.SendAsync(candidates, envelope);
            // The attempt time is recorded whatever the outcome.
            _pendingMessages.TouchLastAttempt(pm.Id);
            if (result.Delivered)
            {
                onSent();
                // A delivered resend is marked resent. A first send of a type in AckTypes is
                // marked sent and stays stored awaiting its ack. Any other first send is removed.
                bool firstSend = !pm.SentAt.HasValue;
                if (!firstSend) _pendingMessages.MarkResent(pm.Id);
                else if (AckTypes.Contains(pm.Type)) _pendingMessages.MarkSent(pm.Id);
                else _pendingMessages.Remove(pm.Id);
                // The self-sync copy goes out only on the first delivery of a plain message, so
                // resends never produce duplicate copies.
                if (result.SelfMultiDevice && pm.Type == "message" && firstSend)
                    await SendSelfSyncCopyAsync(result.DeliveredVia, pm.To, pm.Text, pm.Ts, pm.ReplyToId);
            }
            else if (pm.SentAt.HasValue)
            {
                // A previously sent message whose resend failed goes back to unsent. A never-sent
                // failure is left as it was.
                _pendingMessages.MarkUnsent(pm.Id);
            }
        }
    }

    public AttachmentService Attachments => _attachments;

    /// <summary>
    /// Sets the network kind, then notifies the attachment service, if there is one, without
    /// awaiting it, so the call returns at once.
    /// </summary>
    public void SetNetwork(NetworkKind network)
    {
        FileTransfer.Network = network;
        _attachments?.NetworkChangedAsync();
    }

    /// <summary>
    /// Finds the attachment record of the entry at index; an entry that is not a file throws
    /// msg_not_file. anyway picks DownloadAnywayAsync instead of RequestAsync.
    /// </summary>
    public async Task<string> DownloadAsync(Conversation from, int index, bool anyway = false)
    {
        var record = _attachments.Store.Find(EntryAt(from, index).Id)
            ?? throw new ClientException($"#{index} is not a file.", "msg_not_file", index);
        return anyway
            ? await _attachments.DownloadAnywayAsync(record)
            : await _attachments.RequestAsync(record);
    }

    /// <summary>
    /// Best effort: every response is disposed and failures are ignored.
    /// </summary>
    private async Task TrySetWaitingFlagAsync(IEnumerable<string> urls, string to)
    {
        var body = new { From = _identity.DiscoveryId, To = to, State = "WAITING" };
        foreach (var (_, resp, _) in await _relay.HttpAsync(urls, h => h.PostAsJsonAsync("/api/flags", body)))
            resp?.Dispose();
    }

    public async Task<bool> IsOnlineAsync(string nameOrId)
    {
        var id = ResolveContact(nameOrId);
        return await _relay.IsOnlineAsync(CandidatesFor(id), id);
    }

    /// <summary>
    /// Produces one FlagResult per relay URL. Only a 2xx response counts as success; an HTTP
    /// failure reads like "HTTP 404", and a transport failure carries its error text. Every
    /// response is disposed.
    /// </summary>
    private static List<FlagResult> ToFlagResults(List<(string Url, HttpResponseMessage? Response, string? Error)> results)
    {
        var list = new List<FlagResult>();
        foreach (var (url, resp, error) in results)
        {
            list.Add(resp != null && resp.IsSuccessStatusCode
                ? new FlagResult(url, true, null)
                : new FlagResult(url, false, resp != null ? $"HTTP {(int)resp.StatusCode}" : error));
            resp?.Dispose();
        }
        return list;
    }

    public async Task<IReadOnlyList<FlagResult>> SetWaitingAsync(string nameOrId)
    {
        // Posts a WAITING flag from us to the resolved contact on that contact's candidate relays.
        var to = ResolveContact(nameOrId);
        var body = new { From = _identity.DiscoveryId, To = to, State = "WAITING" };
        return ToFlagResults(await _relay.HttpAsync(CandidatesFor(to), h => h.PostAsJsonAsync("/api/flags", body)));
    }

    public async Task<IReadOnlyList<FlagResult>> SetReadyAsync(string nameOrId, int seconds)
    {
        var to = ResolveContact(nameOrId);
        // READY carries the next connect time in UTC; for example, seconds = 30 gives now plus 30
        // s.
        var body = new { From = _identity.DiscoveryId, To = to, State = "READY", NextConnectAt = DateTime.UtcNow.AddSeconds(seconds) };
        return ToFlagResults(await _relay.HttpAsync(CandidatesFor(to), h => h.PostAsJsonAsync("/api/flags", body)));
    }

    public async Task<IReadOnlyList<FlagResult>> ClearFlagAsync(string fromNameOrId, string toNameOrId)
    {
        var from = ResolveContact(fromNameOrId);
        var to = ResolveContact(toNameOrId);
        // Uses the sender contact's servers if it is a confirmed contact, otherwise the
        // recipient's; the flag is deleted by its from/to path.
        var urls = _relay.Candidates(_confirmedContacts.FindById(from)?.Servers ?? _confirmedContacts.FindById(to)?.Servers);
        return ToFlagResults(await _relay.HttpAsync(urls, h => h.DeleteAsync("/api/flags/" + from + "/" + to)));
    }

    public async Task<(IReadOnlyList<FlagInfo>, IReadOnlyList<FlagResult>)> GetFlagsAsync()
    {
        var flags = new List<FlagInfo>();
        var errors = new List<FlagResult>();
        // Queries only our own relays for flags under our id. A failing relay adds an error entry
        // and the loop moves on to the rest.
        foreach (var (url, resp, error) in await _relay.HttpAsync(_relay.OwnUrls, h => h.GetAsync("/api/flags/" + _identity.DiscoveryId)))
        {
            if (resp == null || !resp.IsSuccessStatusCode)
            {
                errors.Add(new FlagResult(url, false, resp != null ? $"HTTP {(int)resp.StatusCode}" : error));
                resp?.Dispose();
                continue;
            }
            // A null JSON body counts as no flags.
            var dtos = await resp.Content.ReadFromJsonAsync<List<FlagDto>>() ?? new List<FlagDto>();
            resp.Dispose();
            flags.AddRange(dtos.Select(f => new FlagInfo(url, f.From, f.To, f.State, f.NextConnectAt)));
        }
        return (flags, errors);
    }

    /// <summary>
    /// Raised for a verified notice from a contact when AutoAcceptMigration is off.
    /// </summary>
    public event Action<MigrationNotice>? MigrationRequested;

    /// <summary>Accept migration notices without asking: the automatic mode.</summary>
    public bool AutoAcceptMigration { get; set; }

    /// <summary>
    /// Returns the revocation key pinned for the id, or null.
    /// </summary>
    public string? PinnedRevocationKey(string discoveryId) => _pins.Find(discoveryId);

    internal Task<bool> SendLetterForTestsAsync(string to, string type, string payload)
        => SendLetterOnceAsync(to, type, payload);

    // ---- Identity migration ---------------------------------------------------------------

    internal static byte[] MovedSigned(string oldId, string newId, long ts)
        => System.Text.Encoding.UTF8.GetBytes($"WelroRo-moved-v1|{oldId}|{newId}|{ts}");

    /// <summary>
    /// Loads once and creates _noticeDocs in the same step, so SaveNotices works only after Notices
    /// has been read. Records are keyed by OldId.
    /// </summary>
    private List<MigrationNotice> Notices
        => _notices ??= (_noticeDocs = new DocCollection<MigrationNotice>(_db, "migration_notices", n => n.OldId)).Load();
    private void SaveNotices() => _noticeDocs!.Save(_notices!);
    /// <summary>
    /// Every outgoing-migration record gets the same key, "out".
    /// </summary>
    private DocCollection<MigrationOut> OutDocs
        => _outDocs ??= new(_db, "migration_out", _ => "out");

    /// <summary>
    /// Returns a copy of the notices still in state "pending"; accepted and declined notices stay
    /// stored but are not listed.
    /// </summary>
    public IReadOnlyList<MigrationNotice> PendingMigrations
        => Notices.Where(n => n.State == "pending").ToList();

    /// <summary>
    /// New id of the stored outgoing migration, or null when none has been sent.
    /// </summary>
    public string? OutgoingMigrationId => OutDocs.Load().FirstOrDefault()?.NewId;

    /// <summary>
    /// Publishes our profile only to active groups that have not yet been told about the revocation
    /// key. The groups are recorded and the identity saved only after publishing, so a throwing
    /// publish leaves them to be retried. The nickname falls back to the first 8 characters of our
    /// id.
    /// </summary>
    public async Task AnnounceRevocationKeyAsync()
    {
        if (_identity.RevocationPublicKey == null) return;
        var todo = _groups.Store.All
            .Where(r => r.Active && !_identity.RevocationAnnouncedGroups.Contains(r.GroupId))
            .Select(r => r.GroupId)
            .ToHashSet();
        if (todo.Count == 0) return;
        await _groups.PublishMyProfileAsync(_identity.Nickname ?? _identity.DiscoveryId[..8], _identity.Photo, _identity.Description, todo);
        _identity.RevocationAnnouncedGroups.AddRange(todo);
        _identityStorage.Save(_identity);
    }

    /// <summary>
    /// For each active group we moderate, lists the other members, moderators first. OrderBy is
    /// stable, so members keep their order within each rank.
    /// </summary>
    public IReadOnlyList<RoleHandover> RolesToHandOver()
    {
        var handovers = new List<RoleHandover>();
        foreach (var g in _groups.Store.All.Where(r => r.Active))
        {
            var state = _groups.CurrentState(g);
            if (!state.Moderators.Contains(_identity.DiscoveryId)) continue;
            var candidates = _groups.Members(g)
                .Where(m => m.DiscoveryId != _identity.DiscoveryId)
                .OrderBy(m => state.Moderators.Contains(m.DiscoveryId) ? 0 : 1)
                .ToList();
            handovers.Add(new RoleHandover(g, state.CreatedBy == _identity.DiscoveryId, candidates));
        }
        return handovers;
    }

    /// <summary>
    /// In a group we created, a successor must be given by group id; without one, the group is
    /// skipped and we are not demoted there. In any other moderated group we simply demote
    /// ourselves. Returns the skipped group ids.
    /// </summary>
    public async Task<IReadOnlyList<string>> HandOverRolesAsync(IReadOnlyDictionary<string, string> successors)
    {
        var skipped = new List<string>();
        foreach (var h in RolesToHandOver())
        {
            if (h.IsCreator)
            {
                if (!successors.TryGetValue(h.Group.GroupId, out var successor))
                {
                    skipped.Add(h.Group.GroupId);
                    continue;
                }
                await _groups.TransferCreatorAsync(h.Group, successor);
            }
            await _groups.DemoteAsync(h.Group, _identity.DiscoveryId);
        }
        return skipped;
    }

    public async Task<MigrationSendResult> SendMovedAsync(string[] oldPhrases, string[] newPhrases, string? nickname = null)
    {
        // Exactly three phrases each are required; two old phrases, for example, throw
        // ArgumentException.
        if (oldPhrases.Length != 3 || newPhrases.Length != 3)
            throw new ArgumentException("Three phrases each are expected.");
        // The old phrases must derive our current id, or the call stops here.
        CheckPhrasesAreMine(oldPhrases[0], oldPhrases[1], oldPhrases[2]);

        UserIdentity fresh;
        try { fresh = IdentityService.Derive(newPhrases[0], newPhrases[1], newPhrases[2], nickname ?? _identity.Nickname); }
        catch (ArgumentException ex) { throw new ClientException(ex.Message, "migrate_bad_phrases"); }
        // The same phrases would derive the same id, so they are refused.
        if (fresh.DiscoveryId == _identity.DiscoveryId)
            throw new ClientException("The new phrases are the old ones: a new identity needs new phrases.", "migrate_same_phrases");

        // Derives the revocation pair from the old phrases. The stored public key is replaced if
        // it is missing or differs, so the stored key matches the one that signs.
        var (sk, pk) = IdentityService.DeriveRevocationKey(oldPhrases[0], oldPhrases[1], oldPhrases[2]);
        if (_identity.RevocationPublicKey == null || !_identity.RevocationPublicKey.AsSpan().SequenceEqual(pk))
        {
            _identity.RevocationPublicKey = pk;
            _identityStorage.Save(_identity);
        }

        // The card for the new identity copies our profile and our servers, sorted by priority.
        // The nickname comes from the argument, then our own nickname, then the new id's first 8
        // characters.
        var card = new ContactCard
        {
            Nickname = nickname ?? _identity.Nickname ?? fresh.DiscoveryId[..8],
            Photo = _identity.Photo, Description = _identity.Description,
            DiscoveryId = fresh.DiscoveryId,
            EncryptionPublicKey = Convert.ToBase64String(fresh.EncryptionPublicKey),
            SigningPublicKey = Convert.ToBase64String(fresh.SigningPublicKey),
            RevocationPublicKey = Convert.ToBase64String(fresh.RevocationPublicKey),
            Servers = _identity.Servers.OrderBy(s => s.Priority).Select(s => new ServerEntry { Url = s.Url, Priority = s.Priority }).ToList(),
            CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };

        // This ts is signed together with both ids, and receivers rebuild the same string through
        // MovedSigned.
        var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var op = new MovedOp
        {
            OldId = _identity.DiscoveryId,
            NewCard = card,
            Ts = ts,
            Sig = Convert.ToBase64String(Primitives.Ed25519Sign(sk, MovedSigned(_identity.DiscoveryId, fresh.DiscoveryId, ts))),
        };
        var payload = System.Text.Json.JsonSerializer.Serialize(op);

        // Recipients: contacts and moderators of active groups, not ourselves, one per id.
        var recipients = new Dictionary<string, GroupMember>();
        // Contacts already marked as moved are left out. Contacts are assigned first and
        // moderators only added with TryAdd, so a contact's entry wins for a shared id.
        foreach (var c in _confirmedContacts.All.Where(c => c.MovedTo == null))
            recipients[c.DiscoveryId] = ToGroupMember(c);
        foreach (var g in _groups.Store.All.Where(r => r.Active))
        {
            var state = _groups.CurrentState(g);
            foreach (var m in _groups.Members(g).Where(m => state.Moderators.Contains(m.DiscoveryId) && m.DiscoveryId != _identity.DiscoveryId))
                recipients.TryAdd(m.DiscoveryId, m);
        }

        // Each recipient counts as delivered or queued; for example, 4 recipients with 3
        // deliveries give (newId, 4, 3, 1).
        int delivered = 0, queued = 0;
        foreach (var r in recipients.Values)
            if (await ((IGroupTransport)this).SendLetterAsync(r, TypeMoved, payload, true)) delivered++; else queued++;
        // The outgoing record is saved after sending; SwitchToNewIdentity needs it.
        OutDocs.Save([new MigrationOut { NewId = fresh.DiscoveryId, Ts = ts, SentAt = DateTime.UtcNow }]);
        return new MigrationSendResult(fresh.DiscoveryId, recipients.Count, delivered, queued);
    }

    /// <summary>
    /// Counts migration letters still unsent in the outbox.
    /// </summary>
    public int PendingMigrationLetters => _pendingMessages.Unsent.Count(p => p.Type == TypeMoved);

    public void SwitchToNewIdentity(string[] newPhrases)
    {
        // Refuses to switch unless a migration was sent and recorded.
        var outgoing = OutDocs.Load().FirstOrDefault()
            ?? throw new ClientException("No migration was sent: nothing to switch to.", "migrate_not_sent");
        UserIdentity fresh;
        try { fresh = IdentityService.Derive(newPhrases[0], newPhrases[1], newPhrases[2], _identity.Nickname); }
        catch (ArgumentException ex) { throw new ClientException(ex.Message, "migrate_bad_phrases"); }
        // The phrases must derive exactly the id that was announced.
        if (fresh.DiscoveryId != outgoing.NewId)
            throw new ClientException("These phrases are not the new ones that were announced.", "migrate_phrases_mismatch");

        // The database key comes from the new phrases.
        var dbKey = IdentityService.DeriveDatabaseKey(newPhrases[0], newPhrases[1], newPhrases[2]);

        // Carries the profile and both server lists over; servers are copied as new entries.
        fresh.Photo = _identity.Photo;
        fresh.Description = _identity.Description;
        fresh.PublicServer = _identity.PublicServer;
        fresh.Servers = _identity.Servers.Select(s => new ServerEntry { Url = s.Url, Priority = s.Priority }).ToList();
        fresh.RetiredServers = _identity.RetiredServers.ToList();

        // Deactivates every active group and empties the whole outbox, including unsent migration
        // letters, so PendingMigrationLetters drops to 0.
        foreach (var g in _groups.Store.All.Where(r => r.Active)) g.Active = false;
        _groups.Store.Save();
        foreach (var p in _pendingMessages.All.ToList()) _pendingMessages.Remove(p.Id);
        // Clearing the record means a second switch throws migrate_not_sent.
        OutDocs.Save(Array.Empty<MigrationOut>());

        // The new identity is saved first, then the database is rekeyed and the new key cached.
        _identityStorage.Save(fresh);
        _db.Rekey(dbKey);
        _keyCache.Store(dbKey);
    }

    // ---- migration notices: receiving ------------------------------------------------------

    private async Task HandleMovedSafeAsync(string from, string payload, bool fromContact)
    {
        // Only the listed exception types become a notice; any other exception propagates to the
        // caller.
        try { await HandleMovedAsync(from, payload, fromContact); }
        catch (Exception ex) when (ex is ClientException or InvalidOperationException
                                   or System.Text.Json.JsonException or FormatException)
        { RaiseNotice($"[!] Migration notice from {from} could not be processed: {ex.Message}"); }
    }

    /// <summary>The id computed from the new keys must match the announced one.</summary>
    internal static bool CardIdMatchesKeys(ContactCard c)
    {
        try
        {
            // Decodes both keys, requires 64 bytes in all (for example 32 + 32), and compares the
            // lower-case hex SHA-256 of the concatenation with the card's id. Bad base64 returns
            // false.
            var bundle = Convert.FromBase64String(c.EncryptionPublicKey).Concat(Convert.FromBase64String(c.SigningPublicKey)).ToArray();
            return bundle.Length == 64 && Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bundle)).ToLowerInvariant() == c.DiscoveryId;
        }
        catch (FormatException) { return false; }
    }

    /// <summary>Refuses phrases that are not this identity's.</summary>
    private void CheckPhrasesAreMine(string phrase1, string phrase2, string phrase3)
    {
        // Derives without a nickname; only the resulting id is compared.
        UserIdentity mine;
        try { mine = IdentityService.Derive(phrase1, phrase2, phrase3); }
        catch (ArgumentException ex) { throw new ClientException(ex.Message, "migrate_bad_phrases"); }
        if (mine.DiscoveryId != _identity.DiscoveryId)
            throw new ClientException("These are not the phrases of this identity.", "migrate_wrong_phrases");
    }

    /// <summary>
    /// A move notice, verified with the revocation key pinned for the sender and with the new
    /// card's id against its keys. A contact's notice waits for the user (or is applied at once
    /// with <see cref="AutoAcceptMigration"/>); a group member who is no contact is only
    /// excluded from the groups this user moderates, with <see cref="AutoExcludeMigrated"/>.
    /// </summary>
    private async Task HandleMovedAsync(string from, string payload, bool fromContact)
    {
        // A null deserialization throws FormatException, which HandleMovedSafeAsync turns into a
        // notice.
        var op = System.Text.Json.JsonSerializer.Deserialize<MovedOp>(payload)
            ?? throw new FormatException("empty notice");
        var pinned = _pins.Find(from);
        // The notice is dropped unless three checks all pass: the record's OldId is the sender, a
        // revocation key is pinned for it, and the signature over MovedSigned verifies. Without a
        // pin, no notice is ever accepted.
        if (op.OldId != from || pinned is null
            || !Primitives.Ed25519Verify(Convert.FromBase64String(pinned),
                MovedSigned(from, op.NewCard.DiscoveryId, op.Ts), Convert.FromBase64String(op.Sig)))
        {
            RaiseNotice($"[!] Migration notice from {from} does not verify against the pinned revocation key — dropped.");
            return;
        }
        if (!CardIdMatchesKeys(op.NewCard))
        {
            RaiseNotice($"[!] Migration notice from {from} names an id that does not match its keys — dropped.");
            return;
        }
        // A non-contact is only excluded from groups, and no notice is stored.
        if (!fromContact)
        {
            await ExcludeMigratedAsync(from);
            return;
        }
        var notice = new MigrationNotice { OldId = from, NewCard = op.NewCard, Ts = op.Ts };
        // Replaces any earlier notice from the same sender, whatever its state, so the newest one
        // counts.
        Notices.RemoveAll(n => n.OldId == from);
        Notices.Add(notice);
        SaveNotices();
        if (AutoAcceptMigration) await AcceptMigrationAsync(from);
        else MigrationRequested?.Invoke(notice);
    }

    /// <summary>
    /// Takes a contact's pending move: the new identity becomes a confirmed contact (with the old
    /// one's local name and aliases) and the old one is marked as moved to it.
    /// </summary>
    public async Task<Contact> AcceptMigrationAsync(string oldId)
    {
        // Throws migrate_no_notice if no pending notice exists for this id.
        var notice = PendingNotice(oldId);
        var old = _confirmedContacts.FindById(oldId);
        var card = notice.NewCard;
        // Pins the new revocation key, if the card has one, so a later move from the new id can be
        // verified.
        if (!string.IsNullOrEmpty(card.RevocationPublicKey)) _pins.TryPin(card.DiscoveryId, card.RevocationPublicKey);
        var fresh = ContactExchangeService.CardToContact(card);
        // Keeps our local name for the person; it is null when the old id was not a contact.
        fresh.LocalName = old?.LocalName;
        _confirmedContacts.Upsert(fresh);
        if (old is not null)
        {
            old.MovedTo = card.DiscoveryId;
            old.MovedAt = DateTime.UtcNow;
            _confirmedContacts.Upsert(old);
            // Letters still queued for the old id are dropped.
            _pendingMessages.RemoveFor(oldId);
        }
        // ToList snapshots the matches before Set changes the alias store, and each alias is
        // repointed to the new id.
        foreach (var alias in _aliases.All.Where(a => a.Value == oldId).ToList())
            _aliases.Set(alias.Key, card.DiscoveryId);
        notice.State = "accepted";
        SaveNotices();
        // The exclusion runs only after the notice is saved as accepted.
        await ExcludeMigratedAsync(oldId);
        ContactConfirmed?.Invoke(fresh);
        return fresh;
    }

    /// <summary>Keeps things as they were: the notice is only marked declined.</summary>
    public void DeclineMigration(string oldId)
    {
        // A declined notice no longer appears in PendingMigrations, so a second call throws.
        var notice = PendingNotice(oldId);
        notice.State = "declined";
        SaveNotices();
    }

    /// <summary>
    /// Finds only notices still pending; accepted or declined ones throw migrate_no_notice.
    /// </summary>
    private MigrationNotice PendingNotice(string oldId) => PendingMigrations.FirstOrDefault(n => n.OldId == oldId)
        ?? throw new ClientException("No pending migration notice for this contact.", "migrate_no_notice");

    /// <summary>With <see cref="AutoExcludeMigrated"/>, the old id leaves the groups this user moderates.</summary>
    private async Task ExcludeMigratedAsync(string oldId)
    {
        // Does nothing unless AutoExcludeMigrated is set. Otherwise it excludes the old id from
        // each active group we moderate where that id is still a member.
        if (!AutoExcludeMigrated) return;
        foreach (var g in _groups.Store.All.Where(g => g.Active && g.State.Moderators.Contains(_identity.DiscoveryId)
                                                        && _groups.IsMember(g.GroupId, oldId)))
            await _groups.ExcludeAsync(g, oldId);
    }
}

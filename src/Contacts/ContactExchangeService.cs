using WelroRo.Client.Crypto;
using WelroRo.Client.Identity;
using WelroRo.Client.Relay;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelroRo.Client.Contacts;

/// <summary>A relay server URL a contact card tells the other end how to reach a client at.</summary>
public class ServerEntry
{
    /// <summary>The relay's base URL.</summary>
    [JsonPropertyName("url")]
    public required string Url { get; set; }

    /// <summary>The server's priority; lower values are listed first.</summary>
    [JsonPropertyName("priority")]
    public int Priority { get; set; }
}

/// <summary>
/// A client's public self-description, exchanged during the contact-exchange
/// protocol (spec/PROTOCOL.md, Contact-exchange protocol).
/// </summary>
public class ContactCard
{
    /// <summary>User defined and unverified nickname to help client UI.</summary>
    [JsonPropertyName("nickname")]
    public required string Nickname { get; set; }

    /// <summary>The client's photo (base64-encoded JPEG bytes).</summary>
    [JsonPropertyName("photo")]
    public string? Photo { get; set; }

    /// <summary>description by user.</summary>
    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>The client's discovery id.</summary>
    [JsonPropertyName("discovery_id")]
    public required string DiscoveryId { get; set; }

    /// <summary>X25519 encryption public key, base64.</summary>
    [JsonPropertyName("encryption_public_key")]
    public required string EncryptionPublicKey { get; set; }

    /// <summary>Ed25519 signing public key, base64.</summary>
    [JsonPropertyName("signing_public_key")]
    public required string SigningPublicKey { get; set; }

    /// <summary>The Ed25519 key peers pin and revocations verify against. Base64.</summary>
    [JsonPropertyName("revocation_public_key")]
    public string? RevocationPublicKey { get; set; }

    /// <summary>Notify the relay's push endpoint when a message is deposited for this id (spec/PROTOCOL.md, "Push notifications, managed on the relay").</summary>
    [JsonPropertyName("enable_push")]
    public bool EnablePush { get; set; }

    /// <summary>The one-time code for this exchange; set only on exported cards.</summary>
    [JsonPropertyName("otc")]
    public string? Otc { get; set; }

    /// <summary>"manual" or "qr" — how the OTC was exchanged out of band.</summary>
    [JsonPropertyName("flag")]
    public string? Flag { get; set; }

    /// <summary>Card creation timestamp (Unix milliseconds), bounding how long a QR/manual OTC stays usable: a card imported via either path is rejected once its window has closed. 0 on legacy cards predating this field, which are treated as never expiring.</summary>
    [JsonPropertyName("created_at")]
    public long CreatedAt { get; set; }

    /// <summary>Card format version.</summary>
    [JsonPropertyName("version")]
    public string Version { get; set; } = "2.0";

    /// <summary>Relay server coordinates. See spec/PROTOCOL.md, "The server federation protocol".</summary>
    [JsonPropertyName("servers")]
    public List<ServerEntry> Servers { get; set; } = new();
}

/// <summary>
/// Drives the contact-exchange protocol: a locally generated OTC is shared
/// out of band on a card (<c>flag: "qr"</c> or <c>"manual"</c>); the other
/// client's contact request is encrypted with that OTC and deposited through
/// the relay, then acknowledged and confirmed the same way. The OTC itself
/// is never sent over the relay (see spec/PROTOCOL.md, OTC mechanism).
/// </summary>
public class ContactExchangeService
{
    private readonly UserIdentity _identity;
    private readonly RelayPool _relay;
    private readonly OtcEntryStore _otcEntries;
    private readonly PendingContactStore _pendingContacts;
    private readonly ContactStore _contacts;
    private readonly Action<string, string?>? _pinRevocation;
    /// <summary>
    /// Held in memory only, so manual requests awaiting the user are lost on restart even though
    /// the ack has already been sent. Keyed by discovery id, so a second request from the same id
    /// replaces the first.
    /// </summary>
    private readonly Dictionary<string, (ContactCard TheirCard, string Otc)> _pendingConfirmations = new();

    /// <summary>
    /// Fires when a contact request arrives and awaits local confirmation
    /// (the OTC's <c>flag</c> wasn't "qr").
    /// </summary>
    public event Action<ContactCard>? OnContactRequestReceived;

    /// <summary>Fires once a contact is fully confirmed (either side).</summary>
    public event Action<Contact>? OnContactConfirmed;

    /// <summary>
    /// Wires exchange to persistence: OTC secrets live in
    /// <paramref name="otcEntries"/>; outgoing contact requests are kept in
    /// <paramref name="pendingContacts"/> until acknowledged; confirmed
    /// contacts persist in <paramref name="contacts"/>.
    /// <paramref name="pinRevocation"/>, if given, is called with each
    /// confirmed contact's id and revocation key.
    /// </summary>
    public ContactExchangeService(UserIdentity identity, RelayPool relay,
        OtcEntryStore otcEntries, PendingContactStore pendingContacts, ContactStore contacts,
        Action<string, string?>? pinRevocation = null)
    {
        _pinRevocation = pinRevocation;
        _identity = identity;
        _relay = relay;
        _otcEntries = otcEntries;
        _pendingContacts = pendingContacts;
        _contacts = contacts;
        // Purging at construction bounds the trial-decryption set before any message is handled.
        PurgeExpiredCodes();
    }

    /// <summary>
    /// Drops stored OTC entries whose validity window — <see cref="QrValidity"/> /
    /// <see cref="ManualValidity"/> measured from creation, plus a retention grace —
    /// has elapsed, so trial decryption doesn't run against unbounded local state.
    /// Returns how many were removed.
    /// </summary>
    public int PurgeExpiredCodes()
    {
        var now = DateTime.UtcNow;
        var grace = TimeSpan.FromDays(7);
        // For example, a manual code is dropped 30 + 7 = 37 days after creation, and a qr code
        // after 10 minutes plus 7 days. Any flag other than "qr" gets the manual window.
        return _otcEntries.RemoveWhere(e =>
            now - e.CreatedAt > (e.Flag == "qr" ? QrValidity : ManualValidity) + grace);
    }

    /// <summary>Generates a fresh OTC, stores it locally, and returns the corresponding card to share. <paramref name="flag"/> is "qr" or "manual" (see spec/PROTOCOL.md). <paramref name="includePhoto"/> false leaves the photo off the card, e.g. to keep a QR code small.</summary>
    public ContactCard ExportCard(string flag, bool includePhoto = true)
    {
        if (flag != "manual" && flag != "qr")
        {
            throw new ArgumentException("Flag must be 'manual' or 'qr'.", nameof(flag));
        }

        // Purge here too, not only on receive: a client that only ever
        // exports cards would otherwise never clean up.
        PurgeExpiredCodes();

        var otc = OtcCrypto.GenerateOtc();
        // The code is stored before the card is returned, so a request that arrives early can
        // still be decrypted.
        _otcEntries.Add(new OtcEntry { Otc = otc, Flag = flag, CreatedAt = DateTime.UtcNow });

        var card = BuildOurCard();
        if (!includePhoto)
        {
            card.Photo = null;
        }
        card.Otc = otc;
        card.Flag = flag;
        return card;
    }

    /// <summary>
    /// Builds this client's card from its profile, without an OTC; callers
    /// add one if needed.
    /// </summary>
    /// <returns>The basic contact card specifying this client.</returns>
    public ContactCard BuildCurrentCard()
    {
        return BuildOurCard();
    }

    /// <summary>Serializes a card to the base64 string shared out of band.</summary>
    public static string SerializeCard(ContactCard card)
    {
        var json = JsonSerializer.Serialize(card);
        // Base64 over UTF-8 JSON keeps the shared string ASCII-only for QR codes and pasting.
        return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json));
    }

    /// <summary>Inverse of <see cref="SerializeCard"/>; null if the string isn't a valid card.</summary>
    public static ContactCard? DeserializeCard(string base64)
    {
        try
        {
            var json = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64));
            return JsonSerializer.Deserialize<ContactCard>(json);
        }
        catch
        {
            // Every failure, whether bad base64, bad JSON or a missing required property, becomes
            // null.
            return null;
        }
    }

    /// <summary>
    /// Imports another client's card: checks its OTC, servers and validity
    /// window, records a contact request encrypted with their OTC as pending,
    /// and tries to send it.
    /// </summary>
    public async Task ImportCardAsync(ContactCard theirCard)
    {
        if (string.IsNullOrWhiteSpace(theirCard.Otc))
        {
            throw new InvalidOperationException("Imported card has no OTC.");
        }
        if (theirCard.Servers.Count == 0)
        {
            throw new InvalidOperationException("Imported card has no server.");
        }

        // A QR/manual card's creation time bounds the OTC's validity; legacy
        // cards (0) and other flags skip this check.
        if (theirCard.CreatedAt > 0 && theirCard.Flag is "qr" or "manual")
        {
            var received = DateTimeOffset.FromUnixTimeMilliseconds(theirCard.CreatedAt).UtcDateTime;
            var window = theirCard.Flag == "qr" ? QrValidity : ManualValidity;
            // Two minutes of clock skew are allowed past the window. For example, a qr card 11
            // minutes old is accepted and one 13 minutes old is rejected.
            if (DateTime.UtcNow - received > window + TimeSpan.FromMinutes(2))
            {
                throw new ClientException(
                    "This contact card has expired: ask for a new one.",
                    "card_expired");
            }
        }

        var ourCard = BuildOurCard();
        var requestJson = JsonSerializer.Serialize(new OtcEnvelope
        {
            Type = "contact_request",
            Payload = JsonSerializer.Serialize(ourCard),
        });
        // The OTC is the key here and is not itself sent, so only the holder of the code can read
        // the request.
        var encryptedRequest = OtcCrypto.EncryptWithOtc(requestJson, theirCard.Otc);

        var pending = new PendingContact
        {
            Id = Guid.NewGuid().ToString("N"),
            TheirCard = theirCard,
            EncryptedOurCard = encryptedRequest,
            Otc = theirCard.Otc,
            CreatedAt = DateTime.UtcNow,
        };
        // Persisted before sending so that a failed send can be repeated by RetryAllPendingAsync.
        _pendingContacts.Add(pending);
        await TrySendPendingContactAsync(pending);
    }

    /// <summary>Called by the message loop when an OTC-encrypted envelope arrives.</summary>
    public async Task HandleIncomingOtcEnvelopeAsync(string fromDiscoveryId, string encryptedMessage)
    {
        // Is this from someone we sent a contact request to?
        var pending = _pendingContacts.FindByTargetId(fromDiscoveryId);
        if (pending is not null)
        {
            // For a known target only that request's OTC is tried. A message that does not decrypt
            // is dropped without error.
            var decrypted = OtcCrypto.TryDecryptWithOtc(encryptedMessage, pending.Otc);
            if (decrypted is null)
            {
                return; // skip
            }

            var envelope = JsonSerializer.Deserialize<OtcEnvelope>(decrypted);
            if (envelope?.Type == "contact_ack")
            {
                // Keep their OTC so we can decrypt their confirm message. The code is theirs, not
                // one we gave out, so its flag ("ack") is one no contact request is valid under.
                _otcEntries.Add(new OtcEntry { Otc = pending.Otc, Flag = "ack", CreatedAt = pending.CreatedAt });
                // Once acked, the request is no longer resent. Their confirm is then matched by
                // trial decryption against the OTC entry added above.
                _pendingContacts.Remove(pending.Id);
            }
            else if (envelope?.Type == "contact_confirm" && envelope.Payload is not null)
            {
                // The other person has confirmed our request — finalize our
                // half and tear down the pending request.
                var theirCard = JsonSerializer.Deserialize<ContactCard>(envelope.Payload);
                // The confirm must carry the same id and keys as the card we imported, so it
                // cannot substitute other keys.
                if (theirCard is null
                    || theirCard.DiscoveryId != pending.TheirCard.DiscoveryId
                    || theirCard.EncryptionPublicKey != pending.TheirCard.EncryptionPublicKey
                    || theirCard.SigningPublicKey != pending.TheirCard.SigningPublicKey)
                {
                    return;
                }

                _contacts.Upsert(ToContact(theirCard));
                _pendingContacts.Remove(pending.Id);
                // ToContact runs twice in this branch, so the pin callback is invoked twice.
                OnContactConfirmed?.Invoke(ToContact(theirCard));
            }
            return;
        }

        // Otherwise: it's an incoming contact request addressed to us —
        // trial-decrypt with every outstanding OTC.
        var trialResult = OtcCrypto.TryDecryptWithAnyOtc(encryptedMessage, _otcEntries.All);
        // No held code decrypts the message, so it is ignored.
        if (trialResult is null)
        {
            return;
        }

        var (matchedOtc, plaintext) = trialResult.Value;
        var otcEnvelope = JsonSerializer.Deserialize<OtcEnvelope>(plaintext);

        if (otcEnvelope?.Type == "contact_confirm" && otcEnvelope.Payload is not null)
        {
            // The sender confirmed our request — no ack to send back, just
            // finalize and tear down.
            var confirmedCard = JsonSerializer.Deserialize<ContactCard>(otcEnvelope.Payload);
            // The card's id must match the envelope sender.
            if (confirmedCard is null || confirmedCard.DiscoveryId != fromDiscoveryId)
            {
                return;
            }

            _contacts.Upsert(ToContact(confirmedCard));
            // The code is single-use once the contact is confirmed.
            _otcEntries.Remove(matchedOtc.Otc);
            OnContactConfirmed?.Invoke(ToContact(confirmedCard));
            return;
        }

        if (otcEnvelope?.Type != "contact_request" || otcEnvelope.Payload is null)
        {
            return;
        }

        var requestCard = JsonSerializer.Deserialize<ContactCard>(otcEnvelope.Payload);
        if (requestCard is null || requestCard.DiscoveryId != fromDiscoveryId)
        {
            return;
        }

        // Only requests are checked against expiry. Unlike the purge there is no grace period, and
        // a flag other than qr or manual is never valid.
        if (!IsOtcStillValid(matchedOtc))
        {
            return;
        }

        // Step 1: ack immediately, so the sender knows the request arrived.
        await SendOtcEnvelopeAsync(requestCard, matchedOtc.Otc, new OtcEnvelope { Type = "contact_ack" });

        if (matchedOtc.Flag == "qr")
        {
            // Step 2a: QR flag trusts that the sender scanned this
            // specific code — confirm immediately, no extra prompt.
            await DoConfirmAsync(requestCard, matchedOtc.Otc);
        }
        else
        {
            // Step 2b: "manual" flag means the user still has to verify
            // the request out of band before we commit — hold it until
            // ConfirmPendingAsync is called.
            _pendingConfirmations[requestCard.DiscoveryId] = (requestCard, matchedOtc.Otc);
            OnContactRequestReceived?.Invoke(requestCard);
        }
    }

    /// <summary>
    /// Called when the user accepts a "manual"-flag request previously
    /// surfaced via <see cref="OnContactRequestReceived"/>.
    /// </summary>
    public async Task ConfirmPendingAsync(string discoveryId)
    {
        // The entry is removed before confirming, so if DoConfirmAsync throws the pending request
        // is gone.
        if (!_pendingConfirmations.Remove(discoveryId, out var pending))
        {
            throw new InvalidOperationException("No pending confirmation for this id.");
        }

        await DoConfirmAsync(pending.TheirCard, pending.Otc);
    }

    public IEnumerable<ContactCard> PendingConfirmations => _pendingConfirmations.Values.Select(v => v.TheirCard);

    private async Task DoConfirmAsync(ContactCard theirCard, string otc)
    {
        var contact = ToContact(theirCard);
        // The contact is stored and the code removed before sending, so a failed send still leaves
        // the contact confirmed locally.
        _contacts.Upsert(contact);
        _otcEntries.Remove(otc);

        // Step 3: send our card back as confirmation, encrypted with the
        // same OTC.
        var ourCard = BuildOurCard();
        var confirmEnvelope = new OtcEnvelope
        {
            Type = "contact_confirm",
            Payload = JsonSerializer.Serialize(ourCard),
        };
        await SendOtcEnvelopeAsync(theirCard, otc, confirmEnvelope);

        OnContactConfirmed?.Invoke(contact);
    }

    /// <summary>
    /// Re-deposits every contact request we've sent but heard nothing back
    /// on — safe to call once on startup and again whenever connectivity is
    /// plausibly restored.
    /// </summary>
    public async Task RetryAllPendingAsync()
    {
        // Iterates over a copy because the sends update the store.
        foreach (var pending in _pendingContacts.All.ToList())
        {
            await TrySendPendingContactAsync(pending);
        }
    }

    private async Task TrySendPendingContactAsync(PendingContact pc)
    {
        var toId = pc.TheirCard.DiscoveryId;
        // Ts is DateTime ticks (100 ns units since year 1), not Unix time.
        var envelope = new Envelope
        {
            From = _identity.DiscoveryId,
            To = toId,
            Crypto = RelayPool.Crypto.Otc,
            Msg = pc.EncryptedOurCard,
            Ts = DateTime.UtcNow.Ticks,
        };

        // An unreachable relay does not throw: the pool skips it and reports the outcome, so the
        // attempt is recorded and a retry goes on to the next pending request.
        await _relay.SendAsync(_relay.Candidates(pc.TheirCard.Servers), envelope);
        _pendingContacts.TouchLastAttempt(pc.Id);
    }

    private async Task SendOtcEnvelopeAsync(ContactCard theirCard, string otc, OtcEnvelope otcEnv)
    {
        var json = JsonSerializer.Serialize(otcEnv);
        var encrypted = OtcCrypto.EncryptWithOtc(json, otc);

        var envelope = new Envelope
        {
            From = _identity.DiscoveryId,
            To = theirCard.DiscoveryId,
            Crypto = RelayPool.Crypto.Otc,
            Msg = encrypted,
            Ts = DateTime.UtcNow.Ticks,
        };

        await _relay.SendAsync(_relay.Candidates(theirCard.Servers), envelope);
    }

    private bool IsOtcStillValid(OtcEntry entry)
    {
        var age = DateTime.UtcNow - entry.CreatedAt;
        // Unknown or missing flags are never valid.
        return entry.Flag switch
        {
            "qr" => age <= QrValidity,
            "manual" => age <= ManualValidity,
            _ => false,
        };
    }

    /// <summary>Builds this client's own card entirely from its local profile — every field the receiving end uses to verify/pin us.</summary>
    private ContactCard BuildOurCard()
    {
        // Without a nickname, the discovery id must be at least 8 characters, or the range throws.
        return new ContactCard
        {
            // Without a nickname, fall back to the first 8 characters of
            // the discovery id.
            Nickname = _identity.Nickname ?? _identity.DiscoveryId[..8],
            Photo = _identity.Photo,
            Description = _identity.Description,
            DiscoveryId = _identity.DiscoveryId,
            EncryptionPublicKey = Convert.ToBase64String(_identity.EncryptionPublicKey),
            SigningPublicKey = Convert.ToBase64String(_identity.SigningPublicKey),
            RevocationPublicKey = _identity.RevocationPublicKey is null ? null : Convert.ToBase64String(_identity.RevocationPublicKey),
            Servers = _identity.Servers.OrderBy(s => s.Priority).Select(s => new ServerEntry
            {
                Url = s.Url,
                Priority = s.Priority,
            }).ToList(),
            EnablePush = false,
            CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
    }

    /// <summary>Converts a confirmed card to the other person's local contact entry, pinning their revocation key first.</summary>
    private Contact ToContact(ContactCard card)
    {
        // Pin even when the card carries no revocation key: the absence is
        // recorded too, and the pin holder decides what it means.
        _pinRevocation?.Invoke(card.DiscoveryId, card.RevocationPublicKey);
        return CardToContact(card);
    }

    /// <summary>Maps a card's fields to a contact record; pinning is left to <see cref="ToContact"/>.</summary>
    internal static Contact CardToContact(ContactCard card)
    {
        return new Contact
        {
            DiscoveryId = card.DiscoveryId,
            Nickname = card.Nickname,
            Photo = card.Photo,
            Description = card.Description,
            EncryptionPublicKey = card.EncryptionPublicKey,
            SigningPublicKey = card.SigningPublicKey,
            Servers = card.Servers,
            ConfirmedAt = DateTime.UtcNow,
        };
    }

    /// <summary>
    /// Shared by import expiry, the validity check and the purge, so changing it moves all three.
    /// </summary>
    private static readonly TimeSpan QrValidity = TimeSpan.FromMinutes(10);

    private static readonly TimeSpan ManualValidity = TimeSpan.FromDays(30);
}

using System.Text.Json;
using System.Text.Json.Serialization;
using WelroRo.Client.Storage;

namespace WelroRo.Client.Outbox;

/// <summary>A message this device has queued or sent that its recipient has not acknowledged
/// yet.</summary>
public class PendingMessage
{
    [JsonPropertyName("id")] public required string Id { get; set; }
    [JsonPropertyName("to")] public required string To { get; set; }
    [JsonPropertyName("text")] public required string Text { get; set; }
    [JsonPropertyName("ts")] public long Ts { get; set; }
    [JsonPropertyName("reply_to")] public string? ReplyToId { get; set; }

    /// <summary>The recipient's encryption key at send time.</summary>
    [JsonPropertyName("recipient_enc_key")] public string? RecipientEncKey { get; set; }

    /// <summary>The recipient's servers at send time.</summary>
    [JsonPropertyName("recipient_servers")] public List<Contacts.ServerEntry>? RecipientServers { get; set; }

    /// <summary>When the message was last sent; null while it is unsent.</summary>
    [JsonPropertyName("sent_at")] public DateTime? SentAt { get; set; }

    /// <summary>How many times the message has been re-sent after its first send.</summary>
    [JsonPropertyName("resends")] public int Resends { get; set; }

    /// <summary>When a delivery or re-send was last started, whether or not it succeeded.</summary>
    [JsonPropertyName("last_attempt_at")] public DateTime? LastAttemptAt { get; set; }

    /// <summary>The kind of record; "message" by default.</summary>
    [JsonPropertyName("type")] public string Type { get; set; } = "message";
    [JsonPropertyName("created_at")] public DateTime CreatedAt { get; set; }
}

/// <summary>Messages this device has sent but that no contact has acknowledged yet, kept in the
/// profile database.</summary>
public class PendingMessageStore
{
    private readonly DocCollection<PendingMessage> _docs;
    /// <summary>
    /// In-memory copy of the outbox. Every change writes the whole list back through Save, so this
    /// list and the stored rows match after each call.
    /// </summary>
    private readonly List<PendingMessage> _pending;

    public PendingMessageStore(ClientDatabase db)
    {
        // Rows are keyed by message Id, so the Id is what ties a list entry to its stored row.
        _docs = new DocCollection<PendingMessage>(db, "outbox", m => m.Id);
        _pending = _docs.Load();
    }

    /// <summary>Test/migration convenience: open the profile and wrap it.</summary>
    internal PendingMessageStore(string profileDir)
        : this(ClientDatabase.Open(profileDir)) { }

    /// <summary>
    /// This is the live list, so callers see later changes without asking again.
    /// </summary>
    public IReadOnlyList<PendingMessage> All => _pending;

    public void Add(PendingMessage message)
    {
        // The message is appended as given. A repeated Id is not checked here.
        _pending.Add(message);
        Save();
    }

    /// <summary>Messages with no recorded send yet - the only ones a send trigger should retry.</summary>
    public IEnumerable<PendingMessage> Unsent => _pending.Where(p => p.SentAt is null);

    /// <summary>Records that a message was sent now.</summary>
    public void MarkSent(string id)
    {
        // An unknown id is ignored and nothing is saved.
        var pending = _pending.Find(p => p.Id == id);
        if (pending is null) return;
        pending.SentAt = DateTime.UtcNow;
        Save();
    }

    /// <summary>Records a re-send of a message: bumps its count and sets its send time to now.</summary>
    public void MarkResent(string id)
    {
        var pending = _pending.Find(p => p.Id == id);
        if (pending is null) return;
        // A re-send moves SentAt forward, so SentAt holds the latest send rather than the first.
        pending.SentAt = DateTime.UtcNow;
        pending.Resends++;
        Save();
    }

    /// <summary>Clears a message's send time, so it is retried.</summary>
    public void MarkUnsent(string id)
    {
        // Once SentAt is null the message shows up in Unsent again.
        var pending = _pending.Find(p => p.Id == id);
        if (pending is null) return;
        pending.SentAt = null;
        Save();
    }

    /// <summary>Retires outbox messages to contact <paramref name="contactId"/> that have been
    /// acknowledged. Restricted to that contact on purpose: the ack set only covers messages
    /// sent to the acknowledging peer.</summary>
    public void Acknowledge(string contactId, IEnumerable<string> ids)
    {
        // Duplicate ids fold into one. An id that belongs to another contact's message removes
        // nothing.
        var acked = ids.ToHashSet();
        if (_pending.RemoveAll(m => m.To == contactId && acked.Contains(m.Id)) > 0)
            Save();
    }

    /// <summary>Replaces the text of a message that has not been sent yet. Returns false if
    /// there is no such message.</summary>
    public bool SetText(string id, string text)
    {
        // Only unsent messages can be edited. A sent one returns false even though it is still in
        // the outbox.
        var pending = _pending.Find(p => p.Id == id && p.SentAt is null);
        if (pending is null) return false;
        pending.Text = text;
        Save();
        return true;
    }

    public void Remove(string id)
    {
        // This saves even when no message matched.
        _pending.RemoveAll(m => m.Id == id);
        Save();
    }

    /// <summary>Drops everything queued for one contact.</summary>
    public void RemoveFor(string recipientId)
    {
        // Only saves when something was actually removed.
        if (_pending.RemoveAll(m => m.To == recipientId) > 0)
            Save();
    }

    /// <summary>Stamps the moment a delivery or re-send of this message was started.</summary>
    public void TouchLastAttempt(string id)
    {
        // Unlike SentAt, this stamp is set whether or not the attempt succeeds.
        var pending = _pending.Find(p => p.Id == id);
        if (pending is null) return;
        pending.LastAttemptAt = DateTime.UtcNow;
        Save();
    }

    /// <summary>
    /// Writes the full list each time, so the cost grows with the outbox size.
    /// </summary>
    private void Save() => _docs.Save(_pending);
}

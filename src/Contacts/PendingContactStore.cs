/*
 * Keeps pending contact requests in a list loaded once from the "pending_contacts" collection,
 * keyed by Id; each change edits the list and then saves the whole list back right away.
 */
using WelroRo.Client.Storage;

namespace WelroRo.Client.Contacts;

/// <summary>
/// Database-backed store for contacts we requested but that are not yet confirmed.
/// </summary>
public class PendingContactStore
{
    private readonly DocCollection<PendingContact> _docs;
    private readonly List<PendingContact> _pending;

    public PendingContactStore(ClientDatabase db)
    {
        _docs = new DocCollection<PendingContact>(db, "pending_contacts", p => p.Id);
        _pending = _docs.Load();
    }

    internal PendingContactStore(string profileDir) : this(ClientDatabase.Open(profileDir)) { }

    public IReadOnlyList<PendingContact> All => _pending;

    /// <summary>
    /// Returns the first request whose card has this discovery ID, or null if none does.
    /// </summary>
    public PendingContact? FindByTargetId(string discoveryId)
        => _pending.Find(p => p.TheirCard.DiscoveryId == discoveryId);

    public void Add(PendingContact pc)
    {
        _pending.Add(pc);
        Save();
    }

    public void Remove(string id)
    {
        // Saves even when no request had this id.
        _pending.RemoveAll(p => p.Id == id);
        Save();
    }

    public void TouchLastAttempt(string id)
    {
        var pc = _pending.Find(p => p.Id == id);
        // An unknown id returns without saving.
        if (pc is null) return;
        pc.LastAttemptAt = DateTime.UtcNow;
        Save();
    }

    private void Save() => _docs.Save(_pending);
}

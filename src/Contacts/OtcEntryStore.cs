using WelroRo.Client.Storage;

namespace WelroRo.Client.Contacts;

/// <summary>Store for the OTCs we have generated and not yet used or expired.</summary>
public class OtcEntryStore
{
    private readonly DocCollection<OtcEntry> _docs;
    private readonly List<OtcEntry> _entries;

    public OtcEntryStore(ClientDatabase db)
    {
        // Entries are keyed by their OTC string.
        _docs = new DocCollection<OtcEntry>(db, "otc_entries", e => e.Otc);
        _entries = _docs.Load();
    }

    internal OtcEntryStore(string profileDir) : this(ClientDatabase.Open(profileDir)) { }

    public IReadOnlyList<OtcEntry> All => _entries;

    public void Add(OtcEntry entry)
    {
        // Add does not check for duplicates, so the same OTC added twice appears twice in the
        // list.
        _entries.Add(entry);
        Save();
    }

    public void Remove(string otc)
    {
        // Every entry with this OTC is removed. The list is saved even when nothing matched.
        _entries.RemoveAll(e => e.Otc == otc);
        Save();
    }

    /// <summary>Remove every entry matching <paramref name="expired"/>; returns how many were removed.</summary>
    public int RemoveWhere(Func<OtcEntry, bool> expired)
    {
        // The list is saved only when something was actually removed.
        var removed = _entries.RemoveAll(e => expired(e));
        if (removed > 0)
            Save();
        return removed;
    }

    private void Save() => _docs.Save(_entries);
}

using WelroRo.Client.Storage;
using System.Text.Json.Serialization;

namespace WelroRo.Client.Contacts;

/// <summary>
/// What remains of an archived contact: just enough to still put a name to
/// their id — never their keys or servers.
/// </summary>
public class ArchivedContact
{
    /// <summary>The contact's discovery id.</summary>
    [JsonPropertyName("id")]
    public required string DiscoveryId { get; set; }

    /// <summary>Their photo (base64), if they had one.</summary>
    [JsonPropertyName("photo")]
    public string? Photo { get; set; }

    /// <summary>The nickname they were known by.</summary>
    [JsonPropertyName("nickname")]
    public string Nickname { get; set; } = "";

    /// <summary>When the contact was archived.</summary>
    [JsonPropertyName("at")]
    public DateTime ArchivedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>The store of archived contacts, persisted as a document collection keyed by discovery id.</summary>
public class ArchivedContactStore
{
    private readonly DocCollection<ArchivedContact> _docs;
    /// <summary>
    /// The list has no lock and All hands it out directly, so callers see later changes.
    /// </summary>
    private readonly List<ArchivedContact> _items;

    /// <summary>Opens the store against the shared profile database (<c>db</c>).</summary>
    public ArchivedContactStore(Storage.ClientDatabase db)
    {
        _docs = new DocCollection<ArchivedContact>(db, "archived_contacts", c => c.DiscoveryId);
        _items = _docs.Load();
    }

    /// <summary>File-backed-directory-style constructor for tests: <paramref name="profileDir"/> is itself the open-database folder.</summary>
    internal ArchivedContactStore(string profileDir) : this(ClientDatabase.Open(profileDir)) { }

    /// <summary>Every archived contact.</summary>
    public IReadOnlyList<ArchivedContact> All => _items;

    /// <summary>The archived contact with this id, if held.</summary>
    public ArchivedContact? Find(string discoveryId)
        => _items.Find(c => c.DiscoveryId == discoveryId);

    /// <summary>Add (or replace) an entry; persisted immediately.</summary>
    public void Add(ArchivedContact c)
    {
        // Remove-then-add keeps one entry per discovery id, the collection's key. A replaced entry
        // moves to the end.
        _items.RemoveAll(x => x.DiscoveryId == c.DiscoveryId);
        _items.Add(c);
        _docs.Save(_items);
    }

    /// <summary>Remove an entry; false if there was none.</summary>
    public bool Remove(string discoveryId)
    {
        // The write is skipped when nothing matched.
        if (_items.RemoveAll(c => c.DiscoveryId == discoveryId) == 0)
        {
            return false;
        }

        _docs.Save(_items);
        return true;
    }
}

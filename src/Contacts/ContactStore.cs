using WelroRo.Client.Storage;

namespace WelroRo.Client.Contacts;

/// <summary>
/// Confirmed contacts, persisted as a document collection keyed by
/// <see cref="Contact.DiscoveryId"/>, the client's source of which keys and
/// relay servers a given discovery id is allowed to reach (see
/// spec/PROTOCOL.md, Contact-exchange protocol).
/// </summary>
public class ContactStore
{
    private readonly DocCollection<Contact> _docs;
    /// <summary>
    /// Unlocked list, and All exposes it directly to callers.
    /// </summary>
    private readonly List<Contact> _contacts;

    /// <summary>Opens the store against the shared profile database (<c>spec/PROTOCOL.md</c>, "Client profile database").</summary>
    public ContactStore(Storage.ClientDatabase db)
    {
        _docs = new DocCollection<Contact>(db, "contacts", c => c.DiscoveryId);
        _contacts = _docs.Load();
    }

    /// <summary>Every contact ever added, archived ones included.</summary>
    public IReadOnlyList<Contact> All => _contacts;

    /// <summary>File-backed-directory-style constructor for tests: <paramref name="profileDir"/> is itself the open-database folder.</summary>
    internal ContactStore(string profileDir) : this(ClientDatabase.Open(profileDir)) { }

    /// <summary>The contact with this exact discovery id, if one exists.</summary>
    public Contact? FindById(string discoveryId)
    {
        // Exact, case-sensitive match.
        return _contacts.Find(c => c.DiscoveryId == discoveryId);
    }

    /// <summary>The contact whose display name matches <paramref name="nickname"/> (case-insensitively); failing that, the one whose nickname does; or null.</summary>
    public Contact? FindByNickname(string nickname)
        => _contacts.Find(c => string.Equals(c.DisplayName, nickname, StringComparison.OrdinalIgnoreCase))
            ?? _contacts.Find(c => string.Equals(c.Nickname, nickname, StringComparison.OrdinalIgnoreCase));

    /// <summary>Adds or replaces a contact, keyed by <see cref="Contact.DiscoveryId"/> (the exchange protocol calls this once per newly completed exchange).</summary>
    public void Upsert(Contact contact)
    {
        // Remove-then-add keeps one contact per discovery id; a replaced contact moves to the end
        // of All.
        _contacts.RemoveAll(c => c.DiscoveryId == contact.DiscoveryId);
        _contacts.Add(contact);
        Save();
    }

    /// <summary>Removes the contact with this discovery id; a no-op (returns false) if not present.</summary>
    public bool Remove(string discoveryId)
    {
        // The write is skipped when nothing matched.
        if (_contacts.RemoveAll(c => c.DiscoveryId == discoveryId) == 0)
        {
            return false;
        }

        Save();
        return true;
    }

    private void Save()
    {
        _docs.Save(_contacts);
    }
}

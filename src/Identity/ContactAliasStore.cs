using System.Text.Json;
using WelroRo.Client.Storage;

namespace WelroRo.Client.Identity;

/// <summary>A local address book: maps a human-friendly name to a discovery id. The name is
/// only used locally.</summary>
public class ContactAliasStore
{
    private readonly DocCollection<Alias> _docs;
    /// <summary>
    /// Maps each name to exactly one discovery id. Setting a name again keeps only the last id.
    /// </summary>
    private readonly Dictionary<string, string> _aliases;

    public ContactAliasStore(ClientDatabase db)
    {
        _docs = new DocCollection<Alias>(db, "aliases", a => a.Name);
        // ToDictionary throws if the stored rows repeat a name.
        _aliases = _docs.Load().ToDictionary(a => a.Name, a => a.Id);
    }

    /// <summary>Test/migration convenience: open the profile and wrap it.</summary>
    internal ContactAliasStore(string profileDir)
        : this(ClientDatabase.Open(profileDir)) { }

    public void Set(string name, string discoveryId)
    {
        // Overwrites any earlier id under this name.
        _aliases[name] = discoveryId;
        Save();
    }

    /// <summary>
    /// Names are matched exactly and case-sensitively, as Dictionary's default comparer does.
    /// </summary>
    public IReadOnlyDictionary<string, string> All => _aliases;

    /// <summary>Returns the discovery id stored under the nickname <paramref name="nameOrId"/>
    /// (exact match), or <paramref name="nameOrId"/> unchanged if there is no such nickname.</summary>
    public string Resolve(string nameOrId) =>
        _aliases.TryGetValue(nameOrId, out var alias) ? alias : nameOrId;

    /// <summary>
    /// Rebuilds every row from the dictionary, so the stored set always mirrors it.
    /// </summary>
    private void Save()
        => _docs.Save(_aliases.Select(kv => new Alias(kv.Key, kv.Value)));

    private sealed record Alias(string Name, string Id);
}

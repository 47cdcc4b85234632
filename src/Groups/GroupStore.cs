using WelroRo.Client.Storage;
using System.Text.Json;

namespace WelroRo.Client.Groups;

/// <summary>
/// Every group this client belongs to, its pending group invitations and its
/// group suggestions, each persisted as a document collection in the shared
/// profile database.
/// </summary>
public class GroupStore
{
    /// <summary>
    /// Each collection is loaded once into a list that serves as the working copy. Storage is
    /// written only through the Save calls, so a list edit without a following save is lost on
    /// restart.
    /// </summary>
    private readonly DocCollection<GroupRecord> _docs;
    private readonly List<GroupRecord> _groups;
    private readonly DocCollection<PendingGroupInvite> _inviteDocs;
    private readonly List<PendingGroupInvite> _invites;
    private readonly DocCollection<GroupSuggestion> _suggestionDocs;
    private readonly List<GroupSuggestion> _suggestions;
    /// <summary>
    /// One lock guards all three lists. Add and Remove call Save while holding it, and Monitor
    /// locks allow the same thread to re-enter.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>Opens the store against the shared profile database (<c>spec/PROTOCOL.md</c>, "Client profile database").</summary>
    public GroupStore(Storage.ClientDatabase db)
    {
        _docs = new DocCollection<GroupRecord>(db, "groups", g => g.GroupId);
        _groups = _docs.Load();
        _inviteDocs = new DocCollection<PendingGroupInvite>(db, "group_invites", i => i.GroupId);
        _invites = _inviteDocs.Load();
        _suggestionDocs = new DocCollection<GroupSuggestion>(db, "group_suggestions", s => s.Key);
        _suggestions = _suggestionDocs.Load();
    }

    /// <summary>File-backed-directory-style constructor for tests: <paramref name="profileDir"/> is itself the open-database folder.</summary>
    internal GroupStore(string profileDir) : this(Storage.ClientDatabase.Open(profileDir)) { }

    /// <summary>Every known group, in insertion order.</summary>
    public IReadOnlyList<GroupRecord> All
    {
        // Returns a copy so callers can enumerate it outside the lock while other threads add or
        // remove groups.
        get { lock (_lock) { return _groups.ToList(); } }
    }

    /// <summary>The group with this id, or <c>null</c>.</summary>
    public GroupRecord? Find(string groupId)
    {
        lock (_lock)
        {
            return _groups.Find(g => g.GroupId == groupId);
        }
    }

    /// <summary>
    /// The group with this exact id; failing that, the only group whose name
    /// matches exactly (case-insensitively); failing that, the only group whose
    /// id starts with <paramref name="idOrName"/>. <c>null</c> when none or more
    /// than one match.
    /// </summary>
    public GroupRecord? Resolve(string idOrName)
    {
        lock (_lock)
        {
            // The order matters: an exact id wins even if another group's name is the same string.
            // The name and prefix steps give null when the match is ambiguous. For example, with
            // ids "a1b2" and "a1c3", "a1" gives null and "a1b" resolves.
            return _groups.Find(g => g.GroupId == idOrName)
                ?? SoleMatch(_groups.Where(g => string.Equals(g.Name, idOrName, StringComparison.OrdinalIgnoreCase)))
                ?? SoleMatch(_groups.Where(g => g.GroupId.StartsWith(idOrName, StringComparison.OrdinalIgnoreCase)));
        }
    }

    /// <summary>
    /// The matches are materialized so they can be counted. An empty list and a list of two or more
    /// both give null.
    /// </summary>
    private static GroupRecord? SoleMatch(IEnumerable<GroupRecord> matches)
    {
        var list = matches.ToList();
        return list.Count == 1 ? list[0] : null;
    }

    /// <summary>Adds a group record.</summary>
    public void Add(GroupRecord record)
    {
        lock (_lock)
        {
            // The id is not checked, so adding the same id twice keeps both records in the list.
            _groups.Add(record);
            Save();
        }
    }

    /// <summary>Removes a group record; a no-op if not present.</summary>
    public void Remove(string groupId)
    {
        lock (_lock)
        {
            // Saves even when nothing matched.
            _groups.RemoveAll(g => g.GroupId == groupId);
            Save();
        }
    }

    /// <summary>Persists the group records immediately.</summary>
    public void Save()
    {
        lock (_lock)
        {
            _docs.Save(_groups);
        }
    }

    /// <summary>Every pending invitation that hasn't been declined (<c>spec/groups.md</c> "Adding a member").</summary>
    public IReadOnlyList<PendingGroupInvite> Invites
    {
        // Declined invitations stay stored so FindInvite still sees them; they are filtered out
        // only here.
        get { lock (_lock) { return _invites.Where(i => !i.Declined).ToList(); } }
    }

    /// <summary>The pending invitation for this group, if any (declined ones included).</summary>
    public PendingGroupInvite? FindInvite(string groupId)
    {
        lock (_lock)
        {
            return _invites.Find(i => i.GroupId == groupId);
        }
    }

    /// <summary>Adds a pending invitation, replacing any existing one for the same group (e.g. a re-sent invite).</summary>
    public void AddInvite(PendingGroupInvite invite)
    {
        lock (_lock)
        {
            // Removing first keeps at most one invitation per group, matching the collection's
            // group-id key.
            _invites.RemoveAll(i => i.GroupId == invite.GroupId);
            _invites.Add(invite);
            _inviteDocs.Save(_invites);
        }
    }

    /// <summary>Removes the pending invitation for this group; a no-op if none exists.</summary>
    public void RemoveInvite(string groupId)
    {
        lock (_lock)
        {
            _invites.RemoveAll(i => i.GroupId == groupId);
            _inviteDocs.Save(_invites);
        }
    }

    /// <summary>Every group suggestion still held.</summary>
    public IReadOnlyList<GroupSuggestion> Suggestions
    {
        get { lock (_lock) { return _suggestions.ToList(); } }
    }

    /// <summary>The suggestion for this group and queried candidate, if any. Matched on <em>both</em>, never on the group alone.</summary>
    public GroupSuggestion? FindSuggestion(string groupId, string candidateId)
    {
        lock (_lock)
        {
            // A group can hold suggestions for several candidates, so both ids are compared.
            return _suggestions.Find(s => s.GroupId == groupId && s.Candidate.DiscoveryId == candidateId);
        }
    }

    /// <summary>Add a suggestion, replacing any existing one with the same key — a re-listing, not a second entry.</summary>
    public void AddSuggestion(GroupSuggestion s)
    {
        lock (_lock)
        {
            // Key is the collection's document key, and replacing by it keeps one document per
            // key.
            _suggestions.RemoveAll(x => x.Key == s.Key);
            _suggestions.Add(s);
            _suggestionDocs.Save(_suggestions);
        }
    }

    /// <summary>Remove a suggestion, matched on (group, candidate); a no-op if none exists for that exact pair.</summary>
    public void RemoveSuggestion(string groupId, string candidateId)
    {
        lock (_lock)
        {
            _suggestions.RemoveAll(s => s.GroupId == groupId && s.Candidate.DiscoveryId == candidateId);
            _suggestionDocs.Save(_suggestions);
        }
    }

    /// <summary>Persists the invitation collection immediately, for callers that change an invitation in place.</summary>
    public void SaveInvites()
    {
        lock (_lock)
        {
            // Invitations are mutable objects shared with callers, and in-place changes reach
            // storage only through this call.
            _inviteDocs.Save(_invites);
        }
    }
}

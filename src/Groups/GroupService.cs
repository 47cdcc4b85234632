using System.Security.Cryptography;
using System.Text.Json;
using WelroRo.Client.Contacts;
using WelroRo.Client.Identity;

namespace WelroRo.Client.Groups;

/// <summary>
/// Groups without a server of their own (doc §17): every member holds the group state, which
/// only a moderator changes, by sending the whole new version to every member as a
/// <c>group_state</c> letter. Posts go to each member as a sealed envelope with the author's
/// next sequence number; the author keeps its recent posts and sends a member what it missed
/// once that member can be reached again (<see cref="SyncAllAsync"/>).
/// </summary>
public class GroupService(
    UserIdentity identity,
    GroupStore store,
    IGroupTransport transport,
    Func<string, bool> isContact,
    Action<string> notify,
    Func<string, bool> isProvisioner)
{
    private const string TypeState = "group_state";
    private const string TypeProfile = "group_profile";
    private const string TypeLeave = "group_leave";
    /// <summary>How many of its own posts a member keeps for members that were away.</summary>
    private const int LogKept = 500;

    private readonly object _lock = new();

    /// <summary>An invitation waits in <see cref="GroupStore.Invites"/> until it is accepted.</summary>
    public bool RequireInvitationApproval { get; set; }

    /// <summary>A post, edit, retraction or reaction: group id, author, ts, type, payload, reply-to.</summary>
    public event Action<string, string, long, string, string, string?>? OnMessage;

    /// <summary>Pins a member's revocation key (id, key); false when another one is pinned.</summary>
    public Func<string, string, bool>? PinRevocation { get; set; }

    public GroupStore Store => store;

    public static bool IsGroupLetter(string type) => type is TypeState or TypeProfile or TypeLeave;

    public IReadOnlyList<GroupMember> Members(GroupRecord rec) => rec.State.Members;

    public IReadOnlyList<string> Bans(GroupRecord rec) => rec.State.Bans;

    public GroupStateData CurrentState(GroupRecord rec) => rec.State;

    public string? GroupPhoto(GroupRecord rec) => rec.State.Photo;

    public bool IsMember(string groupId, string id) =>
        store.Find(groupId)?.State.Members.Any(m => m.DiscoveryId == id) == true;

    /// <summary>A member of any group with this id, other than oneself.</summary>
    public GroupMember? FindMember(string id) => id == identity.DiscoveryId
        ? null
        : store.All.SelectMany(g => g.State.Members).FirstOrDefault(m => m.DiscoveryId == id);

    /// <summary>The sequence number of one's own post at this time, or 0.</summary>
    public long SeqOf(string groupId, string author, long ts)
    {
        if (author != identity.DiscoveryId || store.Find(groupId) is not { } rec) return 0;
        lock (_lock) return rec.Log.FirstOrDefault(p => p.Ts == ts)?.Seq ?? 0;
    }

    /// <summary>A deleted post of one's own is kept out of what is sent again.</summary>
    public void Redact(string groupId, string author, long ts, long seq)
    {
        if (author != identity.DiscoveryId || store.Find(groupId) is not { } rec) return;
        lock (_lock)
        {
            foreach (var post in rec.Log.Where(p => p.Ts == ts || (seq > 0 && p.Seq == seq)))
                post.Payload = "";
            store.Save();
        }
    }

    /// <summary>Removes a group from this device.</summary>
    public void Forget(GroupRecord rec)
    {
        store.Remove(rec.GroupId);
        store.RemoveInvite(rec.GroupId);
    }

    // --- Changes of the state ---

    public async Task<GroupRecord> CreateAsync(string name, List<GroupMember> members)
    {
        var me = Me(identity.Nickname ?? identity.DiscoveryId[..8]);
        var state = new GroupStateData
        {
            GroupId = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
            Name = name,
            Members = [me, .. members.Where(m => m.DiscoveryId != me.DiscoveryId).DistinctBy(m => m.DiscoveryId)],
            Moderators = [me.DiscoveryId],
            CreatedBy = me.DiscoveryId,
            Version = 1,
        };
        var rec = new GroupRecord { GroupId = state.GroupId, Name = name, State = state };
        store.Add(rec);
        await SendStateAsync(state, state.Members);
        return rec;
    }

    public Task AddMemberAsync(GroupRecord rec, GroupMember member) => ChangeAsync(rec, s =>
    {
        if (s.Members.Any(m => m.DiscoveryId == member.DiscoveryId))
            throw new ClientException($"{member.Nickname} is already in '{rec.Name}'.", "group_member_already");
        s.Members.Add(member);
        s.Bans.Remove(member.DiscoveryId);
    });

    /// <summary>Changes the name and photo; a null name keeps it, <paramref name="removePhoto"/> drops the photo.</summary>
    public Task SetProfileAsync(GroupRecord rec, string? name, string? photo, bool removePhoto) => ChangeAsync(rec, s =>
    {
        if (name is not null) s.Name = name;
        if (removePhoto) s.Photo = null;
        else if (photo is not null) s.Photo = photo;
    });

    public Task TransferCreatorAsync(GroupRecord rec, string successorId) => ChangeAsync(rec, s =>
    {
        if (s.CreatedBy != identity.DiscoveryId)
            throw new ClientException("Only the creator can hand the group over.", "group_not_creator");
        if (s.Members.All(m => m.DiscoveryId != successorId))
            throw new ClientException($"'{successorId}' is not a member of '{rec.Name}'.", "group_not_member");
        s.CreatedBy = successorId;
        if (!s.Moderators.Contains(successorId)) s.Moderators.Add(successorId);
    });

    public Task DemoteAsync(GroupRecord rec, string memberId) => ChangeAsync(rec, s =>
    {
        s.Moderators.Remove(memberId);
        KeepAModerator(s, memberId);
    });

    /// <summary>Takes a member out of the group (one that moved to a new identity).</summary>
    internal Task ExcludeAsync(GroupRecord rec, string memberId) => ChangeAsync(rec, s => WithoutMember(s, memberId));

    /// <summary>Leaves a group: a moderator sends the state without itself, anyone else asks the moderators to.</summary>
    public async Task LeaveAsync(GroupRecord rec)
    {
        var me = identity.DiscoveryId;
        if (rec.State.Moderators.Contains(me))
            await ChangeAsync(rec, s => WithoutMember(s, me));
        else
            foreach (var m in rec.State.Members.Where(m => rec.State.Moderators.Contains(m.DiscoveryId)))
                await transport.SendLetterAsync(m, TypeLeave, JsonSerializer.Serialize(new GroupStateLetter { State = rec.GroupId }), true);
        lock (_lock)
        {
            rec.Active = false;
            store.Save();
        }
    }

    private static void WithoutMember(GroupStateData s, string id)
    {
        s.Members.RemoveAll(m => m.DiscoveryId == id);
        s.Moderators.Remove(id);
        KeepAModerator(s, id);
    }

    /// <summary>A group is never left without a moderator while it has members: the first other than the one stepping down.</summary>
    private static void KeepAModerator(GroupStateData s, string steppingDown)
    {
        if (s.Moderators.Count == 0 && s.Members.Count > 0)
            s.Moderators.Add((s.Members.FirstOrDefault(m => m.DiscoveryId != steppingDown) ?? s.Members[0]).DiscoveryId);
    }

    /// <summary>
    /// Takes a new version of the state. A member new to it counts as having every post already in
    /// one's log: only later ones reach them.
    /// </summary>
    private static void Adopt(GroupRecord rec, GroupStateData next)
    {
        var last = rec.Log.LastOrDefault()?.Seq ?? 0;
        foreach (var m in next.Members.Where(m => rec.State.Members.All(o => o.DiscoveryId != m.DiscoveryId)))
            rec.Delivered[m.DiscoveryId] = last;
        rec.State = next;
        rec.Name = next.Name;
    }

    private PendingGroupInvite InviteTo(string groupId) => store.FindInvite(groupId)
        ?? throw new ClientException("No invitation to this group.", "group_no_invite");

    /// <summary>Joins a group one was invited to.</summary>
    public async Task<GroupRecord> AcceptInviteAsync(string groupId)
    {
        var invite = InviteTo(groupId);
        store.RemoveInvite(groupId);
        var rec = Join(invite.State);
        await PublishMyProfileAsync(identity.Nickname ?? identity.DiscoveryId[..8], null, null, [groupId]);
        return rec;
    }

    public void DeclineInvite(string groupId)
    {
        var invite = InviteTo(groupId);
        invite.Declined = true;
        store.SaveInvites();
    }

    private GroupRecord Join(GroupStateData state)
    {
        lock (_lock)
        {
            var rec = store.Find(state.GroupId);
            if (rec is null)
                store.Add(rec = new GroupRecord { GroupId = state.GroupId, Name = state.Name, State = state });
            else
            {
                Adopt(rec, state);
                rec.Active = true;
                store.Save();
            }
            return rec;
        }
    }

    /// <summary>A moderator's change: the next version goes to every member, old and new.</summary>
    private async Task ChangeAsync(GroupRecord rec, Action<GroupStateData> change)
    {
        if (!rec.Active || !rec.State.Moderators.Contains(identity.DiscoveryId))
            throw new ClientException("Only a moderator of an active group can change it.", "group_not_moderator");
        GroupStateData next;
        List<GroupMember> to;
        lock (_lock)
        {
            next = JsonSerializer.Deserialize<GroupStateData>(JsonSerializer.Serialize(rec.State))!;
            change(next);
            next.Version = rec.State.Version + 1;
            to = rec.State.Members.Concat(next.Members).DistinctBy(m => m.DiscoveryId).ToList();
            Adopt(rec, next);
            store.Save();
        }
        await SendStateAsync(next, to);
    }

    private async Task SendStateAsync(GroupStateData state, IEnumerable<GroupMember> to)
    {
        var letter = JsonSerializer.Serialize(new GroupStateLetter { State = JsonSerializer.Serialize(state) });
        foreach (var m in to.Where(m => m.DiscoveryId != identity.DiscoveryId))
            await transport.SendLetterAsync(m, TypeState, letter, true);
    }

    /// <summary>Tells the groups how this member is shown, and its revocation key.</summary>
    public async Task PublishMyProfileAsync(string nickname, string? photo, string? description,
        IReadOnlyCollection<string>? onlyGroupIds = null)
    {
        foreach (var rec in store.All.Where(g => g.Active && (onlyGroupIds is null || onlyGroupIds.Contains(g.GroupId))))
        {
            var letter = JsonSerializer.Serialize(new GroupProfileLetter
            {
                GroupId = rec.GroupId, Nickname = nickname,
                RevocationPublicKey = identity.RevocationPublicKey is { } k ? Convert.ToBase64String(k) : null,
            });
            foreach (var m in rec.State.Members.Where(m => m.DiscoveryId != identity.DiscoveryId))
                await transport.SendLetterAsync(m, TypeProfile, letter, true);
        }
    }

    // --- Letters received ---

    /// <summary>A group control letter that came as an ordinary letter.</summary>
    public async Task OnLetterAsync(string from, string type, string payload)
    {
        try
        {
            switch (type)
            {
                case TypeState:
                    if (JsonSerializer.Deserialize<GroupStateLetter>(payload) is { } letter
                        && JsonSerializer.Deserialize<GroupStateData>(letter.State) is { } state)
                        OnState(from, state);
                    break;
                case TypeProfile:
                    if (JsonSerializer.Deserialize<GroupProfileLetter>(payload) is { } profile)
                        OnProfile(from, profile);
                    break;
                case TypeLeave:
                    if (JsonSerializer.Deserialize<GroupStateLetter>(payload) is { } leave
                        && store.Find(leave.State) is { Active: true } rec
                        && rec.State.Moderators.Contains(identity.DiscoveryId)
                        && rec.State.Members.Any(m => m.DiscoveryId == from))
                        await ChangeAsync(rec, s => WithoutMember(s, from));
                    break;
            }
        }
        catch (Exception e) when (e is JsonException or ClientException)
        {
            notify($"[!] Malformed '{type}' from {from} — ignored.");
        }
    }

    private void OnState(string from, GroupStateData state)
    {
        var me = identity.DiscoveryId;
        bool listsMe = state.Members.Any(m => m.DiscoveryId == me);
        var rec = store.Find(state.GroupId);
        if (rec is not null)
        {
            // Only a moderator of the version held (or a provisioner of our relay) may replace it,
            // and only with a newer one.
            if (!(rec.State.Moderators.Contains(from) || isProvisioner(from)) || state.Version <= rec.State.Version)
                return;
            lock (_lock)
            {
                Adopt(rec, state);
                if (!listsMe && rec.Active)
                {
                    rec.Active = false;
                    notify($"[i] You are no longer a member of '{state.Name}'.");
                }
                store.Save();
            }
            return;
        }
        // A new group: an invitation, from a moderator who is listed with keys that match its id.
        var inviter = state.Members.FirstOrDefault(m => m.DiscoveryId == from);
        if (!listsMe || !(isProvisioner(from) || (inviter is not null && state.Moderators.Contains(from)
                                                  && GroupCrypto.MemberIdMatchesKeys(inviter))))
            return;
        if (store.FindInvite(state.GroupId) is { Declined: true }) return;
        if (RequireInvitationApproval)
        {
            store.AddInvite(new PendingGroupInvite { GroupId = state.GroupId, From = from, State = state });
            var who = isContact(from) ? inviter?.Nickname ?? from : from[..8];
            notify($"[+] {who} invited you to the group '{state.Name}'.");
        }
        else Join(state);
    }

    private void OnProfile(string from, GroupProfileLetter letter)
    {
        if (store.Find(letter.GroupId) is not { } rec
            || rec.State.Members.FirstOrDefault(m => m.DiscoveryId == from) is not { } member)
            return;
        if (letter.RevocationPublicKey is { Length: > 0 } key && PinRevocation?.Invoke(from, key) == false)
            notify($"[!] {member.Nickname} announced another revocation key than the pinned one — ignored.");
        lock (_lock)
        {
            member.Nickname = letter.Nickname.Trim() is { Length: > 0 and <= 64 } n ? n : member.Nickname;
            store.Save();
        }
    }

    /// <summary>A sealed group post: verified against the author's keys in the group's member list.</summary>
    public Task OnGroupEnvelopeAsync(string from, string msg, long ts)
    {
        try
        {
            if (MessageCrypto.PeekUnverified(msg, identity.EncryptionPrivateKey) is not (_, var body)) return Task.CompletedTask;
            var post = JsonSerializer.Deserialize<GroupPost>(body);
            if (post is null || store.Find(post.GroupId) is not { Active: true } rec
                || rec.State.Bans.Contains(from)
                || rec.State.Members.FirstOrDefault(m => m.DiscoveryId == from) is not { } author)
                return Task.CompletedTask;
            var letter = MessageCrypto.TryDecrypt(from, identity.DiscoveryId, msg, ts,
                identity.EncryptionPrivateKey, Convert.FromBase64String(author.SigningPublicKey));
            if (letter is not { SenderVerified: true } verified)
            {
                notify($"[!] A group post from {from} has an invalid signature — dropped.");
                return Task.CompletedTask;
            }
            OnMessage?.Invoke(post.GroupId, from, ts, verified.Type, post.Payload, post.ReplyTo);
        }
        catch (Exception e) when (e is JsonException or FormatException)
        {
            notify($"[!] Malformed group post from {from} — dropped.");
        }
        return Task.CompletedTask;
    }

    // --- Posts ---

    /// <summary>One post (or edit, retraction, reaction) to every other member.</summary>
    public async Task<GroupSendResult> SendAsync(GroupRecord rec, string payload, string type, long? ts, string? replyTo = null)
    {
        if (!rec.Active)
            throw new ClientException($"You are no longer in '{rec.Name}'.", "group_inactive");
        GroupPost post;
        lock (_lock)
        {
            post = new GroupPost
            {
                GroupId = rec.GroupId, Seq = (rec.Log.LastOrDefault()?.Seq ?? 0) + 1, Ts = ts ?? MessageClock.Next(),
                Type = type, Payload = payload, ReplyTo = replyTo,
            };
            rec.Log.Add(post);
            if (rec.Log.Count > LogKept) rec.Log.RemoveAt(0);
            store.Save();
        }
        var others = rec.State.Members.Where(m => m.DiscoveryId != identity.DiscoveryId).ToList();
        int delivered = 0;
        foreach (var m in others)
            if (await CatchUpAsync(rec, m)) delivered++;
        return new GroupSendResult(delivered, others.Count, post.Ts);
    }

    /// <summary>
    /// Sends a member, in order, the posts of one's own it has not got yet; true when it has them
    /// all. A post that did not get through stays due.
    /// </summary>
    private async Task<bool> CatchUpAsync(GroupRecord rec, GroupMember m)
    {
        List<GroupPost> due;
        lock (_lock)
        {
            var had = rec.Delivered.GetValueOrDefault(m.DiscoveryId);
            due = rec.Log.Where(p => p.Seq > had).ToList();
        }
        foreach (var post in due)
        {
            if (post.Payload.Length > 0)
            {
                var sealedMsg = MessageCrypto.Encrypt(identity.DiscoveryId, m.DiscoveryId, post.Type,
                    JsonSerializer.Serialize(post), post.Ts, Convert.FromBase64String(m.EncryptionPublicKey),
                    identity.SigningPrivateKey);
                if (!await transport.SendGroupMessageAsync(m, sealedMsg, post.Ts)) return false;
            }
            lock (_lock)
            {
                rec.Delivered[m.DiscoveryId] = post.Seq;
                store.Save();
            }
        }
        return true;
    }

    /// <summary>Brings every member that was away up to date with one's own posts.</summary>
    public async Task SyncAllAsync()
    {
        foreach (var rec in store.All.Where(g => g.Active))
            foreach (var m in rec.State.Members.Where(m => m.DiscoveryId != identity.DiscoveryId).ToList())
                await CatchUpAsync(rec, m);
    }

    private GroupMember Me(string nickname) => new()
    {
        DiscoveryId = identity.DiscoveryId,
        Nickname = nickname,
        EncryptionPublicKey = Convert.ToBase64String(identity.EncryptionPublicKey),
        SigningPublicKey = Convert.ToBase64String(identity.SigningPublicKey),
        Servers = identity.Servers.Select(s => new ServerEntry { Url = s.Url, Priority = s.Priority }).ToList(),
    };
}

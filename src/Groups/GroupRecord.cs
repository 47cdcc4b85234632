using System.Text.Json.Serialization;
using WelroRo.Client.Contacts;

namespace WelroRo.Client.Groups;

/// <summary>
/// One group this client is in (or was in, while <see cref="Active"/> is false): its current
/// state, and this member's own recent posts with how far each member has received them.
/// </summary>
public class GroupRecord
{
    [JsonPropertyName("group_id")] public required string GroupId { get; set; }
    [JsonPropertyName("name")] public required string Name { get; set; }
    /// <summary>False once this member left or was removed, or moved to a new identity.</summary>
    [JsonPropertyName("active")] public bool Active { get; set; } = true;
    [JsonPropertyName("state")] public required GroupStateData State { get; set; }
    /// <summary>This member's own recent posts, oldest first, for members that were away.</summary>
    [JsonPropertyName("log")] public List<GroupPost> Log { get; set; } = [];
    /// <summary>Per member: the highest of this member's sequence numbers a device of theirs got.</summary>
    [JsonPropertyName("delivered")] public Dictionary<string, long> Delivered { get; set; } = [];
}

/// <summary>A group member: the keys a letter to them is sealed with, and where they are reached.</summary>
public class GroupMember
{
    [JsonPropertyName("discovery_id")] public required string DiscoveryId { get; set; }
    [JsonPropertyName("nickname")] public required string Nickname { get; set; }
    [JsonPropertyName("encryption_public_key")] public string EncryptionPublicKey { get; set; } = "";
    [JsonPropertyName("signing_public_key")] public string SigningPublicKey { get; set; } = "";
    [JsonPropertyName("servers")] public List<ServerEntry> Servers { get; set; } = [];
}

/// <summary>
/// What every member holds of a group: members, moderators, creator, name, photo and bans. Only a
/// moderator's newer version replaces it.
/// </summary>
public class GroupStateData
{
    [JsonPropertyName("group_id")] public string GroupId { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("photo")] public string? Photo { get; set; }
    [JsonPropertyName("members")] public List<GroupMember> Members { get; set; } = [];
    [JsonPropertyName("moderators")] public List<string> Moderators { get; set; } = [];
    [JsonPropertyName("created_by")] public string CreatedBy { get; set; } = "";
    [JsonPropertyName("bans")] public List<string> Bans { get; set; } = [];
    [JsonPropertyName("version")] public long Version { get; set; }
}

/// <summary>The <c>group_state</c> letter: <see cref="State"/> is the JSON of a <see cref="GroupStateData"/>.</summary>
public class GroupStateLetter
{
    [JsonPropertyName("state")] public required string State { get; set; }
}

/// <summary>The <c>group_profile</c> letter: how a member wants to be shown in a group.</summary>
public class GroupProfileLetter
{
    [JsonPropertyName("group_id")] public required string GroupId { get; set; }
    [JsonPropertyName("nickname")] public required string Nickname { get; set; }
    [JsonPropertyName("revocation_public_key")] public string? RevocationPublicKey { get; set; }
}

/// <summary>One post inside a sealed group envelope, and as kept in the author's log.</summary>
public class GroupPost
{
    [JsonPropertyName("group_id")] public required string GroupId { get; set; }
    [JsonPropertyName("seq")] public long Seq { get; set; }
    [JsonPropertyName("ts")] public long Ts { get; set; }
    [JsonPropertyName("type")] public string Type { get; set; } = "message";
    [JsonPropertyName("payload")] public string Payload { get; set; } = "";
    [JsonPropertyName("reply_to")] public string? ReplyTo { get; set; }
}

/// <summary>An invitation waiting for this member to accept or decline it.</summary>
public class PendingGroupInvite
{
    [JsonPropertyName("group_id")] public required string GroupId { get; set; }
    [JsonPropertyName("from")] public required string From { get; set; }
    [JsonPropertyName("state")] public required GroupStateData State { get; set; }
    [JsonPropertyName("declined")] public bool Declined { get; set; }
    [JsonPropertyName("received_at")] public DateTime ReceivedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>Someone proposed as a member of a group.</summary>
public class GroupSuggestion
{
    [JsonPropertyName("group_id")] public required string GroupId { get; set; }
    [JsonPropertyName("candidate")] public required GroupMember Candidate { get; set; }
    [JsonIgnore] public string Key => GroupId + "|" + Candidate.DiscoveryId;
}

public static class GroupCrypto
{
    /// <summary>Whether the member's id is the hash of its keys, checked as a contact card's id is.</summary>
    public static bool MemberIdMatchesKeys(GroupMember m) => WelroRoClient.CardIdMatchesKeys(new ContactCard
    {
        DiscoveryId = m.DiscoveryId, Nickname = m.Nickname,
        EncryptionPublicKey = m.EncryptionPublicKey, SigningPublicKey = m.SigningPublicKey,
    });
}

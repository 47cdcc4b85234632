using System.Text.Json.Serialization;
using WelroRo.Client.Contacts;
using WelroRo.Client.Groups;

namespace WelroRo.Client;

/// <summary>A contact's signed notice that it moved to a new identity, as kept until answered.</summary>
public sealed class MigrationNotice
{
    [JsonPropertyName("old_id")] public required string OldId { get; set; }
    [JsonPropertyName("new_card")] public required ContactCard NewCard { get; set; }
    [JsonPropertyName("ts")] public long Ts { get; set; }
    /// <summary>"pending" until the user answers, then "accepted" or "declined".</summary>
    [JsonPropertyName("state")] public string State { get; set; } = "pending";
}

/// <summary>The move this profile announced: the new id, when it was signed and sent.</summary>
public sealed class MigrationOut
{
    [JsonPropertyName("new_id")] public required string NewId { get; set; }
    [JsonPropertyName("ts")] public long Ts { get; set; }
    [JsonPropertyName("sent_at")] public DateTime SentAt { get; set; }
}

/// <summary>The <c>identity_moved</c> letter: the new card, signed with the old revocation key.</summary>
public sealed class MovedOp
{
    [JsonPropertyName("old_id")] public required string OldId { get; set; }
    [JsonPropertyName("new_card")] public required ContactCard NewCard { get; set; }
    [JsonPropertyName("ts")] public long Ts { get; set; }
    [JsonPropertyName("sig")] public required string Sig { get; set; }
}

/// <summary>What announcing a move did: the new id and how many were reached or queued.</summary>
public sealed record MigrationSendResult(string NewId, int Recipients, int Delivered, int Queued);

/// <summary>A group where this identity holds a role, and who could take it over.</summary>
public sealed record RoleHandover(GroupRecord Group, bool IsCreator, IReadOnlyList<GroupMember> Candidates);

/// <summary>A wipe of this identity's other devices that has not reached one yet.</summary>
public sealed class PendingWipe
{
    [JsonPropertyName("ts")] public long Ts { get; set; }
    [JsonPropertyName("created_at")] public DateTime CreatedAt { get; set; }
}

/// <summary>The <c>ack</c> letter: the ids of the letters that arrived.</summary>
public sealed class AckOp
{
    [JsonPropertyName("ids")] public List<string> Ids { get; set; } = [];
}

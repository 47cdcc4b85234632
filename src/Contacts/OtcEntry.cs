using System.Text.Json;
using System.Text.Json.Serialization;
using WelroRo.Client.Storage;

namespace WelroRo.Client.Contacts;

/// <summary>An OTC entry stored locally.</summary>
public class OtcEntry
{
    /// <summary>The raw 16-char OTC.</summary>
    [JsonPropertyName("otc")]
    public required string Otc { get; set; }

    /// <summary>Flag value stored with this OTC.</summary>
    [JsonPropertyName("flag")]
    public required string Flag { get; set; }

    /// <summary>When this OTC was created.</summary>
    [JsonPropertyName("created_at")]
    public DateTime CreatedAt { get; set; }
}

/// <summary>Tracks a contact request that is waiting to be confirmed.</summary>
public class PendingContact
{
    /// <summary>Random local ID for the pending request.</summary>
    [JsonPropertyName("id")]
    public required string Id { get; set; }

    /// <summary>The target's contact card that we discovered.</summary>
    [JsonPropertyName("their_card")]
    public required ContactCard TheirCard { get; set; }

    /// <summary>Our own encrypted contact card to send when confirming — prepared at request time.</summary>
    [JsonPropertyName("encrypted_our_card")]
    public required string EncryptedOurCard { get; set; }

    /// <summary>OTC used to convert to a contact once accepted.</summary>
    [JsonPropertyName("otc")]
    public required string Otc { get; set; }

    /// <summary>When we first tried to contact the target.</summary>
    [JsonPropertyName("created_at")]
    public DateTime CreatedAt { get; set; }

    /// <summary>When we last attempted to complete the request.</summary>
    [JsonPropertyName("last_attempt_at")]
    public DateTime? LastAttemptAt { get; set; }
}

/// <summary>The JSON payload hidden inside an encrypted OTC blob.</summary>
public class OtcEnvelope
{
    /// <summary>Envelope type.</summary>
    [JsonPropertyName("type")]
    public required string Type { get; set; }

    /// <summary>Inner payload of the envelope.</summary>
    [JsonPropertyName("payload")]
    public string? Payload { get; set; }
}

using System.Text.Json.Serialization;
using WelroRo.Client.Storage;

namespace WelroRo.Client.Contacts;

/// <summary>A confirmed, paired contact stored locally.</summary>
public class Contact
{
    /// <summary>Discovery ID of the contact.</summary>
    [JsonPropertyName("discovery_id")]
    public required string DiscoveryId { get; set; }

    /// <summary>Display name chosen by the contact.</summary>
    [JsonPropertyName("nickname")]
    public required string Nickname { get; set; }

    /// <summary>Profile photo ref.</summary>
    [JsonPropertyName("photo")]
    public string? Photo { get; set; }

    /// <summary>Optional description.</summary>
    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>X25519 encryption public key.</summary>
    [JsonPropertyName("encryption_public_key")]
    public required string EncryptionPublicKey { get; set; }

    /// <summary>Ed25519 signing public key — message signing &amp; verification.</summary>
    [JsonPropertyName("signing_public_key")]
    public required string SigningPublicKey { get; set; }

    /// <summary>When the contact was confirmed.</summary>
    [JsonPropertyName("confirmed_at")]
    public DateTime ConfirmedAt { get; set; }

    /// <summary>When the key was out-of-band verified. Null = unverified.</summary>
    [JsonPropertyName("verified_at")]
    public DateTime? VerifiedAt { get; set; }

    /// <summary>Optional local label override. When set it replaces the contact-defined
    /// <see cref="Nickname"/> for display purposes only; the nickname is never overwritten.</summary>
    [JsonPropertyName("local_name")]
    public string? LocalName { get; set; }

    /// <summary>Server the contact has moved to, if any.</summary>
    [JsonPropertyName("moved_to")]
    public string? MovedTo { get; set; }

    /// <summary>When the contact's <see cref="MovedTo"/> redirect was applied.</summary>
    [JsonPropertyName("moved_at")]
    public DateTime? MovedAt { get; set; }

    /// <summary>Display name: local label takes priority over the contact-defined nickname.</summary>
    [JsonIgnore]
    public string DisplayName
    {
        get
        {
            // A blank or whitespace-only local name counts as unset, so the contact's own nickname
            // shows instead.
            return string.IsNullOrWhiteSpace(LocalName) ? Nickname : LocalName;
        }
    }

    /// <summary>The contact's server addresses.</summary>
    [JsonPropertyName("servers")]
    public List<ServerEntry> Servers { get; set; } = new();
}

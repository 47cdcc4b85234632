/*
 * Plain data holding one user's identity: the encryption and signing key pairs, an optional
 * revocation public key, profile fields and server lists. System.Text.Json reads and writes each
 * property under the fixed name in its attribute, so changing one of those names changes the
 * stored format.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using WelroRo.Client.Contacts;

namespace WelroRo.Client.Identity;


public class UserIdentity
{
    [System.Text.Json.Serialization.JsonPropertyName("discovery_id")]
    public required string DiscoveryId { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("encryption_public_key")]
    public required byte[] EncryptionPublicKey { get; set; }
    /// <summary>
    /// The private key bytes sit beside the public ones, and System.Text.Json writes byte arrays as
    /// base64 strings, so wherever this object is serialized the private keys go with it.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("encryption_private_key")]
    public required byte[] EncryptionPrivateKey { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("signing_public_key")]
    public required byte[] SigningPublicKey { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("signing_private_key")]
    public required byte[] SigningPrivateKey { get; set; }
    /// <summary>
    /// The key this identity announces revocation under.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("revocation_public_key")]
    public byte[]? RevocationPublicKey { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("nickname")]
    public string? Nickname { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("created_at")]
    public DateTime CreatedAt { get; set; }
    /// <summary>A small picture of this user, as base64 image bytes.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("photo")]
    public string? Photo { get; set; }
    /// <summary>A short personal text.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("description")]
    public string? Description { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("public_server")]
    public string? PublicServer { get; set; }

    /// <summary>
    /// The collection initializers keep these lists non-null when their property is missing from
    /// the JSON, so callers can enumerate them without checking for null.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("servers")]
    public List<ServerEntry> Servers { get; set; } = [];

    [System.Text.Json.Serialization.JsonPropertyName("retired_servers")]
    public List<string> RetiredServers { get; set; } = [];

    [System.Text.Json.Serialization.JsonPropertyName("moves")]
    public List<DateTime> Moves { get; set; } = [];

    [System.Text.Json.Serialization.JsonPropertyName("revocation_announced_groups")]
    public List<string> RevocationAnnouncedGroups { get; set; } = [];
}

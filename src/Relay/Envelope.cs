using System.Text.Json.Serialization;

namespace WelroRo.Client.Relay;

/// <summary>
/// One sealed letter as the relay carries it: who from, who to, how it is sealed
/// (<see cref="RelayPool.Crypto"/>), the sealed text, the sender's timestamp and what it answers.
/// </summary>
public sealed class Envelope
{
    [JsonPropertyName("from")] public string From { get; set; } = "";
    [JsonPropertyName("to")] public string To { get; set; } = "";
    [JsonPropertyName("crypto")] public int Crypto { get; set; }
    [JsonPropertyName("msg")] public string Msg { get; set; } = "";
    [JsonPropertyName("ts")] public long Ts { get; set; }
    [JsonPropertyName("reply_to")] public string? ReplyTo { get; set; }
}

/// <summary>One WebSocket frame between a client and a relay, request or answer.</summary>
public sealed class WsMessage
{
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("request_id")] public string? RequestId { get; set; }
    [JsonPropertyName("discovery_id")] public string? DiscoveryId { get; set; }
    [JsonPropertyName("invitation")] public string? Invitation { get; set; }
    [JsonPropertyName("request_access")] public bool? RequestAccess { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("note")] public string? Note { get; set; }
    [JsonPropertyName("enc_key")] public string? EncKey { get; set; }
    [JsonPropertyName("sign_key")] public string? SignKey { get; set; }
    [JsonPropertyName("nonce")] public string? Nonce { get; set; }
    [JsonPropertyName("signature")] public string? Signature { get; set; }
    [JsonPropertyName("http_token")] public string? HttpToken { get; set; }
    /// <summary>"public" or "private".</summary>
    [JsonPropertyName("access")] public string? Access { get; set; }
    [JsonPropertyName("provisioners")] public List<ProvisionerInfo>? Provisioners { get; set; }
    [JsonPropertyName("envelope")] public Envelope? Envelope { get; set; }
    [JsonPropertyName("delivered")] public bool? Delivered { get; set; }
    [JsonPropertyName("self_multi_device")] public bool? SelfMultiDevice { get; set; }
    [JsonPropertyName("online")] public bool? Online { get; set; }
    [JsonPropertyName("ok")] public bool? Ok { get; set; }
    [JsonPropertyName("error_message")] public string? ErrorMessage { get; set; }
    [JsonPropertyName("platform")] public string? Platform { get; set; }
    [JsonPropertyName("token")] public string? Token { get; set; }
    [JsonPropertyName("gateway")] public string? Gateway { get; set; }
    [JsonPropertyName("servers")] public List<string>? Servers { get; set; }
    [JsonPropertyName("reason")] public string? Reason { get; set; }
}

/// <summary>An identity a relay vouches for (it may announce group state): its id and public keys, base64.</summary>
public sealed class ProvisionerInfo
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("enc_key")] public string EncKey { get; set; } = "";
    [JsonPropertyName("sign_key")] public string SignKey { get; set; } = "";
}

/// <summary>This device's wake-up token for the relay's push gateway.</summary>
public sealed class PushTokenInfo
{
    [JsonPropertyName("platform")] public string Platform { get; set; } = "";
    [JsonPropertyName("token")] public string Token { get; set; } = "";
    [JsonPropertyName("gateway")] public string? Gateway { get; set; }
}

/// <summary>
/// The keys a client registers with: the relay checks that the id is the hash of the two public
/// keys, and that the signing key signed its challenge.
/// </summary>
public sealed class RegisterAuth(byte[] encPublicKey, byte[] signPublicKey, byte[] signSeed)
{
    public byte[] EncPublicKey { get; } = encPublicKey;
    public byte[] SignPublicKey { get; } = signPublicKey;
    public byte[] SignSeed { get; } = signSeed;

    /// <summary>The bytes signed in <c>register_proof</c>.</summary>
    public static byte[] Challenge(string nonce, string discoveryId) =>
        System.Text.Encoding.UTF8.GetBytes($"welroro-register-v1|{nonce}|{discoveryId}");
}

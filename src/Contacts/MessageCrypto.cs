using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using WelroRo.Client.Crypto;

namespace WelroRo.Client.Contacts;

/// <summary>
/// Letter encryption: ephemeral X25519 key agreement, HKDF-SHA256 and AEAD.
/// Signing: Ed25519.
/// Each letter bundles type, payload, signature and original recipient in one JSON payload.
/// </summary>
public static class MessageCrypto
{
    /// <summary>HKDF salt and info for the per-letter message key.</summary>
    private const string EcdhHkdfSalt = "WelroRo-ECDH";
    private const string EcdhHkdfInfo = "msg-key";

    /// <summary>Build the canonical string that gets signed for a letter.</summary>
    public static string SignedText(string from, string to, string type, string payload, long ts)
        => $"welroro-letter-v1|{from}|{to}|{type}|{payload}|{ts}";

    /// <summary>
    /// Encrypt a letter for one recipient. Signs with our signing key over the canonical
    /// signed text, bundles {type, payload, sig, orig_to} in a JSON blob, and encrypts
    /// to the recipient's X25519 public key.
    /// </summary>
    public static string Encrypt(
        string from,
        string to,
        string type,
        string payload,
        long ts,
        byte[] recipientEncPublicKey,
        byte[] mySigningPrivateKey,
        string? origTo = null)
    {
        // The signature covers origTo when given, otherwise the transport recipient. TryDecrypt
        // must rebuild the same text or verification fails.
        var jsonObj = new LetterPayload
        {
            Type = type,
            Payload = payload,
            Sig = Sign(SignedText(from, origTo ?? to, type, payload, ts), mySigningPrivateKey),
            OrigTo = origTo,
        };
        var json = JsonSerializer.Serialize(jsonObj);
        return EncryptForRecipient(json, recipientEncPublicKey);
    }

    /// <summary>
    /// Try to decrypt using our encryption private key.
    /// Returns (type, payload, orig_to, verified) or null on failure.
    /// </summary>
    public static (string Type, string Payload, string? OrigTo, bool SenderVerified)? TryDecrypt(
        string from,
        string to,
        string base64Ciphertext,
        long ts,
        byte[] myEncPrivateKey,
        byte[] senderSigningPublicKey)
    {
        var plaintext = TryDecryptFromSender(base64Ciphertext, myEncPrivateKey);
        if (plaintext is null) return null;

        // A missing required property or malformed JSON throws JsonException and returns null. A
        // bad signature still returns the fields, with verified set to false.
        try
        {
            var obj = JsonSerializer.Deserialize<LetterPayload>(plaintext);
            if (obj is null) return null;

            // A note-to-self letter (from equals to) was signed over its original recipient, so
            // verification rebuilds the signed text with orig_to. Other letters ignore orig_to and
            // use the transport recipient.
            var recipientTo = obj.OrigTo != null && from == to ? obj.OrigTo : to;

            // Verify sender signature.
            var signedText = SignedText(from, recipientTo, obj.Type, obj.Payload, ts);
            // Verify swallows Base64 and key errors and returns false, so a garbled sig yields an
            // unverified letter rather than null.
            bool verified = Verify(signedText, obj.Sig, senderSigningPublicKey);

            return (obj.Type, obj.Payload, obj.OrigTo, verified);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Decrypt and return raw letter fields without sender verification.</summary>
    public static (string Type, string Payload)? PeekUnverified(
        string base64Ciphertext,
        byte[] myEncPrivateKey)
    {
        // Callers get no proof of sender here, so nothing returned should be treated as
        // authenticated.
        var plaintext = TryDecryptFromSender(base64Ciphertext, myEncPrivateKey);
        if (plaintext is null) return null;
        try
        {
            var obj = JsonSerializer.Deserialize<LetterPayload>(plaintext);
            return obj is null ? null : (obj.Type, obj.Payload);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Encrypt a plaintext string for one recipient using an ephemeral X25519 key.
    /// Output: X25519_eph_pub(32) || nonce(12) || ciphertext+tag.
    /// </summary>
    public static string EncryptForRecipient(string plaintext, byte[] recipientEncPublicKey)
    {
        // A fresh ephemeral key per letter gives every letter its own shared secret and AEAD key.
        // The random 12-byte nonce is an extra safeguard.
        var (ephPriv, ephPub) = Primitives.X25519Generate();
        var shared = Primitives.X25519Agree(ephPriv, recipientEncPublicKey)
            ?? throw new CryptographicException("X25519 key agreement failed.");
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, Primitives.KeySize, Encoding.UTF8.GetBytes(EcdhHkdfSalt), Encoding.UTF8.GetBytes(EcdhHkdfInfo));
        var nonce = RandomNumberGenerator.GetBytes(Primitives.NonceSize);
        var ct = Primitives.AeadEncrypt(key, nonce, null, Encoding.UTF8.GetBytes(plaintext));

        // The layout is eph_pub(32) || nonce(12) || ct+tag. For a 5-byte plaintext with a 16-byte
        // tag, the blob is 32+12+21 = 65 bytes.
        var blob = new byte[ephPub.Length + nonce.Length + ct.Length];
        ephPub.CopyTo(blob, 0);
        nonce.CopyTo(blob, ephPub.Length);
        ct.CopyTo(blob, ephPub.Length + nonce.Length);
        return Convert.ToBase64String(blob);
    }

    /// <summary>
    /// Decrypt a letter constructed by <see cref="EncryptForRecipient"/> using our own
    /// encryption private key. Returns null on failure.
    /// </summary>
    public static string? TryDecryptFromSender(string base64Ciphertext, byte[] myEncPrivateKey)
    {
        try
        {
            var blob = Convert.FromBase64String(base64Ciphertext);
            // A blob needs more than the 44-byte header. Anything of 44 bytes or less has no
            // ciphertext or tag.
            if (blob.Length <= 44) return null;

            var ephPub = blob[..32];
            var nonce = blob[32..44];
            var ct = blob[44..];

            // A null result means key agreement failed, for example a degenerate ephemeral point.
            // That is treated like any other decryption failure.
            var shared = Primitives.X25519Agree(myEncPrivateKey, ephPub);
            if (shared is null) return null;

            var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, Primitives.KeySize, Encoding.UTF8.GetBytes(EcdhHkdfSalt), Encoding.UTF8.GetBytes(EcdhHkdfInfo));
            var plain = Primitives.AeadDecrypt(key, nonce, null, ct);
            return plain is null ? null : Encoding.UTF8.GetString(plain);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Ed25519 signature, returned as Base64.</summary>
    public static string Sign(string data, byte[] signingPrivateKey)
        => Convert.ToBase64String(Primitives.Ed25519Sign(signingPrivateKey, Encoding.UTF8.GetBytes(data)));

    /// <summary>Verify a Base64 Ed25519 signature against the signing public key.</summary>
    public static bool Verify(string data, string base64Signature, byte[] signingPublicKey)
    {
        try
        {
            return Primitives.Ed25519Verify(signingPublicKey, Encoding.UTF8.GetBytes(data), Convert.FromBase64String(base64Signature));
        }
        catch
        {
            return false;
        }
    }

    private sealed class LetterPayload
    {
        [JsonPropertyName("type")] public required string Type { get; set; }
        [JsonPropertyName("payload")] public required string Payload { get; set; }
        [JsonPropertyName("sig")] public required string Sig { get; set; }
        [JsonPropertyName("orig_to")] public string? OrigTo { get; set; }
    }
}

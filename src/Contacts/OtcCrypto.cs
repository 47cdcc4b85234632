using System.Security.Cryptography;
using System.Text;
using WelroRo.Client.Crypto;

namespace WelroRo.Client.Contacts;

/// <summary>
/// One-Time Code (OTC) symmetric encryption for contact exchange.
/// Key derivation: HKDF-SHA256 from the raw OTC string → 32-byte key.
/// Encryption: AEAD with a random 12-byte nonce.
/// </summary>
public static class OtcCrypto
{
    /// <summary>32-char alphabet: uppercase + digits, no ambiguous chars (0/O, 1/I).</summary>
    private const string OtcAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    /// <summary>
    /// 16 symbols from a 32-letter alphabet gives 5 bits each, 80 bits in all.
    /// </summary>
    private const int OtcLength = 16;

    /// <summary>HKDF "salt" + "info" constants for OTC-derived keys. Distinct from ECDH to prevent key reuse across roles.</summary>
    private const string HkdfSalt = "WelroRo-OTC";
    private const string HkdfInfo = "sym-key";

    /// <summary>Generate a 16-char random OTC.</summary>
    public static string GenerateOtc()
    {
        var chars = new char[OtcLength];
        Span<byte> bytes = stackalloc byte[OtcLength];
        RandomNumberGenerator.Fill(bytes);
        for (int i = 0; i < OtcLength; i++)
            chars[i] = OtcAlphabet[bytes[i] % OtcAlphabet.Length];
        return new string(chars);
    }

    /// <summary>Encrypt plaintext under an OTC. Returns Base64(nonce || ciphertext || tag).</summary>
    public static string EncryptWithOtc(string plaintext, string otc)
    {
        var key = DeriveOtcKey(otc);
        var plain = Encoding.UTF8.GetBytes(plaintext);

        var nonce = RandomNumberGenerator.GetBytes(Primitives.NonceSize);
        var ciphertext = Primitives.AeadEncrypt(key, nonce, null, plain);

        var output = new byte[nonce.Length + ciphertext.Length];
        nonce.CopyTo(output, 0);
        ciphertext.CopyTo(output, nonce.Length);
        return Convert.ToBase64String(output);
    }

    /// <summary>Decrypt a ciphertext produced by <see cref="EncryptWithOtc"/>. Returns null on failure.</summary>
    public static string? TryDecryptWithOtc(string base64Ciphertext, string otc)
    {
        try
        {
            var key = DeriveOtcKey(otc);
            var data = Convert.FromBase64String(base64Ciphertext);
            // A valid blob needs at least a 12-byte nonce plus some ciphertext. Data of 12 bytes
            // or less is rejected before slicing.
            if (data.Length <= Primitives.NonceSize) return null;

            var nonce = data[..Primitives.NonceSize];
            var ct = data[Primitives.NonceSize..];

            var plain = Primitives.AeadDecrypt(key, nonce, null, ct);
            return plain is null ? null : Encoding.UTF8.GetString(plain);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Try each candidate OTC until one decrypts. Returns the matching OTC and decrypted plaintext.</summary>
    public static (OtcEntry Matched, string Plain)? TryDecryptWithAnyOtc(string base64Ciphertext, IEnumerable<OtcEntry> candidates)
    {
        // Candidates are tried in order and the first one that passes the AEAD tag wins. The cost
        // grows linearly with the number of stored OTCs.
        foreach (var entry in candidates)
        {
            var plain = TryDecryptWithOtc(base64Ciphertext, entry.Otc);
            if (plain is not null)
                return (entry, plain);
        }
        return null;
    }

    /// <summary>HKDF-SHA256 salt: "WelroRo-OTC" — fixed domain separator.</summary>
    private static byte[] DeriveOtcKey(string otc)
        => HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(otc), Primitives.KeySize, Encoding.UTF8.GetBytes(HkdfSalt), Encoding.UTF8.GetBytes(HkdfInfo));
}

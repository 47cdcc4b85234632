using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math.EC.Rfc7748;
using Org.BouncyCastle.Math.EC.Rfc8032;
using ChaCha20Poly1305 = Org.BouncyCastle.Crypto.Modes.ChaCha20Poly1305;
using System.Security.Cryptography;

namespace WelroRo.Client.Crypto;

/// <summary>
/// X25519, Ed25519 and ChaCha20-Poly1305 primitives (see spec/PROTOCOL.md,
/// Message envelope and Blob encoding).
/// </summary>
public static class Primitives
{
    /// <summary>X25519 and ChaCha20-Poly1305 key size, in bytes.</summary>
    public const int KeySize = 32;

    /// <summary>The ChaCha20-Poly1305 nonce size this protocol uses, in bytes.</summary>
    public const int NonceSize = 12;

    /// <summary>The ChaCha20-Poly1305 authentication tag size, in bytes.</summary>
    public const int TagSize = 16;

    /// <summary>The Ed25519 signature size, in bytes.</summary>
    public const int SignatureSize = 64;

    /// <summary>X25519: the public key corresponding to a 32-byte private key.</summary>
    public static byte[] X25519PublicKey(byte[] privateKey)
    {
        var pub = new byte[KeySize];
        // Base-point multiplication. X25519 clamps the scalar, so any 32 random bytes form a
        // usable private key.
        X25519.ScalarMultBase(privateKey, 0, pub, 0);
        return pub;
    }

    /// <summary>X25519: a fresh (privateKey, publicKey) pair.</summary>
    public static (byte[] privateKey, byte[] publicKey) X25519Generate()
    {
        // 32 bytes from the operating system's cryptographic random generator.
        var priv = RandomNumberGenerator.GetBytes(KeySize);
        return (priv, X25519PublicKey(priv));
    }

    /// <summary>
    /// X25519: shared secret from our private key and the peer's public key,
    /// or <c>null</c> if the peer's key is of low order (the all-zero result
    /// RFC 7748 7.1 says to reject).
    /// </summary>
    public static byte[]? X25519Agree(byte[] privateKey, byte[] peerPublicKey)
    {
        var shared = new byte[KeySize];
        // The library reports false when the result is all zero, which happens with a low-order
        // peer key.
        if (!X25519.CalculateAgreement(privateKey, 0, peerPublicKey, 0, shared, 0))
        {
            return null;
        }

        // Reject an all-zero shared secret here as well, rather than
        // silently agreeing on a constant secret.
        if (shared.All(b => b == 0))
        {
            return null;
        }

        return shared;
    }

    /// <summary>Ed25519, RFC 8032: the public key corresponding to a 32-byte private seed.</summary>
    public static byte[] Ed25519PublicKey(byte[] seed)
    {
        var pub = new byte[Ed25519.PublicKeySize];
        Ed25519.GeneratePublicKey(seed, 0, pub, 0);
        return pub;
    }

    /// <summary>Ed25519, RFC 8032: deterministic signature (see spec/PROTOCOL.md "Signature format").</summary>
    public static byte[] Ed25519Sign(byte[] seed, byte[] data)
    {
        var pub = Ed25519PublicKey(seed);
        var sig = new byte[SignatureSize];
        // Only the seed is passed in, so the public key is recomputed on every call. A null
        // context selects plain Ed25519, not Ed25519ctx.
        Ed25519.Sign(seed, 0, pub, 0, null, data, 0, data.Length, sig, 0);
        return sig;
    }

    /// <summary>Ed25519, RFC 8032: verifies <paramref name="signature"/> over <paramref name="data"/>; never throws on a malformed signature/key length, just returns false.</summary>
    public static bool Ed25519Verify(byte[] publicKey, byte[] data, byte[] signature)
    {
        // Lengths are checked first because the library reads fixed-size spans at offset 0 and
        // would throw on short arrays.
        if (publicKey.Length != Ed25519.PublicKeySize || signature.Length != SignatureSize)
        {
            return false;
        }

        return Ed25519.Verify(signature, 0, publicKey, 0, null, data, 0, data.Length);
    }

    /// <summary>
    /// ChaCha20-Poly1305: encrypt <paramref name="plaintext"/> with a 96-bit
    /// <paramref name="nonce"/> and associated data; returns ciphertext with
    /// the 16-byte tag appended.
    /// </summary>
    public static byte[] AeadEncrypt(byte[] key, byte[] nonce, byte[] associatedData, byte[] plaintext)
        => AeadEncrypt(key, nonce, associatedData, plaintext, 0, plaintext.Length);

    /// <summary>
    /// The general form of <see cref="AeadEncrypt(byte[], byte[], byte[], byte[])"/>:
    /// encrypts <paramref name="count"/> bytes of <paramref name="buffer"/>
    /// starting at <paramref name="offset"/>, without first copying that
    /// range into a fresh array; returns ciphertext with the tag appended.
    /// </summary>
    public static byte[] AeadEncrypt(byte[] key, byte[] nonce, byte[] associatedData, byte[] buffer, int offset, int count)
    {
        var cipher = new ChaCha20Poly1305();
        cipher.Init(true, new AeadParameters(new KeyParameter(key), TagSize * 8, nonce, associatedData));
        // The output is count plus the 16-byte tag; for example, 100 plaintext bytes give 116.
        var output = new byte[cipher.GetOutputSize(count)];
        var len = cipher.ProcessBytes(buffer, offset, count, output, 0);
        // DoFinal writes the tag right after the ciphertext that ProcessBytes already produced.
        cipher.DoFinal(output, len);
        return output;
    }

    /// <summary>
    /// ChaCha20-Poly1305: decrypt and authenticate; returns null if the tag
    /// does not verify (never throws on bad ciphertext, just returns null).
    /// </summary>
    public static byte[]? AeadDecrypt(byte[] key, byte[] nonce, byte[] associatedData, byte[] ciphertextAndTag)
    {
        // Input shorter than a tag cannot carry one, and returning early avoids the cipher's
        // exception.
        if (ciphertextAndTag.Length < TagSize)
        {
            return null;
        }

        try
        {
            var cipher = new ChaCha20Poly1305();
            cipher.Init(false, new AeadParameters(new KeyParameter(key), TagSize * 8, nonce, associatedData));
            // On decryption the size excludes the tag; for example, 116 input bytes give 100.
            var output = new byte[cipher.GetOutputSize(ciphertextAndTag.Length)];
            var len = cipher.ProcessBytes(ciphertextAndTag, 0, ciphertextAndTag.Length, output, 0);
            len += cipher.DoFinal(output, len);
            // Trims only when fewer bytes came out than were allocated.
            return len == output.Length ? output : output[..len];
        }
        catch (Org.BouncyCastle.Crypto.InvalidCipherTextException)
        {
            // A tag mismatch surfaces as this exception. Other exceptions, such as a wrong key or
            // nonce length, still propagate.
            return null;
        }
    }
}

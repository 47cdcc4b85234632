using System.Security.Cryptography;
using System.Text;
using WelroRo.Client.Crypto;

namespace WelroRo.Client.Backup;

/// <summary>
/// Encrypts / decrypts the identity recovery backup using AEAD.
/// The backup key is derived from the identity private key via HKDF with a fixed salt.
/// Note: losing the private key means losing this file — no additional recovery is possible.
/// </summary>
public static class BackupCrypto
{
    /// <summary>HKDF domain separators so the backup key is distinct from ECDH letter keys.</summary>
    private const string HkdfSalt = "WelroRo-Backup";
    private const string HkdfInfo = "backup-key";

    /// <summary>Encrypt JSON plaintext under the derived backup key. Returns a Base64 blob.</summary>
    public static string Encrypt(string json, byte[] identityEncryptionPrivateKey)
    {
        // The key is deterministic from the private key, so the same identity always decrypts its
        // backups. Each encryption uses a fresh random nonce.
        var key = DeriveKey(identityEncryptionPrivateKey);
        var plain = Encoding.UTF8.GetBytes(json);

        // 12-byte nonce prepended to ciphertext+tag → [nonce | ct].
        var nonce = RandomNumberGenerator.GetBytes(Primitives.NonceSize);
        var ct = Primitives.AeadEncrypt(key, nonce, null, plain);

        var blob = new byte[nonce.Length + ct.Length];
        nonce.CopyTo(blob, 0);
        ct.CopyTo(blob, nonce.Length);
        return Convert.ToBase64String(blob);
    }

    /// <summary>Decrypt a backup blob. Returns null on tag failure or malformed input.</summary>
    public static string? TryDecrypt(string base64Ciphertext, byte[] identityEncryptionPrivateKey)
    {
        try
        {
            var key = DeriveKey(identityEncryptionPrivateKey);
            var data = Convert.FromBase64String(base64Ciphertext);
            // A blob needs more than the 12-byte nonce to contain any ciphertext.
            if (data.Length <= Primitives.NonceSize)
                return null;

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

    // ---- Streaming format (version 2), for large backups (images, video) ----------------
    // The single-block format above holds the entire plaintext in memory and writes one
    // blob — fine for a JSON backup, but a photo/video backup can be multi-GB. The streamed
    // format encrypts in 1 MiB blocks so memory stays flat and the file is written
    // incrementally: [magic "FSBK"][version:1=2] then repeating frames
    // [len:4 LE][nonce:12][ct||tag]. Each block's associated data binds its index and
    // whether it is the final block, which detects truncation and reordering. On disk only —
    // base64 ingest/egress still uses the single-block form above.

    /// <summary>Streaming plaintext block size (1 MiB).</summary>
    private const int BlockSize = 1024 * 1024;

    private static readonly byte[] Magic = "FSBK"u8.ToArray();
    private const byte StreamVersion = 2;

    /// <summary>True when the file at <paramref name="path"/> is a v2 streaming backup.</summary>
    public static bool IsStreamFormat(string path)
    {
        using var fs = File.OpenRead(path);
        var head = new byte[Magic.Length];
        // A short read or a file under 4 bytes counts as not the stream format. Only the magic is
        // checked here, not the version byte.
        return fs.Read(head, 0, head.Length) == head.Length && head.AsSpan().SequenceEqual(Magic);
    }

    /// <summary>Encrypt <paramref name="plain"/> to <paramref name="output"/> in the streaming format.</summary>
    public static void EncryptStream(Stream plain, Stream output, byte[] identityEncryptionPrivateKey)
    {
        var key = DeriveKey(identityEncryptionPrivateKey);
        output.Write(Magic);
        output.WriteByte(StreamVersion);

        var current = new byte[BlockSize];
        var next = new byte[BlockSize];
        // A one-block lookahead tells whether the current block is the last, so the final flag can
        // be bound before writing.
        int currentLen = ReadFully(plain, current);
        long index = 0;
        while (true)
        {
            // A partial block can only come at EOF, so there is no need to read further. An empty
            // input still writes one final frame with zero plaintext.
            int nextLen = currentLen == BlockSize ? ReadFully(plain, next) : 0;
            // If the input length is an exact multiple of 1 MiB, the final flag lands on the last
            // full block and no empty frame follows.
            bool isFinal = nextLen == 0;

            var nonce = RandomNumberGenerator.GetBytes(Primitives.NonceSize);
            var ct = Primitives.AeadEncrypt(key, nonce, BlockAd(index, isFinal), current, 0, currentLen);
            // The frame length is written little-endian, with BitConverter assumed to use host
            // byte order. A full 1 MiB block with a 16-byte tag gives a length of 1048592.
            output.Write(BitConverter.GetBytes((uint)ct.Length));
            output.Write(nonce);
            output.Write(ct);

            if (isFinal) break;
            (current, next) = (next, current);
            currentLen = nextLen;
            index++;
        }
    }

    /// <summary>Decrypt a streaming-format stream to <paramref name="plainOut"/>. False on error/truncation.</summary>
    public static bool TryDecryptStream(Stream input, Stream plainOut, byte[] identityEncryptionPrivateKey)
    {
        try
        {
            var key = DeriveKey(identityEncryptionPrivateKey);

            var head = new byte[Magic.Length + 1];
            if (input.Read(head, 0, head.Length) != head.Length ||
                !head.AsSpan(0, Magic.Length).SequenceEqual(Magic) ||
                head[^1] != StreamVersion)
                return false;

            var lenBuf = new byte[4];
            var nonce = new byte[Primitives.NonceSize];
            long index = 0;
            while (true)
            {
                if (input.Read(lenBuf, 0, 4) != 4) return false;
                uint ctLen = BitConverter.ToUInt32(lenBuf);
                // The cap bounds the allocation before any data is authenticated. The 64 extra
                // bytes leave room for the tag.
                if (ctLen > BlockSize + 64) return false; // corrupt / hostile length

                if (input.Read(nonce, 0, nonce.Length) != nonce.Length) return false;
                var ct = new byte[(int)ctLen];
                if (ReadFully(input, ct) != ctLen) return false;

                // isFinal is worked out from the stream position, so input must be seekable. A
                // non-seekable stream throws here, and the catch returns false.
                bool isFinal = input.Position == input.Length; // AD binding also catches a lying flag
                // Decryption only succeeds when this AD matches the writer's. A dropped tail makes
                // a non-final block look final, a swapped frame carries the wrong index, and both
                // fail here.
                var plain = Primitives.AeadDecrypt(key, nonce, BlockAd(index, isFinal), ct);
                if (plain is null) return false;
                // Blocks are written to the output as they are verified. On a later failure,
                // plainOut already holds a partial prefix, so callers must discard it when false
                // is returned.
                plainOut.Write(plain);

                if (isFinal) return true;
                index++;
            }
        }
        catch
        {
            return false;
        }
    }

    private static byte[] BlockAd(long index, bool isFinal)
    {
        // The AD is the index as 8 host-endian bytes followed by 1 byte for final or not. Block 0
        // final is 00×8 01.
        var ad = new byte[9];
        BitConverter.GetBytes(index).CopyTo(ad, 0);
        ad[8] = isFinal ? (byte)1 : (byte)0;
        return ad;
    }

    /// <summary>Read up to <c>buffer.Length</c> bytes, looping until full or EOF; returns bytes read.</summary>
    private static int ReadFully(Stream s, byte[] buffer)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            // A single Read may return fewer bytes than asked. Looping is what lets a short count
            // mean EOF.
            int n = s.Read(buffer, total, buffer.Length - total);
            if (n == 0) break;
            total += n;
        }
        return total;
    }

    /// <summary>
    /// The backup salt and info differ from the ECDH letter key and OTC key derivations, so the
    /// same input never yields the same key across those roles.
    /// </summary>
    private static byte[] DeriveKey(byte[] identityEncryptionPrivateKey)
        => HKDF.DeriveKey(
            HashAlgorithmName.SHA256,
            identityEncryptionPrivateKey,
            outputLength: Primitives.KeySize,
            salt: Encoding.UTF8.GetBytes(HkdfSalt),
            info: Encoding.UTF8.GetBytes(HkdfInfo));
}

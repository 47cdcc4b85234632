using System.Linq;
using System.Numerics;
using System.Text;
using System.Security.Cryptography;

namespace WelroRo.Client.Contacts;

/// <summary>
/// Generates a sorted, hashed safety number for out-of-band key verification.
/// Keys are sorted byte-array-lexicographically so the same pair of identities produces the
/// same number on both sides regardless of who initiated the conversation.
/// </summary>
public static class SafetyNumber
{
    /// <summary>Number of 5-digit groups and the number of hash rounds.</summary>
    private const int Groups = 12;
    private const int Rounds = 5200;

    /// <summary>
    /// Compute a 12-group, 5-digit safety number from both sides' encryption and signing
    /// public keys. Sorted lexicographically so A↔B = B↔A.
    /// </summary>
    public static string Compute(
        byte[] myEnc, byte[] mySign,
        byte[] theirEnc, byte[] theirSign)
    {
        var aCombined = Concat(myEnc, mySign);
        var bCombined = Concat(theirEnc, theirSign);

        // Sort halves byte-array-lexicographically so A↔B = B↔A.
        byte[] keyA, keyB;
        // Ties count as "mine first". Equal inputs give identical halves either way, so the result
        // stays symmetric.
        if (ByteCompare(aCombined, bCombined) <= 0)
        {
            keyA = aCombined; keyB = bCombined;
        }
        else
        {
            keyA = bCombined; keyB = aCombined;
        }

        // 5200-round SHA-512 chain: each round re-hashes the previous output with both
        // sorted key halves.
        var prefix = Encoding.UTF8.GetBytes("WelroRo-safety-v1");
        // The first round is salted with the version prefix and later rounds chain on the digest.
        // Both sides must use the same prefix and round count, or their numbers will differ.
        byte[] digest = SHA512.HashData(Concat(prefix, keyA, keyB));
        for (int i = 1; i < Rounds; i++)
            digest = SHA512.HashData(Concat(digest, keyA, keyB));

        var sb = new StringBuilder();
        for (int i = 0; i < Groups; i++)
        {
            // Each group takes 5 digest bytes, a 40-bit value, reduced modulo 100000. Twelve
            // groups consume 60 of the 64 SHA-512 bytes.
            ulong val = (((ulong)digest[i * 5] << 32) |
                         ((ulong)digest[i * 5 + 1] << 24) |
                         ((ulong)digest[i * 5 + 2] << 16) |
                         ((ulong)digest[i * 5 + 3] << 8) |
                         (ulong)digest[i * 5 + 4]) % 100_000UL;
            sb.Append(((int)val).ToString("D5"));
            // Groups come out three per line over four lines with no trailing newline, like "ddddd
            // ddddd ddddd\n...".
            sb.Append(i % 3 == 2 ? (i == Groups - 1 ? "" : "\n") : " ");
        }
        return sb.ToString();
    }

    private static int ByteCompare(byte[] a, byte[] b)
    {
        var len = Math.Min(a.Length, b.Length);
        for (int i = 0; i < len; i++)
        {
            if (a[i] != b[i]) return a[i].CompareTo(b[i]);
        }
        // When one array is a prefix of the other, the shorter one sorts first.
        return a.Length.CompareTo(b.Length);
    }

    private static byte[] Concat(params byte[][] parts)
    {
        var result = new byte[parts.Sum(p => p.Length)];
        var offset = 0;
        foreach (var p in parts)
        {
            p.CopyTo(result, offset);
            offset += p.Length;
        }
        return result;
    }
}

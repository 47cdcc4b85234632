using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using WelroRo.Client.Crypto;

namespace WelroRo.Client.Identity;

/// <summary>Derives a user's identity keys from three human secrets.
///
/// <para>Every phrase must be at least <see cref="MinPhraseLength"/> characters long (after
/// trimming), and all three must be different.</para>
///
/// <para>Given all three phrases and a nickname:</para>
/// <list type="number">
/// <item><b>Master seed</b> = Argon2id(phrase1 \0 phrase2 \0 phrase3, salt = a fixed domain
/// string, memory = 32 MiB, iterations = 3) by default.</item>
/// <item><b>Encryption key</b> = HKDF(master, info "encryption") -> X25519 private key</item>
/// <item><b>Signing key</b> = HKDF(master, info "signing") -> Ed25519 private key</item>
/// <item><b>Discovery id</b> = SHA-256(encPublicKey || sigPublicKey), lower-case hex.</item>
/// </list></summary>
public static class IdentityService
{
    /// <summary>
    /// Changing any of these strings changes every key and discovery id derived from the same
    /// phrases.
    /// </summary>
    private const string HkdfSalt = "WelroRo-v2";
    private const string HkdfInfoEnc = "encryption";
    private const string HkdfInfoSign = "signing";
    private const string HkdfInfoDatabase = "database-v1";
    private const string HkdfInfoRevocation = "revocation-v1";

    /// <summary>Minimum length for each of the three phrases.</summary>
    private const int MinPhraseLength = 75;
    /// <summary>
    /// The salt is fixed, not random, so the same phrases give the same seed on any device.
    /// </summary>
    private const string ArgonSalt = "WelroRo-v3-seed";

    /// <summary>True if the phrase, trimmed, is at least the minimum length.</summary>
    public static bool IsPhraseValid(string phrase) =>
        !string.IsNullOrEmpty(phrase) && phrase.Trim().Length >= MinPhraseLength;
    public static UserIdentity Derive(string phrase1, string phrase2, string phrase3,
        string? nickname = null, KdfCost? cost = null)
    {
        // A null cost falls back to Current. Identities derived under different costs do not
        // match.
        var seed = MasterSeed(phrase1, phrase2, phrase3, cost ?? Current);

        var hkdfSalt = System.Text.Encoding.UTF8.GetBytes(HkdfSalt);
        var encPrivate = HKDF.DeriveKey(HashAlgorithmName.SHA256, seed, Primitives.KeySize, hkdfSalt, System.Text.Encoding.UTF8.GetBytes(HkdfInfoEnc));
        var signPrivate = HKDF.DeriveKey(HashAlgorithmName.SHA256, seed, Primitives.KeySize, hkdfSalt, System.Text.Encoding.UTF8.GetBytes(HkdfInfoSign));

        var encPublic = Primitives.X25519PublicKey(encPrivate);
        var signPublic = Primitives.Ed25519PublicKey(signPrivate);

        // Encryption key first, then signing key, 32 bytes each. Swapping the order changes every
        // discovery id.
        var combined = new byte[64];
        encPublic.CopyTo(combined, 0);
        signPublic.CopyTo(combined, 32);
        // A 32-byte hash becomes 64 lower-case hex characters.
        var discoveryId = Convert.ToHexString(SHA256.HashData(combined)).ToLowerInvariant();

        return new UserIdentity
        {
            DiscoveryId = discoveryId,
            EncryptionPublicKey = encPublic,
            EncryptionPrivateKey = encPrivate,
            SigningPublicKey = signPublic,
            SigningPrivateKey = signPrivate,
            RevocationPublicKey = Primitives.Ed25519PublicKey(RevocationSeed(seed)),
            Nickname = nickname,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>The standard Argon2id cost.</summary>
    public static readonly KdfCost Default = new(MemoryKiB: 32 * 1024, Iterations: 3);
    /// <summary>
    /// This is mutable within the assembly. Everything derived after a change uses the new cost.
    /// </summary>
    internal static KdfCost Current = Default;

    private static byte[] MasterSeed(string phrase1, string phrase2, string phrase3, KdfCost? cost = null)
    {
        var parameters = cost ?? Current;
        ValidatePhrases(phrase1, phrase2, phrase3);
        // Trimming means outer whitespace never changes the keys. The \0 separators keep
        // ("ab","c") apart from ("a","bc").
        var input = $"{phrase1.Trim()}\0{phrase2.Trim()}\0{phrase3.Trim()}";

        // Derive once per (cost, input) and remember it: several derived keys need this same
        // 32-byte seed.
        var key = $"{parameters.MemoryKiB}/{parameters.Iterations}|{input}";
        // The lock covers the slow Argon2 run too, so concurrent derivations run one at a time.
        lock (SeedLock)
        {
            // Returns a copy, so a caller that changes its array cannot alter the cached seed.
            if (Seeds.TryGetValue(key, out var cached)) return (byte[])cached.Clone();

            var argonParams = new Argon2Parameters.Builder(Argon2Parameters.Argon2id)
                .WithVersion(Argon2Parameters.Version13)
                .WithSalt(System.Text.Encoding.UTF8.GetBytes(ArgonSalt))
                .WithMemoryAsKB(parameters.MemoryKiB)
                .WithIterations(parameters.Iterations)
                .WithParallelism(1)
                .Build();

            var generator = new Argon2BytesGenerator();
            generator.Init(argonParams);
            var seed = new byte[32];
            generator.GenerateBytes(System.Text.Encoding.UTF8.GetBytes(input), seed);

            // The cache is capped at 256 entries by dropping all of them at once.
            if (Seeds.Count >= 256) Seeds.Clear();
            Seeds[key] = (byte[])seed.Clone();
            return seed;
        }
    }

    // The revocation key has its own HKDF info string, so it is separate from the signing key.
    private static byte[] RevocationSeed(byte[] masterSeed)
        => HKDF.DeriveKey(HashAlgorithmName.SHA256, masterSeed, Primitives.KeySize,
            System.Text.Encoding.UTF8.GetBytes(HkdfSalt),
            System.Text.Encoding.UTF8.GetBytes(HkdfInfoRevocation));

    /// <summary>Returns this identity's revocation key pair.</summary>
    public static (byte[] PrivateKey, byte[] PublicKey) DeriveRevocationKey(
        string phrase1, string phrase2, string phrase3)
    {
        // This always uses the Current cost and cannot take one.
        var seed = RevocationSeed(MasterSeed(phrase1, phrase2, phrase3));
        return (seed, Primitives.Ed25519PublicKey(seed));
    }

    /// <summary>Derives the key that encrypts this identity's profile on disk. Separate from
    /// the messaging key (own HKDF info string) but built on the same Argon2id seed.</summary>
    public static byte[] DeriveDatabaseKey(string phrase1, string phrase2, string phrase3)
        => HKDF.DeriveKey(HashAlgorithmName.SHA256,
            MasterSeed(phrase1, phrase2, phrase3), Primitives.KeySize,
            System.Text.Encoding.UTF8.GetBytes(HkdfSalt),
            System.Text.Encoding.UTF8.GetBytes(HkdfInfoDatabase));

    private static readonly object SeedLock = new();
    private static readonly Dictionary<string, byte[]> Seeds = new();

    /// <summary>Argon2id cost: memory in KiB, then iterations.</summary>
    public readonly record struct KdfCost(int MemoryKiB, int Iterations);

    /// <summary>
    /// Phrases are checked before the cache lookup, so invalid input always throws.
    /// </summary>
    private static void ValidatePhrases(string p1, string p2, string p3)
    {
        if (!IsPhraseValid(p1)) throw new ArgumentException($"Phrase 1 must be at least {MinPhraseLength} characters long.");
        if (!IsPhraseValid(p2)) throw new ArgumentException($"Phrase 2 must be at least {MinPhraseLength} characters long.");
        if (!IsPhraseValid(p3)) throw new ArgumentException($"Phrase 3 must be at least {MinPhraseLength} characters long.");
        // The comparison is ordinal and case-sensitive. Phrases that differ only in case count as
        // different.
        if (p1.Trim() == p2.Trim() || p2.Trim() == p3.Trim() || p1.Trim() == p3.Trim())
            throw new ArgumentException("All three phrases must be different.");
    }
}

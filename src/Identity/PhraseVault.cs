using System.Security.Cryptography;
using System.Text;
using WelroRo.Client.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

namespace WelroRo.Client.Identity;

/// <summary>
/// The portable key file: the three phrases, sealed with an authenticated cipher
/// whose key comes from the holder's password through Argon2id.
/// </summary>
public static class PhraseVault
{
    static readonly byte[] Magic = "FSKEY1"u8.ToArray();

    // 64 MiB/3 passes: the price of making “try every password” the attacker's
    // effort rather than free. The parameters ride in the file, so they can be
    // raised later without breaking old files.
    public static readonly IdentityService.KdfCost DefaultCost = new(65536, 3);

    public const int MinPasswordLength = 10;
    const int SaltSize = 16, NonceSize = 12;
    const int HeaderSize = 6 + 8 + SaltSize + NonceSize; // magic + cost + salt + nonce
    const int MaxMemoryKiB = 262144;
    const int MaxIterations = 10;

    public static byte[] Seal(IReadOnlyList<string> phrases, string password, IdentityService.KdfCost? cost = null)
    {
        // The phrases are joined with newlines and Open insists on three lines again, so a phrase
        // containing a newline would seal but never open.
        if (phrases.Count != 3)
            throw new ArgumentException("Exactly three phrases are expected.", nameof(phrases));
        // Length is counted in UTF-16 chars, so 10 chars of non-ASCII text are more bytes into
        // Argon2id.
        if (password.Length < MinPasswordLength)
            throw new ClientException($"The password needs at least {MinPasswordLength} characters.",
                "vault_password_short", MinPasswordLength);
        var c = cost ?? DefaultCost;

        // Layout: 6 magic, 4 memory KiB, 4 iterations, 16 salt, 12 nonce = 38 bytes, with the cost
        // fields big-endian.
        var header = new byte[HeaderSize];
        Magic.CopyTo(header, 0);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(6), c.MemoryKiB);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(10), c.Iterations);
        // Fills the salt and nonce in one call, bytes 14..37, fresh for every seal.
        RandomNumberGenerator.Fill(header.AsSpan(14, SaltSize + NonceSize));

        var key = DeriveKey(password, header.AsSpan(14, SaltSize).ToArray(), c.MemoryKiB, c.Iterations);
        // Phrases are trimmed here, so Open returns the trimmed forms.
        var plain = Encoding.UTF8.GetBytes(string.Join('\n', phrases.Select(p => p.Trim())));
        // The whole header goes in as associated data, so changing the cost, salt or nonce makes
        // the tag fail on open.
        var ct = Primitives.AeadEncrypt(key, header.AsSpan(30, NonceSize).ToArray(), header, plain);
        // Key and plaintext are wiped once the ciphertext exists; only the sealed bytes leave this
        // method.
        CryptographicOperations.ZeroMemory(key);
        CryptographicOperations.ZeroMemory(plain);

        return [.. header, .. ct];
    }

    /// <summary>
    /// The file must be longer than the 38-byte header plus 16 further bytes, i.e. at least 55
    /// bytes, and start with the magic.
    /// </summary>
    public static bool LooksLikeVault(byte[] file)
        => file.Length > HeaderSize + 16 && file.AsSpan(0, Magic.Length).SequenceEqual(Magic);

    /// Throws ClientException("vault_wrong_password") when the AEAD tag does not
    /// verify — read the same for “wrong password” and “file tampered with”, since
    /// from here those are the same fact.
    public static string[] Open(byte[] file, string password)
    {
        if (!LooksLikeVault(file))
            throw new ClientException("This is not a WelroRo key file.", "vault_bad_file");

        var memory = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(file.AsSpan(6));
        var iterations = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(file.AsSpan(10));
        // The cost is read from the file before it is authenticated, so it is bounded first: at
        // most 256 MiB and 10 passes may be demanded by any file.
        if (memory < 8 || memory > MaxMemoryKiB || iterations < 1 || iterations > MaxIterations)
            throw new ClientException("This key file is not valid.", "vault_bad_file");

        // Same 38 bytes that were authenticated at seal time.
        var header = file[..HeaderSize];
        var key = DeriveKey(password, file.AsSpan(14, SaltSize).ToArray(), memory, iterations);
        var plain = Primitives.AeadDecrypt(key, file.AsSpan(30, NonceSize).ToArray(), header, file[HeaderSize..]);
        CryptographicOperations.ZeroMemory(key);
        if (plain == null)
            throw new ClientException("Wrong password, or the file was changed.", "vault_wrong_password");

        // A file whose decrypted text splits into other than three lines is rejected as invalid,
        // not as a wrong password.
        var lines = Encoding.UTF8.GetString(plain).Split('\n');
        CryptographicOperations.ZeroMemory(plain);
        if (lines.Length != 3)
            throw new ClientException("This key file is not valid.", "vault_bad_file");
        return lines;
    }

    static byte[] DeriveKey(string password, byte[] salt, int memoryKiB, int iterations)
    {
        // Parallelism stays 1 and the key 32 bytes; changing either alters the key, so existing
        // files would no longer open.
        var parameters = new Argon2Parameters.Builder(Argon2Parameters.Argon2id)
            .WithVersion(Argon2Parameters.Version13)
            .WithSalt(salt)
            .WithMemoryAsKB(memoryKiB)
            .WithIterations(iterations)
            .WithParallelism(1)
            .Build();
        var generator = new Argon2BytesGenerator();
        generator.Init(parameters);
        var key = new byte[32];
        generator.GenerateBytes(Encoding.UTF8.GetBytes(password), key);
        return key;
    }
}

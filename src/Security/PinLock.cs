using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace WelroRo.Client.Security;

// The optional PIN that locks the app and hides its content. This is a separate
// thing from the password, which holds the account and its data key: if the PIN is
// forgotten, the data is still there behind the password.
//
// The PIN itself is never stored. Only a salted PBKDF2 hash of it is, and it is used
// only to decide whether to unlock the screen. The password and the key derived from
// it remain what protects the account, so changing or removing the PIN touches nothing
// else.
public static class PinLock
{
    // A phone keypad gives ten digits, so four to eight digits is enough range without
    // asking for more typing than the app lock is worth.
    public const int MinDigits = 4;
    public const int MaxDigits = 8;

    private const int SaltBytes = 16;
    private const int HashBytes = 32;
    private const int Iterations = 200_000;

    // Whether the text is a valid PIN: four to eight digits and nothing else.
    public static bool IsValidPin(string? pin)
    {
        // Null, too short and too long all fail here, so callers never see an exception for bad
        // input.
        if (pin is not { Length: >= MinDigits and <= MaxDigits }) return false;
        // Only ASCII 0-9 pass; other Unicode digits such as Arabic-Indic numerals are rejected,
        // which keeps the UTF-8 bytes hashed for a PIN stable.
        return pin.All(char.IsAsciiDigit);
    }

    // The stored form of a new PIN: a random salt and the derived hash, side by side.
    // The salt is stored next to the hash because it is not a secret -- its only job
    // is to stop two users with the same PIN sharing a hash -- so there is nothing to
    // gain by hiding it and nothing is lost by keeping it with the hash.
    public static string Create(string pin)
    {
        if (!IsValidPin(pin))
            throw new ArgumentException($"The PIN must be {MinDigits} to {MaxDigits} digits.", nameof(pin));

        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        // Layout is salt then hash: 16 + 32 = 48 bytes, which becomes 64 Base64 characters. Verify
        // depends on this exact order and length.
        var blob = new byte[SaltBytes + HashBytes];
        salt.CopyTo(blob, 0);
        Hash(pin, salt).CopyTo(blob, SaltBytes);
        return Convert.ToBase64String(blob);
    }

    // Whether the text is the PIN that was stored. The comparison over the hash is
    // done in constant time: the PIN is short and the salt already makes a
    // brute-force attack expensive, but comparing it the cheap way would still leak
    // the answer one character at a time.
    public static bool Verify(string? pin, string? stored)
    {
        // An invalid PIN is refused before any hashing, so junk input never costs the 200,000
        // PBKDF2 rounds.
        if (string.IsNullOrEmpty(stored) || !IsValidPin(pin)) return false;

        byte[] blob;
        try { blob = Convert.FromBase64String(stored); }
        catch (FormatException) { return false; }
        // A blob that decodes but has the wrong size is rejected here, so the salt and hash slices
        // below are always exactly 16 and 32 bytes.
        if (blob.Length != SaltBytes + HashBytes) return false;

        var salt = blob.AsSpan(0, SaltBytes);
        var expected = blob.AsSpan(SaltBytes);
        // Hash and expected are both HashBytes long, so FixedTimeEquals compares every byte, and a
        // wrong PIN takes as long to reject as a nearly right one.
        return CryptographicOperations.FixedTimeEquals(Hash(pin, salt), expected);
    }

    private static byte[] Hash(string pin, ReadOnlySpan<byte> salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), salt,
            Iterations, HashAlgorithmName.SHA256, HashBytes);

    // Whether the app has been away long enough that the PIN should be asked for
    // again.
    //
    // `lastActiveUtc` is when the user was last using the app -- the most recent
    // foreground, gesture, or navigation. `nowUtc` is the clock at the moment of
    // resume. A non-positive `delay` falls back to fifteen seconds.
    //
    // A clock that has run backwards (`lastActiveUtc > nowUtc`) reads as away, and
    // locks. That is the failure that protects here: the alternative is a device
    // that lets its own clock be wound back in order to never be locked out.
    public static bool IsDue(DateTime lastActiveUtc, DateTime nowUtc, TimeSpan delay)
    {
        if (lastActiveUtc > nowUtc) return true;
        // With a zero delay the threshold is 15 s, so coming back 14 s after the last activity
        // stays unlocked and 15 s locks.
        var threshold = delay <= TimeSpan.Zero ? TimeSpan.FromSeconds(15) : delay;
        return nowUtc - lastActiveUtc >= threshold;
    }
}

/*
 * Exercises local identity handling with clients that no test here connects: creating and
 * reopening a profile through a cached database key, refusing bad phrases, drawing phrases from a
 * word corpus, sealing them with a password, and checking the app PIN. Each profile test uses its
 * own temporary directory, so no two profiles share files.
 */
using System.IO.Compression;
using System.Text;
using WelroRo.Client.Identity;
using WelroRo.Client.Security;

namespace WelroRo.Client.Tests;

public class IdentityTests
{
    private static readonly string[] P = Net.Phrases("ida");

    private static WelroRoClient Client(string dir) => new(new ClientOptions { ProfileDir = dir, ServerUrl = "http://127.0.0.1:1" });

    [Fact]
    public async Task Created_identity_reopens_with_the_cached_key()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var first = Client(dir);
        var id = first.CreateIdentity(P[0], P[1], P[2], "ida").DiscoveryId;
        await first.DisposeAsync();
        // The cached key is readable by its owner only.
        var keyFile = Path.Combine(dir, "dbkey.bin");
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(keyFile));

        // A second client on the same directory loads the identity, nickname included, from the
        // cached key alone, without asking for phrases.
        var again = Client(dir);
        Assert.True(again.TryLoadIdentity());
        Assert.Equal(id, again.Identity!.DiscoveryId);
        Assert.Equal("ida", again.Identity.Nickname);
        // A key file an earlier build left readable by others is narrowed when the key is stored again.
        File.SetUnixFileMode(keyFile, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
        // The same phrases on the existing profile open it and keep the stored identity.
        Assert.Equal(id, again.CreateIdentity(P[0], P[1], P[2], "other name").DiscoveryId);
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(keyFile));
        await again.DisposeAsync();

        // Other phrases derive another database key, which does not open the profile.
        var q = Net.Phrases("someone else");
        var other = Client(dir);
        Assert.Equal("db_open", Assert.Throws<ClientException>(() => other.CreateIdentity(q[0], q[1], q[2], null)).Code);
    }

    [Fact]
    public void Bad_phrases_are_refused()
    {
        var client = Client(Directory.CreateTempSubdirectory().FullName);
        // One phrase that is too short, or two that are equal, throws ArgumentException.
        Assert.Throws<ArgumentException>(() => client.CreateIdentity("too short", P[1], P[2], null));
        Assert.Throws<ArgumentException>(() => client.CreateIdentity(P[0], P[0], P[2], null));
        Assert.False(WelroRoClient.IsPhraseValid(new string('a', 74)));
    }

    [Fact]
    public async Task A_missing_or_wrong_cached_key_asks_for_the_phrases()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var first = Client(dir);
        first.CreateIdentity(P[0], P[1], P[2], null);
        await first.DisposeAsync();

        // A cached key that no longer opens the database and a missing cached key both make
        // TryLoadIdentity fail with NeedsPhrases set. A directory holding no profile fails with
        // NeedsPhrases clear.
        File.WriteAllBytes(Path.Combine(dir, "dbkey.bin"), new byte[32]);
        var wrong = Client(dir);
        Assert.False(wrong.TryLoadIdentity());
        Assert.True(wrong.NeedsPhrases);

        File.Delete(Path.Combine(dir, "dbkey.bin"));
        var missing = Client(dir);
        Assert.False(missing.TryLoadIdentity());
        Assert.True(missing.NeedsPhrases);

        var fresh = Client(Directory.CreateTempSubdirectory().FullName);
        Assert.False(fresh.TryLoadIdentity());
        Assert.False(fresh.NeedsPhrases);
    }

    /// <summary>A text of 6000 words drawn from 3000 different ones.</summary>
    private static string Corpus()
    {
        // The fixed seed gives the same corpus on every run.
        var rng = new Random(7);
        string Word(int n)
        {
            var sb = new StringBuilder();
            // Writes n as five base-26 letters, lowest first, so Word(0) is "aaaaa" and Word(27)
            // is "bbaaa".
            for (int i = 0; i < 5; i++, n /= 26) sb.Append((char)('a' + n % 26));
            return sb.ToString();
        }
        // The first 3000 positions use each index once and the rest pick at random, so all 3000
        // words occur. Every eleventh word (i = 0, 11, 22 …) takes a period.
        return string.Join(' ', Enumerable.Range(0, 6000).Select(i => Word(i < 3000 ? i : rng.Next(3000)) + (i % 11 == 0 ? "." : "")));
    }

    [Fact]
    public void Phrases_are_drawn_from_a_corpus_and_written_to_a_sheet()
    {
        var corpus = Corpus();
        var generator = new PhraseGenerator(corpus);
        var phrases = generator.Generate();
        Assert.Equal(3, phrases.Distinct().Count());
        Assert.All(phrases, p => Assert.True(WelroRoClient.IsPhraseValid(p)));

        var gz = new MemoryStream();
        using (var zip = new GZipStream(gz, CompressionLevel.Fastest, leaveOpen: true))
            zip.Write(Encoding.UTF8.GetBytes(corpus));
        gz.Position = 0;
        // Reading the same text from a gzip stream must build the same dictionary as the plain
        // string.
        Assert.Equal(generator.Dictionary, PhraseGenerator.FromGzip(gz).Dictionary);
        Assert.Throws<ArgumentException>(() => new PhraseGenerator("far too short"));
        // A longer word is no word of the dictionary, nor is a piece of it.
        Assert.DoesNotContain("abcdefghi", new PhraseGenerator(string.Concat(Enumerable.Repeat("abcdefghijkl ", 100)) + corpus).Dictionary);

        // A sheet decodes back to the same phrases, while a text with just two lines after its
        // first is refused with null.
        Assert.Equal(phrases, PhraseSheet.TryDecode(PhraseSheet.Encode(phrases)));
        Assert.Null(PhraseSheet.TryDecode("welroro-phrases-v1\none\ntwo"));
    }

    [Fact]
    public void Phrases_are_sealed_in_a_key_file_with_a_password()
    {
        var cost = new IdentityService.KdfCost(8, 1);
        var file = PhraseVault.Seal(P, "correct horse battery", cost);
        // Open returns the phrases trimmed, so they are compared with trimmed copies of P.
        Assert.Equal(P.Select(p => p.Trim()), PhraseVault.Open(file, "correct horse battery"));
        Assert.Equal("vault_wrong_password",
            Assert.Throws<ClientException>(() => PhraseVault.Open(file, "wrong horse battery")).Code);
        // Each failure has its own code: a wrong password when opening, a too-short password when
        // sealing, and a buffer that is no sealed file.
        Assert.Equal("vault_password_short", Assert.Throws<ClientException>(() => PhraseVault.Seal(P, "short", cost)).Code);
        Assert.Equal("vault_bad_file", Assert.Throws<ClientException>(() => PhraseVault.Open(new byte[80], "correct horse battery")).Code);
    }

    [Fact]
    public void The_app_pin_verifies_and_falls_due()
    {
        var stored = PinLock.Create("4821");
        Assert.True(PinLock.Verify("4821", stored));
        Assert.False(PinLock.Verify("4822", stored));
        // A stored value that is not Base64 makes Verify return false rather than throw, and a PIN
        // containing a letter is refused at creation.
        Assert.False(PinLock.Verify("4821", "not base64!"));
        Assert.Throws<ArgumentException>(() => PinLock.Create("12a4"));

        var now = DateTime.UtcNow;
        // With a one-minute timeout, a time 10 s before now is not due and 2 min before now is. A
        // time one minute after now counts as due too, and a zero timeout makes 20 s already due.
        Assert.False(PinLock.IsDue(now.AddSeconds(-10), now, TimeSpan.FromMinutes(1)));
        Assert.True(PinLock.IsDue(now.AddMinutes(-2), now, TimeSpan.FromMinutes(1)));
        Assert.True(PinLock.IsDue(now.AddMinutes(1), now, TimeSpan.FromMinutes(1)));
        Assert.True(PinLock.IsDue(now.AddSeconds(-20), now, TimeSpan.Zero));
    }
}

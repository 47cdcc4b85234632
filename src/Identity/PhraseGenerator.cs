using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace WelroRo.Client.Identity;

/// <summary>
/// Builds passphrases from a natural-language corpus.
///
/// A phrase is a run of corpus text starting at a random position, followed by
/// <see cref="RandomWords"/> words drawn at random from the corpus's
/// <see cref="DictionarySize"/> most frequent words.
/// </summary>
public sealed class PhraseGenerator
{
    /// <summary>The minimum phrase length the generated phrases are meant to clear.</summary>
    public const int MinPhraseLength = 75;

    /// <summary>The number of words sampled at random as the phrase's end.</summary>
    public const int RandomWords = 3;

    /// <summary>
    /// 2048 is 2^11, so each random word adds 11 bits.
    /// </summary>
    public const int DictionarySize = 2048;

    private readonly string[] _tokens;
    private readonly string[] _dictionary;

    /// <param name="corpus">Natural-language text. It is split on spaces, and each token keeps
    /// only letters, digits and common punctuation.</param>
    public PhraseGenerator(string corpus)
    {
        // Splitting is on spaces only. Plain strips line breaks, so "end\nnext" becomes the token
        // "endnext".
        _tokens = corpus.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(Plain).Where(t => t.Length > 0).ToArray();
        // At least 5,000 usable tokens are required.
        if (_tokens.Length < 5_000)
            throw new ArgumentException("The text is too short to draw phrases from.", nameof(corpus));

        // The most frequent words of four to nine letters, ties in ordinal order.
        _dictionary = Regex.Matches(corpus.ToLower(System.Globalization.CultureInfo.InvariantCulture), @"(?<!\p{L})\p{L}{4,9}(?!\p{L})")
            .Select(m => m.Value).GroupBy(w => w)
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
            .Take(DictionarySize).Select(g => g.Key).ToArray();
        if (_dictionary.Length < DictionarySize)
            throw new ArgumentException("The text has too few different words.", nameof(corpus));
    }

    /// <summary>Keeps only letters, digits and common punctuation of a token.</summary>
    private static string Plain(string token)
    {
        // A token made only of other symbols comes out empty and is dropped by the caller.
        var b = new StringBuilder(token.Length);
        foreach (var c in token)
            if (char.IsLetterOrDigit(c) || c is '.' or ':' or '-' or '!' or '?' or ',' or ';' or '\'') b.Append(c);
            else if (c == '\u2019') b.Append('\'');  // typographic apostrophe
        return b.ToString();
    }

    /// <summary>Reads a gzip stream of UTF-8 text - the form the corpus is shipped in.</summary>
    public static PhraseGenerator FromGzip(Stream gzipped)
    {
        using var inflated = new GZipStream(gzipped, CompressionMode.Decompress);
        // ReadToEnd loads the whole inflated corpus into memory.
        using var reader = new StreamReader(inflated, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        return new PhraseGenerator(reader.ReadToEnd());
    }

    /// <summary>The dictionary, most common first.</summary>
    public IReadOnlyList<string> Dictionary => _dictionary;

    /// <summary>Approximate bits of entropy per generated phrase.</summary>
    public double BitsPerPhrase =>
        Math.Log2(_tokens.Length) + RandomWords * Math.Log2(DictionarySize);

    /// <summary>Three distinct phrases. Words may repeat within a phrase, but never two
    /// identical generated phrases.</summary>
    /// <param name="nextInt">Source of uniform random integers in [0, max). Injectable so the
    /// generator can be exercised against a fixed sequence; production uses the system's
    /// cryptographically secure generator.</param>
    public string[] Generate(Func<int, int>? nextInt = null)
    {
        // Production default: RandomNumberGenerator.GetInt32 returns a value in [0, max).
        nextInt ??= max => RandomNumberGenerator.GetInt32(max);
        var phrases = new List<string>();
        while (phrases.Count < 3)
        {
            var phrase = One(nextInt);
            // A duplicate phrase is thrown away and a new one drawn, so the result always holds
            // three distinct phrases.
            if (!phrases.Contains(phrase)) phrases.Add(phrase);
        }
        return phrases.ToArray();
    }

    private string One(Func<int, int> nextInt)
    {
        // The end of the phrase: words drawn independently from the dictionary.
        var random = string.Join(' ', Enumerable.Range(0, RandomWords).Select(_ => _dictionary[nextInt(_dictionary.Length)]));

        // The body: a run of corpus text from a random position.
        var start = nextInt(_tokens.Length - 40);
        // start is taken from [0, tokens - 40), so at least 40 tokens follow it.
        var body = new StringBuilder();
        for (var i = start; i < _tokens.Length; i++)
        {
            if (body.Length > 0) body.Append(' ');
            body.Append(_tokens[i]);
            // Stops once body, space and random words reach 80 characters. For example, with 25
            // characters of random words, the body stops at 54 or more.
            if (body.Length + 1 /* word separator */ + random.Length >= 80) break;
        }
        // Reaches at least 80 characters unless the corpus runs out first, which leaves room above
        // the 75 minimum after trimming.
        return $"{body} {random}";
    }
}

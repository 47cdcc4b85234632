namespace WelroRo.Client.Identity;

/// <summary>
/// The plain-text form of the recovery phrases: a marker line followed by the
/// three phrases, one per line.
/// </summary>
public static class PhraseSheet
{
    const string Label = "welroro-phrases-v1";

    public static string Encode(IReadOnlyList<string> phrases)
        => string.Join('\n', [Label, .. phrases.Select(p => p.Trim())]);

    public static string[]? TryDecode(string text)
    {
        // TrimEntries also removes a trailing \r, so sheets saved with CRLF line ends still
        // decode.
        var lines = text.Split('\n', StringSplitOptions.TrimEntries);
        // Exactly the label plus three non-empty lines; anything else returns null rather than
        // throwing.
        return lines.Length == 4 && lines[0] == Label && lines.Skip(1).All(l => l.Length > 0)
            ? lines[1..]
            : null;
    }
}

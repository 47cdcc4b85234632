namespace WelroRo.Client;

/// <summary>
/// Diagnostic lines of the client, written to standard error when they are at least as important
/// as <see cref="Level"/>. Ids are shortened and URLs cut to their host, so a log never carries a
/// whole identity.
/// </summary>
public static class ClientLog
{
    public static ClientLogLevel Level { get; set; } = ClientLogLevel.Warning;

    public static void Debug(string area, string text) => Write(ClientLogLevel.Debug, area, text);
    public static void Info(string area, string text) => Write(ClientLogLevel.Info, area, text);
    public static void Warn(string area, string text) => Write(ClientLogLevel.Warning, area, text);

    /// <summary>The host part of a URL, or the text itself when it is not one.</summary>
    public static string Host(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Authority : url;

    /// <summary>The first eight characters of an id.</summary>
    public static string Short(string id) => id.Length > 8 ? id[..8] : id;

    private static void Write(ClientLogLevel level, string area, string text)
    {
        if (level <= Level)
            Console.Error.WriteLine($"{DateTime.UtcNow:HH:mm:ss.fff} {level} [{area}] {text}");
    }
}

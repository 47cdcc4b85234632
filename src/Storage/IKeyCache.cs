namespace WelroRo.Client.Storage;

/// <summary>
/// The remembered unlock key: the OS secret service where there is one (libsecret and the wallet
/// both present the org.freedesktop.Secrets interface), a file otherwise (SYSTEM.md §H).
/// </summary>
public interface IKeyCache
{
    /// <summary>
    /// Returns null when no key is remembered.
    /// </summary>
    byte[]? Load();
    void Store(byte[] key);
}

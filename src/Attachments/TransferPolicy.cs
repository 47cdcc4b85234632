namespace WelroRo.Client.Attachments;

/// <summary>When a transfer may move bytes. Evaluated from sent facts, never from the UI's text
/// (doc §F16, INTERFACE.md).</summary>
public enum FileTransferMode { Always, WifiOnly, WifiExceptSmall }

public enum NetworkKind { Unknown, Wifi, Mobile }

/// <summary>
/// A mobile link is what mobile data costs; the wifi-except-small exception is 1 MiB (doc §4.2).
/// Mode and network are two facts, not one (SYSTEM.md §K): flattening them to "mobile" forbids
/// every transfer on mobile even with "always" set, and throttling the UI strands a mode changed
/// while the worker is mid-transfer.
/// </summary>
public sealed class TransferPolicy
{
    /// <summary>
    /// 1 MiB exactly; a file of that size still counts as small.
    /// </summary>
    public const long SmallFileBytes = 1024L * 1024;

    public FileTransferMode Mode { get; set; } = FileTransferMode.Always;
    public NetworkKind Network { get; set; } = NetworkKind.Unknown;

    /// <summary>The link is not known to be mobile: a desktop with no network object looks "not
    /// wifi" (SYSTEM.md §K), and punishing that with refusal breaks received files on every Linux
    /// and Windows machine.</summary>
    public bool Allows(long fileSize) =>
        Mode == FileTransferMode.Always || Network != NetworkKind.Mobile ||
        (Mode == FileTransferMode.WifiExceptSmall && fileSize <= SmallFileBytes);
}

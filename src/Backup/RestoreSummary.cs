namespace WelroRo.Client.Backup;

/// <summary>What a restore brought across.</summary>
public record RestoreSummary(
    int Contacts, int Aliases, int Messages,
    int AttachmentFilesRestored, int ReceivedNowDownloadable,
    int SentDropped, int Skipped,
    BackupProfile? Profile = null);

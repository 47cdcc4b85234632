namespace WelroRo.Client.Backup;

/// <summary>What a backup covers.</summary>
public record BackupSummary(
    int Contacts, int Aliases, int Messages,
    int AttachmentFilesIncluded, int AttachmentFilesLeftOut, long Bytes);

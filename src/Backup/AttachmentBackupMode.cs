namespace WelroRo.Client.Backup;

/// <summary>What a backup carries of received files (doc §20.4). Files are optional.</summary>
public enum AttachmentBackupMode { None, Recent, All }

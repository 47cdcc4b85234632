namespace WelroRo.Client;

/// <summary>Result of SendMessage (doc §7.2).</summary>
public enum SendStatus { Delivered, QueuedRecipientOffline, QueuedNoServer }

/// <summary>
/// How an existing message changed after it was first shown.
/// </summary>
public enum MessageChangeKind { Edited, Retracted, FileRemoved, Reacted }

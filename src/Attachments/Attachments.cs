using System.Text.Json.Serialization;

namespace WelroRo.Client.Attachments;

/// <summary>Where a file is in its life (doc §17.6), kept separate so a test can exercise the
/// lifecycle without a network. Removal is retained for whoever still has the file (§17.7).</summary>
public enum AttachmentState { Offered, Receiving, Complete, Failed, Removed }

/// <summary>
/// Whether this device sent the file or received it.
/// </summary>
public enum AttachmentDirection { Sent, Received }

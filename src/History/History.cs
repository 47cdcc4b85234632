using System.Text.Json.Serialization;
using WelroRo.Client.Storage;

namespace WelroRo.Client.History;

/// <summary>
/// Whether this device sent the message or received it.
/// </summary>
public enum MessageDirection { Sent, Received }

/// <summary>doc §6.8: a local delete is kept separately from a remote retraction, because undoing
/// the first must not let it pose as the second.</summary>
public enum MessageState { Normal, DeletedForMe, Retracted, FileDeleted, FileRetracted }

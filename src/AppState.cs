using WelroRo.Client.History;

namespace WelroRo.Client;

/// <summary>
///   Chat-list entry. One row per open conversation, one-to-one or
///   group.
/// </summary>
public sealed record ConversationSummary(
    Conversation Conversation,
    string Title,
    string? Photo,
    HistoryEntry? Last,
    int Count,
    bool ArchivedContact = false)
{
    /// <summary>
    /// An inactive group still counts as a group here; its Group value remains set.
    /// </summary>
    public bool IsGroup => Conversation.Group is not null;

    /// <summary>
    /// A null Group fails the property pattern, so one-to-one rows count as archived only through
    /// ArchivedContact; a group row is archived when inactive, whatever the contact flag.
    /// </summary>
    public bool IsArchived => ArchivedContact || Conversation.Group is { Active: false };

    /// <summary>
    ///   Sidebar preview text: the retracted placeholder when the last
    ///   message was deleted or its file removed.
    /// </summary>
    public string Preview => Last is null
        ? ""
        : Last.State switch
        {
            MessageState.Retracted => "Message deleted",
            MessageState.FileRetracted => "File removed",
            _ => Last.Text,
        };
}

/// <summary>
///   A contact's claimed intent to re-enroll: session ID and the time
///   it was made.
/// </summary>
public sealed record DeviceSyncRequestInfo(string Id, DateTime At);

/// <param name="WhoId">Who reacted.</param>
/// <param name="Mine">I reacted this way.</param>
public sealed record Reaction(string WhoId, string WhoName, string Emoji, bool Mine);

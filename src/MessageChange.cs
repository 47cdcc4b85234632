namespace WelroRo.Client;

// One changed message from a poll / refresh: which conversation it's in, the
// changed message's id, its index in the conversation's history, the author
// fields, and the kind of change.
// `NewText`, when non-null, is the message's full current wire text.
public sealed record MessageChange(
    Conversation Conversation,
    string MessageId,
    int HistoryIndex,
    string AuthorId,
    string AuthorName,
    MessageChangeKind Kind,
    string? NewText);

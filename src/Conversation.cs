using WelroRo.Client.Groups;
using WelroRo.Client.History;

namespace WelroRo.Client;

/// <summary>
/// One chat: a contact (<paramref name="ContactId"/>) or a group (<paramref name="Group"/>), and
/// the key its history is kept under.
/// </summary>
public sealed record Conversation(string HistoryKey, string? ContactId, GroupRecord? Group);

/// <summary>What a send did: its text, time, and how many of its recipients it reached.</summary>
public sealed record SentMessage(
    Conversation Conversation, string Text, long Ts, bool IsFile, SendStatus Status, int Delivered, int Recipients);

/// <summary>A message that arrived, with its number in the conversation.</summary>
public sealed record ChatMessage(
    Conversation Conversation, string FromId, string FromName, bool Mine, bool FromMyDevice, bool IsFile,
    string Text, string? ReplyToId, int? ReplyIndex, int Index);

/// <summary>A numbered history line; <paramref name="ReplyTo"/> is the number it answers.</summary>
public sealed record HistoryLine(int Number, HistoryEntry Entry, int? ReplyTo);

/// <summary>One search result and the conversation it is in.</summary>
public sealed record SearchHit(Conversation Conversation, string Title, string AuthorName, HistoryEntry Entry);

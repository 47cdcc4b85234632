namespace WelroRo.Client.History;

/// <summary>
/// One message as the client remembers or shows it, and what the history file
/// holds. The file format depends on these names and values.
/// </summary>
public class HistoryEntry
{
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public required string Id { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("direction")]
    public required MessageDirection Direction { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("at")]
    public DateTime At { get; set; } = DateTime.UtcNow;
    [System.Text.Json.Serialization.JsonPropertyName("text")]
    public required string Text { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("reply_to")]
    public string? ReplyToId { get; set; }
    /// <summary>The sender as it appeared in this chat.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("from")]
    public string? From { get; set; }
    /// <summary>The sender's own clock, milliseconds.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("ts")]
    public long Ts { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("state")]
    public MessageState State { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("edited_ts")]
    public long? EditedTs { get; set; }

    /// <summary>
    /// Derived from EditedTs and not written to the file.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Edited => EditedTs != null;
}

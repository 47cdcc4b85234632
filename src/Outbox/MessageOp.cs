using System.Text.Json.Serialization;

namespace WelroRo.Client.Outbox;

/// <summary>
/// A change to a message already sent: an edit's new text, a retraction (with the author's
/// group sequence number) or a reaction's emoji. <see cref="Target"/> is the message id.
/// </summary>
public sealed class MessageOp
{
    [JsonPropertyName("target")] public string Target { get; set; } = "";
    [JsonPropertyName("text")] public string? Text { get; set; }
    [JsonPropertyName("seq")] public long Seq { get; set; }
    [JsonPropertyName("emoji")] public string? Emoji { get; set; }
}

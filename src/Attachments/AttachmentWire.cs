using System.Text.Json.Serialization;

namespace WelroRo.Client.Attachments;

/// <summary>
/// Plaintext JSON payload of a <c>t=attachment_offer</c> message (sent encrypted, like <c>t=text</c>).
/// <para>
/// <see cref="Root"/> is the hex Merkle <i>content id</i> — a commitment to every
/// chunk leaf, hence to the whole file.
/// </para>
/// </summary>
public class AttachmentOffer
{
    /// <summary>
    /// Name, mime and root must be present when deserializing; a payload missing any of them fails
    /// to decode.
    /// </summary>
    [JsonPropertyName("name")] public required string Name { get; set; }
    [JsonPropertyName("mime")] public required string Mime { get; set; }
    /// <summary>
    /// Size is needed alongside the leaves to recompute the content id, as the restore check does.
    /// </summary>
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("root")] public required string Root { get; set; }
    /// <summary>
    /// Optional base64 thumbnail preview of the original, carried inside the sealed
    /// offer. Older offer JSON carries no such key, so old payloads still decode.
    /// </summary>
    [JsonPropertyName("thumbnail")] public string? Thumbnail { get; set; }
}

/// <summary>
/// Plaintext JSON payload of a <c>t=attachment_request</c>: the receiver asks the sender
/// to send a file. <see cref="Missing"/> lists the chunk indices the receiver still needs.
/// </summary>
public class AttachmentRequest
{
    [JsonPropertyName("ref")] public required string Ref { get; set; }
    /// <summary>
    /// Missing has no initializer, so it is null when the key is absent from the JSON.
    /// </summary>
    [JsonPropertyName("missing")] public List<int> Missing { get; set; }
}

/// <summary>
/// <b>Retired (v2).</b> The per-chunk wire shape; kept only so pre-v2 history rows
/// can still be read instead of crashing.
/// </summary>
public class AttachmentChunk
{
    [JsonPropertyName("ref")] public required string Ref { get; set; }
    /// <summary>
    /// Chunk indices are positions among TotalChunks for the file named by Ref.
    /// </summary>
    [JsonPropertyName("chunk_id")] public int ChunkId { get; set; }
    [JsonPropertyName("total_chunks")] public int TotalChunks { get; set; }
    /// <summary>
    /// Data is required, so a stored chunk row without it will not deserialize.
    /// </summary>
    [JsonPropertyName("data")] public required string Data { get; set; }
    /// <summary>Merkle inclusion vector anchoring this chunk to <see cref="AttachmentOffer.Root"/>.</summary>
    [JsonPropertyName("proof")] public List<string> Proof { get; set; } = [];
}

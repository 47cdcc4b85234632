using System.Text.Json.Serialization;

namespace WelroRo.Client.Attachments;

// AttachmentHave is the attachment_have envelope payload. have lists every chunk index
// the sender has, encoded with ChunkBitmap.
public class AttachmentHave
{
    [JsonPropertyName("ref")]
    public required string Ref { get; set; }

    [JsonPropertyName("complete")]
    public bool Complete { get; set; }

    [JsonPropertyName("busy")]
    public bool Busy { get; set; }

    [JsonPropertyName("have")]
    public string Have { get; set; } = "";
}

// ChunkBitmap holds the have-bit helpers: one bit per chunk index, base64-encoded.
// Decode returns null when the text is corrupt or has the wrong length.
public static class ChunkBitmap
{
    public static string Encode(IEnumerable<int> ids, int chunks)
    {
        // Rounds up to whole bytes: 10 chunks need 2 bytes, 0 chunks give an empty array and an
        // empty string.
        var bytes = new byte[(chunks + 7) / 8];
        foreach (var i in ids)
        {
            // Out-of-range indices are dropped silently rather than growing the bitmap, so the
            // output length depends only on chunks.
            if (i < 0 || i >= chunks)
            {
                continue;
            }
            // Chunk 10 sets bit 2 of byte 1, giving byte value 4. Duplicate indices just set the
            // same bit again.
            bytes[i / 8] |= (byte)(1 << (i % 8));
        }
        return Convert.ToBase64String(bytes);
    }

    // Decode returns an empty set for "" (the fresh-pending case), null when the text is
    // corrupt or the wrong length for chunks.
    public static HashSet<int>? Decode(string text, int chunks)
    {
        if (string.IsNullOrEmpty(text))
        {
            // An empty have string means no chunks held; it is checked before the length test,
            // which would otherwise return null whenever chunks is above zero.
            return [];
        }
        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(text);
        }
        catch (FormatException)
        {
            // Malformed base64 is reported as null, never thrown, so callers must handle a null
            // set.
            return null;
        }
        // Every valid bitmap for a chunk count is exactly (chunks + 7) / 8 bytes, so text encoded
        // for another count is rejected here instead of being read with shifted bits.
        if (bytes.Length != (chunks + 7) / 8)
        {
            return null;
        }
        var ids = new HashSet<int>();
        for (var i = 0; i < chunks; i++)
        {
            // Bits are least-significant first within each byte: chunk 9 is bit 1 of byte 1.
            // Padding bits past chunks in the last byte are ignored.
            if ((bytes[i / 8] & (1 << (i % 8))) != 0)
            {
                ids.Add(i);
            }
        }
        return ids;
    }
}

// AttachmentRecord is one row of the attachments table, in its JSON projection.
public class AttachmentRecord
{
    [JsonPropertyName("ref")]
    public required string Ref { get; set; }

    [JsonPropertyName("contact_id")]
    public required string ContactId { get; set; }

    [JsonPropertyName("direction")]
    public AttachmentDirection Direction { get; set; }

    [JsonPropertyName("name")]
    public required string Name { get; set; }

    [JsonPropertyName("mime")]
    public required string Mime { get; set; }

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("root")]
    public required string Root { get; set; }

    [JsonPropertyName("chunks")]
    public int Chunks { get; set; }

    [JsonPropertyName("strikes")]
    public int Strikes { get; set; }

    [JsonPropertyName("group_id")]
    public string? GroupId { get; set; }

    [JsonPropertyName("waiting_network")]
    public bool WaitingNetwork { get; set; }

    [JsonPropertyName("network_override")]
    public bool NetworkOverride { get; set; }

    [JsonPropertyName("from_my_device")]
    public bool FromMyDevice { get; set; }

    [JsonPropertyName("state")]
    public AttachmentState State { get; set; }

    [JsonPropertyName("path")]
    public string? Path { get; set; }

    [JsonPropertyName("holder_strikes")]
    public Dictionary<string, int> HolderStrikes { get; set; } = new();

    [JsonPropertyName("banned_holders")]
    public List<string> BannedHolders { get; set; } = new();

    [JsonPropertyName("last_activity_at")]
    public DateTime LastActivityAt { get; set; } = DateTime.UtcNow;
}

using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using WelroRo.Client.Attachments;
using WelroRo.Client.Contacts;
using WelroRo.Client.History;

namespace WelroRo.Client;

/// <summary>Sync request sent by a device.</summary>
public sealed class DeviceSyncRequest
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("device")]
    public string Device { get; set; } = "";   // caller device id

    [JsonPropertyName("have")]
    public Dictionary<string, string> Have { get; set; } = new();

    [JsonPropertyName("contacts")]
    public Dictionary<string, string> Contacts { get; set; } = new();

    [JsonPropertyName("code")]
    public string Code { get; set; } = "";

    /// <summary>
    /// Sender's timestamp for the request.
    /// </summary>
    [JsonPropertyName("ts")]
    public long Ts { get; set; }
}

/// <summary>Decrypted sync answer delivered to the requester.</summary>
public sealed class DeviceSyncData
{
    [JsonPropertyName("refused")]
    public bool Refused { get; set; }

    [JsonPropertyName("last")]
    public bool Last { get; set; }            // final chunk of the current send

    [JsonPropertyName("request")]
    public string Request { get; set; } = ""; // which request this answers

    [JsonPropertyName("to_device")]
    public string ToDevice { get; set; } = "";

    [JsonPropertyName("contacts")]
    public List<Contact> Contacts { get; set; } = new();

    /// <summary>
    /// Ids in this list have their stored entry overwritten rather than merged.
    /// </summary>
    [JsonPropertyName("replace")]
    public List<string> Replace { get; set; } = new();

    [JsonPropertyName("remove")]
    public List<string> Remove { get; set; } = new();

    // History entries keyed by conversation.
    [JsonPropertyName("history")]
    public Dictionary<string, List<HistoryEntry>> History { get; set; } = new();

    [JsonPropertyName("attachments")]
    public List<AttachmentRecord> Attachments { get; set; } = new();
}

/// <summary>
/// Monotonic clock built from UTC ticks with a random per-process tag in the
/// low 12 bits, so values from distinct clients stay distinct while still
/// comparing chronologically. Each call returns at least one step more than
/// the previous one.
/// </summary>
public static class MessageClock
{
    private const int TagBits = 12;
    private const long Step = 1L << TagBits;
    /// <summary>
    /// GetInt32 returns 0..4095, so the tag always fits in the 12 low bits that the tick value
    /// gives up.
    /// </summary>
    private static readonly long Tag = RandomNumberGenerator.GetInt32((int)Step);

    private static readonly object Lock = new();
    private static long _last;

    public static long Next()
    {
        // Without the lock, two threads could read the same _last and return equal values.
        lock (Lock)
        {
            // Clearing the low 12 bits of the ticks and ORing in the tag gives, e.g., ticks
            // 0x12345 with tag 5 to 0x12005. Step is 4096 and leaves the low bits alone, so every
            // value from this process carries the same tag. The Max keeps the result rising even
            // when the wall clock stalls or steps back.
            _last = Math.Max((DateTime.UtcNow.Ticks >> TagBits << TagBits) | Tag, _last + Step);
            return _last;
        }
    }
}

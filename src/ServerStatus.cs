using System.Text.Json.Serialization;
using WelroRo.Client.Contacts;

namespace WelroRo.Client;

/// <summary>One relay of this profile: connected or not, why it refused us, and its access mode.</summary>
public sealed record ServerStatus(ServerEntry Server, bool Connected, string? Refusal, string? Access);

/// <summary>What one relay answered to a flag call.</summary>
public sealed record FlagResult(string Url, bool Ok, string? Error);

/// <summary>A flag a relay holds for this identity: who waits for whom, and until when.</summary>
public sealed record FlagInfo(string Url, string From, string To, string State, DateTime? NextConnectAt);

/// <summary>A flag as the relay's flags API returns it.</summary>
public sealed class FlagDto
{
    [JsonPropertyName("from")] public string From { get; set; } = "";
    [JsonPropertyName("to")] public string To { get; set; } = "";
    [JsonPropertyName("state")] public string State { get; set; } = "";
    [JsonPropertyName("next_connect_at")] public DateTime? NextConnectAt { get; set; }
}

using System.Collections.Generic;

namespace WelroRo.Client.Relay;

/// <summary>
/// Outcome of a pooled send across several relays.
/// </summary>
/// <param name="Delivered">Some relay accepted the envelope.</param>
/// <param name="AnyReachable">At least one relay answered.</param>
/// <param name="ReachableUrls">The relays that answered.</param>
/// <param name="DeliveredVia">The relay that accepted the envelope.</param>
/// <param name="SelfMultiDevice">The accepting relay flagged the send as reaching the sender's other devices.</param>
public record PoolSendResult(
    bool Delivered,
    bool AnyReachable,
    IReadOnlyList<string> ReachableUrls,
    string DeliveredVia,
    bool SelfMultiDevice);

namespace WelroRo.Client.Relay;

/// <summary>
/// Outcome of a single-relay submit: whether the envelope was accepted, and whether the
/// relay reported it as a multi-device self send.
/// </summary>
/// <param name="Delivered">The relay accepted the envelope.</param>
/// <param name="SelfMultiDevice">The relay flagged the send as reaching the sender's other devices.</param>
public record SendResult(bool Delivered, bool SelfMultiDevice);

namespace WelroRo.Client.History;

/// <summary>
/// A position in the history list, identified by the timestamp AND id of the
/// entry on the edge of a loaded window.
/// </summary>
public readonly record struct HistoryCursor(long Ts, string Id);

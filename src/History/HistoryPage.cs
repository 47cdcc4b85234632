namespace WelroRo.Client.History;

/// <summary>
/// One contiguous, loaded stretch of history, oldest first, plus whether the list
/// continues beyond each end.
/// </summary>
public sealed record HistoryPage(
    IReadOnlyList<HistoryEntry> Entries,
    bool HasMoreBefore,
    bool HasMoreAfter)
{
    /// <summary>Cursor for the oldest end, or null if empty.</summary>
    public HistoryCursor? Oldest =>
        Entries.Count == 0 ? null : new HistoryCursor(Entries[0].Ts, Entries[0].Id);

    /// <summary>Cursor for the newest end, or null if empty.</summary>
    public HistoryCursor? Newest =>
        Entries.Count == 0
            ? null
            : new HistoryCursor(Entries[^1].Ts, Entries[^1].Id);
}

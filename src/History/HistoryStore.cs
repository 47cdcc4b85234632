using System.Data.Common;
using Microsoft.Data.Sqlite;
using WelroRo.Client.Storage;

namespace WelroRo.Client.History;

/// <summary>
/// Per-profile message history: messages, edits, retractions, reactions and read marks.
/// </summary>
public class HistoryStore
{
    private readonly ClientDatabase _db;

    /// <summary>The column list every Map() read is paired with.</summary>
    private const string Columns = "id, direction, text, reply_to, from_id, ts, state, edited_ts";

    /// <summary>Every query that shows a conversation excludes rows the
    /// user deleted for themselves: state <> DeletedMe.</summary>
    private const string Visible = "state <> 1";

    public HistoryStore(ClientDatabase db)
    {
        _db = db;
    }

    /// <summary>Opens the database for a profile folder.</summary>
    internal HistoryStore(string profileDir)
        : this(ClientDatabase.Open(profileDir)) { }

    /// <summary>
    /// Reads columns by position in the order of Columns; o shifts them when a query selects conv
    /// first, as Map(r, 1) does. At reads the stored ts as DateTime ticks in UTC.
    /// </summary>
    private static HistoryEntry Map(SqliteDataReader r, int o = 0) => new()
    {
        Id = r.GetString(o),
        Direction = (MessageDirection)r.GetInt32(o + 1),
        Text = r.GetString(o + 2),
        ReplyToId = r.IsDBNull(o + 3) ? null : r.GetString(o + 3),
        From = r.IsDBNull(o + 4) ? null : r.GetString(o + 4),
        Ts = r.GetInt64(o + 5),
        At = new DateTime(r.GetInt64(o + 5), DateTimeKind.Utc),
        State = (MessageState)r.GetInt32(o + 6),
        EditedTs = r.IsDBNull(o + 7) ? null : r.GetInt64(o + 7),
    };

    /// <summary>
    /// Appends a message unless one with the same (conversation, id) already
    /// exists: the primary key makes a retried send or a redelivered inbound
    /// message land once. Returns whether this call stored the message; a
    /// true return also applies any edit, retract, or file retract that
    /// arrived before the message, so a reordered backlog still converges.
    /// </summary>
    public bool Append(
        string conversation,
        string messageId,
        long originTs,
        MessageDirection direction,
        string text,
        string? replyToId = null,
        string? from = null,
        MessageState state = MessageState.Normal,
        long? editedTs = null)
    {
        // INSERT OR IGNORE reports 0 changed rows when (conv, id) already exists, which detects a
        // duplicate without a prior read.
        if (_db.Execute(
                "INSERT OR IGNORE INTO messages(conv, id, ts, direction, text, reply_to, from_id, state, edited_ts) " +
                "VALUES($c, $i, $t, $d, $x, $r, $f, $s, $e)",
                ("$c", conversation), ("$i", messageId), ("$t", originTs), ("$d", (int)direction),
                ("$x", text), ("$r", replyToId), ("$f", from), ("$s", (int)state), ("$e", editedTs)) == 0)
            return false;
        // Reached only when this call stored the row; a duplicate Append returns false above and
        // never re-runs parked ops.
        ApplyParkedOps(conversation, messageId);
        return true;
    }

    private bool Exists(string conversation, string id) =>
        _db.Scalar("SELECT COUNT(*) FROM messages WHERE conv = $c AND id = $i",
            ("$c", conversation), ("$i", id)) > 0;

    /// <summary>
    /// These strings are part of message_ops' conflict key (conv, target, kind), so changing one
    /// strands rows parked under the old value.
    /// </summary>
    private const string KindEdit = "edit", KindRetract = "retract", KindFileRetract = "file_retract";

    /// <summary>
    /// Parks an edit, retract, or file-retract that arrived before the message
    /// row. Last write wins per (target, kind), which for retract and
    /// file-retract is a no-op after the first; edit timestamps are payload-
    /// deterministic, so last-write-wins also produces convergence.
    /// </summary>
    private void Park(string conversation, string target, string kind, long ts, string? text) =>
        _db.Execute(
            "INSERT INTO message_ops(conv, target, kind, ts, text) VALUES($c, $g, $k, $t, $x) " +
            "ON CONFLICT(conv, target, kind) DO UPDATE SET ts = excluded.ts, text = excluded.text " +
            "WHERE excluded.ts > message_ops.ts",
            ("$c", conversation), ("$g", target), ("$k", kind), ("$t", ts), ("$x", text));

    /// <summary>
    /// Re-applies anything parked for this row: edits first, then file
    /// retracts, then retracts, so a removal always wins over an edit.
    /// </summary>
    private void ApplyParkedOps(string conversation, string id)
    {
        var ops = _db.Query(
            "SELECT kind, ts, text FROM message_ops WHERE conv = $c AND target = $g",
            r => (kind: r.GetString(0), ts: r.GetInt64(1), text: r.IsDBNull(2) ? null : r.GetString(2)),
            ("$c", conversation), ("$g", id));
        // Returning here skips the delete when nothing was parked.
        if (ops.Count == 0)
            return;
        // Order matters: edits run while the row is still in state 0, then file retracts and
        // retracts clear the text. A parked removal therefore always ends up over a parked edit,
        // whatever order they arrived in.
        foreach (var o in ops.Where(o => o.kind == KindEdit))
            Edit(conversation, id, o.text ?? "", o.ts);
        // FileRetract and Retract ignore the parked ts, which Park stores as 0 for them.
        foreach (var o in ops.Where(o => o.kind == KindFileRetract))
            FileRetract(conversation, id);
        foreach (var o in ops.Where(o => o.kind == KindRetract))
            Retract(conversation, id);
        // Parked ops are deleted only after they were applied, so each applies once. Once the row
        // exists, later edits and retracts apply directly instead of being parked.
        _db.Execute("DELETE FROM message_ops WHERE conv = $c AND target = $g",
            ("$c", conversation), ("$g", id));
    }

    /// <summary>
    /// Overwrites a text row's body in place; a row that doesn't exist yet
    /// is parked and applied when its Append arrives.
    /// </summary>
    /// <param name="editTs">Origin timestamp of the edit payload.</param>
    /// <remarks>
    /// The WHERE clause re-checks edited_ts at write time, not just state:
    /// two edits parked under the same target arrive in either order across
    /// a reconnect, and without this clause the second one to apply would
    /// win instead of the one with the larger timestamp. This is the same
    /// last-write-wins test Park uses against message_ops.
    /// </remarks>
    public bool Edit(string conversation, string id, string text, long editTs)
    {
        if (!Exists(conversation, id))
        {
            Park(conversation, id, KindEdit, editTs, text);
            return false;
        }
        // state = 0 keeps an edit from restoring text on any row not in that state. A stale or
        // blocked edit returns false.
        return _db.Execute(
                   "UPDATE messages SET text = $x, edited_ts = $e WHERE conv = $c AND id = $i " +
                   "AND state = 0 AND (edited_ts IS NULL OR edited_ts < $e)",
                   ("$x", text), ("$e", editTs), ("$c", conversation), ("$i", id)) > 0;
    }

    /// <summary>
    /// Removes a row's body and marks it as retracted; a row that doesn't
    /// exist yet is parked and applied when its Append arrives. Also applies
    /// to rows whose file was deleted or retracted.
    /// </summary>
    public bool Retract(string conversation, string id)
    {
        if (!Exists(conversation, id)) { Park(conversation, id, KindRetract, 0, null); return false; }
        // Retract also accepts states 3 and 4. Clearing edited_ts means the digest entry for the
        // row no longer carries the edit timestamp.
        return _db.Execute(
            "UPDATE messages SET text = '', state = $s, edited_ts = NULL WHERE conv = $c AND id = $i " +
            "AND state IN (0, 3, 4)",
            ("$s", (int)MessageState.Retracted), ("$c", conversation), ("$i", id)) > 0;
    }

    /// <summary>
    /// Clears a row's text, marks it DeletedMe, and leaves it hidden from
    /// queries: this user's viewpoint only, the peer may still hold their
    /// own copy.
    /// </summary>
    public bool DeleteForMe(string conversation, string id) => _db.Execute(
        "UPDATE messages SET text = '', state = $s, edited_ts = NULL WHERE conv = $c AND id = $i " +
        "AND state <> 1",
        ("$s", (int)MessageState.DeletedForMe), ("$c", conversation), ("$i", id)) > 0;

    /// <summary>
    /// Marks a row's file as deleted: the row itself stays visible. Only a
    /// row in the normal state changes.
    /// </summary>
    public bool FileDelete(string conversation, string id) => _db.Execute(
        "UPDATE messages SET state = $s WHERE conv = $c AND id = $i AND state = 0",
        ("$s", (int)MessageState.FileDeleted), ("$c", conversation), ("$i", id)) > 0;

    /// <summary>
    /// Clears the text of a normal or file-deleted row and marks it as
    /// file-retracted; a row that doesn't exist yet is parked and applied
    /// when its Append arrives. Anything else is unchanged.
    /// </summary>
    public bool FileRetract(string conversation, string id)
    {
        if (!Exists(conversation, id))
        {
            Park(conversation, id, KindFileRetract, 0, null);
            return false;
        }
        // Only states 0 and 3 change; a row already in any other state keeps it.
        return _db.Execute(
                   "UPDATE messages SET text = '', state = $s WHERE conv = $c AND id = $i " +
                   "AND state IN (0, 3)",
                   ("$s", (int)MessageState.FileRetracted), ("$c", conversation), ("$i", id)) > 0;
    }

    /// <summary>
    /// Upserts one person's emoji for one message. An empty emoji clears that
    /// person's reaction. The ON CONFLICT WHERE rejects a reordered older
    /// payload.
    /// </summary>
    public bool SetReaction(string conversation, string target, string who, string emoji, long ts) =>
        _db.Execute(
            "INSERT INTO reactions(conv, target, who, emoji, ts) VALUES($c, $g, $w, $e, $t) " +
            "ON CONFLICT(conv, target, who) DO UPDATE SET emoji = excluded.emoji, ts = excluded.ts " +
            "WHERE excluded.ts > reactions.ts",
            ("$c", conversation), ("$g", target), ("$w", who), ("$e", emoji), ("$t", ts)) > 0;

    /// <summary>Every live reaction in one conversation, grouped by message.</summary>
    public Dictionary<string, List<(string Who, string Emoji)>> Reactions(string conversation)
    {
        var grouped = new Dictionary<string, List<(string, string)>>();
        // A cleared reaction stays stored with an empty emoji and its timestamp, so an older
        // payload can't bring it back; this filter hides it. ORDER BY ts keeps each list in
        // reaction-time order.
        foreach (var r in _db.Query(
                     "SELECT target, who, emoji FROM reactions WHERE conv = $c AND emoji <> '' ORDER BY ts",
                     r => (target: r.GetString(0), who: r.GetString(1), emoji: r.GetString(2)),
                     ("$c", conversation)))
        {
            if (!grouped.TryGetValue(r.target, out var list))
                grouped[r.target] = list = [];
            list.Add((r.who, r.emoji));
        }
        return grouped;
    }

    public void DeleteConversation(string conversation)
    {
        _db.Execute("DELETE FROM messages WHERE conv = $c", ("$c", conversation));
        // Parked ops go too, so a message later appended under an old id in this conversation does
        // not pick up stale edits or retracts.
        _db.Execute("DELETE FROM message_ops WHERE conv = $c", ("$c", conversation));
        _db.Execute("DELETE FROM read_marks WHERE conv = $c", ("$c", conversation));
        _db.Execute("DELETE FROM reactions WHERE conv = $c", ("$c", conversation));
    }

    public const int ReadByMe = 0;
    public const int ReadByPeer = 1;

    /// <summary>
    /// Moves a receipt line forward. Only advances: an out-of-order ACK or a
    /// GET reply can carry an older cursor than one already held.
    /// </summary>
    public bool AdvanceRead(string conversation, int side, HistoryCursor cursor) => _db.Execute(
        "INSERT INTO read_marks(conv, side, ts, id) VALUES($c, $s, $t, $i) " +
        "ON CONFLICT(conv, side) DO UPDATE SET ts = excluded.ts, id = excluded.id " +
        "WHERE excluded.ts > read_marks.ts OR (excluded.ts = read_marks.ts AND excluded.id > read_marks.id)",
        ("$c", conversation), ("$s", side), ("$t", cursor.Ts), ("$i", cursor.Id)) > 0;

    public HistoryCursor? ReadCursor(string conversation, int side)
    {
        var rows = _db.Query("SELECT ts, id FROM read_marks WHERE conv = $c AND side = $s",
            r => new HistoryCursor(r.GetInt64(0), r.GetString(1)),
            ("$c", conversation), ("$s", side));
        // ON CONFLICT(conv, side) in AdvanceRead implies at most one row per side.
        return rows.Count > 0 ? rows[0] : null;
    }

    /// <summary>The newest visible received message in a conversation, or
    /// null when there is none.</summary>
    public HistoryEntry? LastReceived(string conversation) => _db.Query(
        $"SELECT {Columns} FROM messages WHERE conv = $c AND direction = {ReadByPeer} AND {Visible} " +
        "ORDER BY ts DESC, id DESC LIMIT 1",
        r => Map(r),
        ("$c", conversation)).FirstOrDefault();

    /// <summary>
    /// Messages this user has received but not yet read here. `state = Normal`
    /// alone: a retracted or deleted row is not counted.
    /// </summary>
    public int UnreadCount(string conversation)
    {
        var cursor = ReadCursor(conversation, ReadByMe);
        // Without a read mark, every matching row counts. With one, the (ts, id) comparison is the
        // same ordering AdvanceRead advances by, so the marked row itself is excluded.
        return cursor is null
            ? (int)_db.Scalar($"SELECT COUNT(*) FROM messages WHERE conv = $c AND direction = {ReadByPeer} AND state = 0",
                ("$c", conversation))
            : (int)_db.Scalar(
                $"SELECT COUNT(*) FROM messages WHERE conv = $c AND direction = {ReadByPeer} AND state = 0 " +
                "AND (ts > $t OR (ts = $t AND id > $i))",
                ("$c", conversation), ("$t", cursor.Value.Ts), ("$i", cursor.Value.Id));
    }

    /// <summary>Oldest-first history for one conversation, deleted-for-me rows excluded.</summary>
    public IReadOnlyList<HistoryEntry> Get(string conversation) =>
        _db.Query($"SELECT {Columns} FROM messages WHERE conv = $c AND state <> 1 ORDER BY ts, id",
            r => Map(r), ("$c", conversation));

    /// <summary>Rows in a conversation, deleted-for-me rows excluded.</summary>
    public int Count(string conversation) =>
        (int)_db.Scalar("SELECT COUNT(*) FROM messages WHERE conv = $c AND state <> 1", ("$c", conversation));

    /// <summary>Every conversation's visible rows in a single oldest-first
    /// pass, grouped by conversation.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<HistoryEntry>> AllEntries =>
        _db.Query($"SELECT conv, {Columns} FROM messages WHERE state <> 1 ORDER BY conv, ts, id",
                r => (r.GetString(0), Map(r, 1)))
            .GroupBy(x => x.Item1)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<HistoryEntry>)g.Select(x => x.Item2).ToList());

    /// <summary>
    /// Per conversation, a digest of its visible rows: covers id, state, and
    /// the edit timestamp, so two devices that share every row but not every
    /// edit still differ. One ordered pass over every conversation.
    /// </summary>
    public IReadOnlyDictionary<string, string> Digests()
    {
        var result = new Dictionary<string, string>();
        string? current = null;
        System.Security.Cryptography.IncrementalHash? hash = null;
        void Close()
        {
            if (current != null && hash != null)
                result[current] = Convert.ToHexString(hash.GetCurrentHash())[..16];
            hash?.Dispose();
        }
        foreach (var tuple in _db.Query(
                     "SELECT conv, id, state, edited_ts FROM messages WHERE state <> 1 ORDER BY conv, ts, id",
                     r => (conv: r.GetString(0), id: r.GetString(1), state: r.GetInt32(2),
                         editedTs: r.IsDBNull(3) ? 0L : r.GetInt64(3))))
        {
            // Rows arrive sorted by conv, so each conversation is one contiguous run and a change
            // of conv finishes the previous hash. A conversation with no visible row gets no
            // entry.
            if (tuple.conv != current)
            {
                Close();
                current = tuple.conv;
                hash = System.Security.Cryptography.IncrementalHash.CreateHash(
                    System.Security.Cryptography.HashAlgorithmName.SHA256);
            }
            // One entry per row in ts, id order, e.g. "m7|0|0;" for an unedited row in state 0. A
            // null edited_ts hashes as 0, the same as a retracted row whose edited_ts was cleared.
            hash!.AppendData(System.Text.Encoding.UTF8.GetBytes($"{tuple.id}|{tuple.state}|{tuple.editedTs};"));
        }
        // Finishes the last run. With no rows at all, current and hash are still null and the
        // result stays empty.
        Close();
        return result;
    }

    /// <summary>Distinct conversation names that have at least one visible row.</summary>
    public IReadOnlyList<string> Conversations() =>
        _db.Query("SELECT DISTINCT conv FROM messages WHERE state <> 1",
            r => r.GetString(0));

    /// <summary>The one visible row with this id, or null.</summary>
    public HistoryEntry? Find(string conversation, string messageId) => _db.Query(
        $"SELECT {Columns} FROM messages WHERE conv = $c AND id = $i AND state <> 1",
        r => Map(r),
        ("$c", conversation), ("$i", messageId)).FirstOrDefault();

    /// <summary>1-based position of a row in oldest-first global order, or 0
    /// when absent. Ranks with "id" as tiebreaker to match the query ORDER BY.</summary>
    public int IndexOf(string conversation, string messageId)
    {
        var target = Find(conversation, messageId);
        if (target is null)
            return 0;
        // Counts visible rows at or before the target in (ts, id) order, e.g. rows (5,a), (5,b),
        // (7,c) give 2 for b.
        return (int)_db.Scalar(
            "SELECT COUNT(*) FROM messages WHERE conv = $c AND state <> 1 " +
            "AND (ts < $t OR (ts = $t AND id <= $i))",
            ("$c", conversation), ("$t", target.Ts), ("$i", target.Id));
    }

    /// <summary>The row at a 1-based global position, or null when absent.</summary>
    public HistoryEntry? At(string conversation, int index)
    {
        if (index < 1)
            return null;
        // OFFSET is zero-based, so position 1 is the oldest visible row.
        return _db.Query(
            $"SELECT {Columns} FROM messages WHERE conv = $c AND state <> 1 " +
            "ORDER BY ts, id LIMIT 1 OFFSET $o",
            r => Map(r),
            ("$c", conversation), ("$o", index - 1)).FirstOrDefault();
    }

    /// <summary>Newest page, oldest-first, and whether older rows precede it.
    /// No rows are newer than this page.</summary>
    public HistoryPage Latest(string conversation, int limit) => Descending(_db.Query(
        $"SELECT {Columns} FROM messages WHERE conv = $c AND state <> 1 ORDER BY ts DESC, id DESC LIMIT $n",
        r => Map(r), ("$c", conversation), ("$n", limit + 1)), limit, false);

    /// <summary>The page of rows strictly older than the cursor, oldest-first.</summary>
    public HistoryPage Before(string conversation, HistoryCursor cursor, int limit) => Descending(_db.Query(
        $"SELECT {Columns} FROM messages WHERE conv = $c AND state <> 1 " +
        "AND (ts < $t OR (ts = $t AND id < $i)) ORDER BY ts DESC, id DESC LIMIT $n",
        r => Map(r), ("$c", conversation), ("$t", cursor.Ts), ("$i", cursor.Id), ("$n", limit + 1)), limit, true);

    /// <summary>The page of rows strictly newer than the cursor, oldest-first.</summary>
    public HistoryPage After(string conversation, HistoryCursor cursor, int limit)
    {
        var rows = _db.Query(
            $"SELECT {Columns} FROM messages WHERE conv = $c AND state <> 1 " +
            "AND (ts > $t OR (ts = $t AND id > $i)) ORDER BY ts, id LIMIT $n",
            r => Map(r), ("$c", conversation), ("$t", cursor.Ts), ("$i", cursor.Id), ("$n", limit + 1));
        // One extra row was fetched; its presence sets HasMoreAfter, and Take drops it.
        bool more = rows.Count > limit;
        return new HistoryPage(rows.Take(limit).ToList(), true, more);
    }

    /// <summary>Global search: substring match over every conversation (or
    /// one, when <paramref name="conversation"/> is given), newest first,
    /// keyset-paginated in batches so a very long archive is never
    /// materialized in full.<para>
    /// Each candidate is matched with the invariant culture's CompareInfo,
    /// ignoring case and diacritics.</para></summary>
    public IReadOnlyList<(string Conversation, HistoryEntry Entry)> Search(
        string query, int limit, string? conversation = null)
    {
        const int BatchSize = 1000;
        var results = new List<(string Conversation, HistoryEntry Entry)>();
        query = query.Trim();
        // A blank or whitespace-only query, or a limit of zero or less, returns no results without
        // querying.
        if (query.Length == 0 || limit <= 0)
            return results;
        var compare = System.Globalization.CultureInfo.InvariantCulture.CompareInfo;
        string convClause = conversation is null ? "" : "AND conv = $c";
        HistoryCursor? cursor = null;
        while (results.Count < limit)
        {
            string keyset = cursor is null
                ? ""
                : "AND (ts < $t OR (ts = $t AND id < $i))";
            // $c, $t and $i are added only when their clauses appear in the SQL text.
            var parms = new List<(string, object?)> { ("$n", BatchSize) };
            if (conversation is not null)
                parms.Add(("$c", conversation));
            if (cursor is { } position)
            {
                parms.Add(("$t", position.Ts));
                parms.Add(("$i", position.Id));
            }
            // text <> '' skips rows whose body was cleared before the culture-aware match, which
            // runs in C# rather than in SQL.
            var batch = _db.Query(
                $"SELECT conv, {Columns} FROM messages WHERE {Visible} AND text <> '' {convClause} {keyset} " +
                "ORDER BY ts DESC, id DESC LIMIT $n",
                r => (conv: r.GetString(0), entry: Map(r, 1)), [.. parms]);
            foreach (var (conv, entry) in batch)
            {
                if (compare.IndexOf(entry.Text, query, System.Globalization.CompareOptions.IgnoreCase
                        | System.Globalization.CompareOptions.IgnoreNonSpace) >= 0)
                {
                    results.Add((conv, entry));
                    // Stops mid-batch once limit matches are held; the while test then ends the
                    // loop.
                    if (results.Count >= limit)
                        break;
                }
            }
            // A short batch means the keyset reached the oldest row; stopping here saves one empty
            // query.
            if (batch.Count < BatchSize)
                break;
            // The cursor follows the last row scanned, not the last match, so the next batch
            // resumes after every row already examined.
            cursor = new HistoryCursor(batch[^1].entry.Ts, batch[^1].entry.Id);
        }
        return results;
    }

    /// <summary>
    /// A page around one known row, for search results and reply-to links:
    /// the target itself, up to half the window older, and the rest newer,
    /// stitched oldest-first. HasMoreBefore/HasMoreAfter still describe the
    /// full backlog, not just this subwindow. A target that doesn't exist
    /// returns an empty page.
    /// </summary>
    public HistoryPage Around(string conversation, string messageId, int limit)
    {
        var target = Find(conversation, messageId);
        if (target is null)
            return new HistoryPage([], false, false);
        var cursor = new HistoryCursor(target.Ts, target.Id);
        // With limit 0 or 1, Before gets 0 and returns no rows. It still reports whether older
        // rows exist, because it fetches one extra.
        var before = Before(conversation, cursor, limit / 2);
        // Window split, e.g. limit 10 gives 5 older, the target and 4 newer. Math.Max keeps at
        // least one newer row, so limit 1 yields up to two rows and limit 0 still asks for one.
        var after = After(conversation, cursor, Math.Max(1, limit - limit / 2 - 1));
        return new HistoryPage(
            [.. before.Entries, target, .. after.Entries],
            before.HasMoreBefore, after.HasMoreAfter);
    }

    /// <summary>
    /// Turns a newest-first query that fetched one extra row (the overflow
    /// test, see Before/Latest) into a page: trims to <paramref name="limit"/>
    /// rows and reverses to the oldest-first order the client always uses.
    /// </summary>
    private static HistoryPage Descending(List<HistoryEntry> rowsNewestFirst, int limit, bool hasMoreAfter)
    {
        // Before passes true for hasMoreAfter because the cursor row itself is newer; Latest
        // passes false.
        bool more = rowsNewestFirst.Count > limit;
        // E.g. limit 20 with 21 rows fetched: more is true, Take drops the oldest row, and the 20
        // newest are reversed to oldest-first.
        return new HistoryPage(rowsNewestFirst.Take(limit).Reverse().ToList(), more, hasMoreAfter);
    }
}

using System.Text.Json;

namespace WelroRo.Client.Storage;

/// <summary>
/// One named list of JSON documents keyed by a stored property, ordered by the
/// position each document was given at the last <see cref="Save"/>. The write
/// is a transactional diff against what was last read or flushed — unchanged
/// rows are not rewritten, removed ones are deleted, new ones inserted. Saves
/// run one at a time, each from a copy of the documents, so the receive loop
/// and a caller may both change and save the same store.
/// </summary>
public sealed class DocCollection<T>
{
	private readonly ClientDatabase _db;
	private readonly string _name;
	private readonly Func<T, string> _key;
	/// <summary>
	/// Maps id to the (json, pos) that the database is known to hold. This is the baseline that
	/// Save diffs against.
	/// </summary>
	private Dictionary<string, (string Json, int Pos)> _written = new();

	public DocCollection(ClientDatabase db, string name, Func<T, string> key)
	{
		_db = db;
		_name = name;
		_key = key;
	}

	/// <summary>Reads the collection in position order; this becomes the diff baseline.</summary>
	public List<T> Load()
	{
		var rows = _db.Query(
			"SELECT id, pos, json FROM docs WHERE collection = $c ORDER BY pos",
			r => (id: r.GetString(0), pos: r.GetInt32(1), json: r.GetString(2)),
			("$c", _name));
		// The baseline is replaced, not merged, so this collection's rows from any earlier Save
		// are forgotten.
		_written = rows.ToDictionary(r => r.id, r => (r.json, r.pos));
		// A row whose JSON deserializes to null comes back as null despite the `!`.
		return rows.Select(r => JsonSerializer.Deserialize<T>(r.json)!).ToList();
	}

	/// <summary>Writes the collection as exactly these documents, in this order.</summary>
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
	public void Save(IEnumerable<T> items)
	{
		var next = new Dictionary<string, (string Json, int Pos)>();
		int pos = 0;
		// Duplicate keys keep the last item's JSON, but each duplicate still uses up a position,
		// so positions can have gaps.
		foreach (var item in items.ToArray())
			next[_key(item)] = (JsonSerializer.Serialize(item), pos++);

		// A row is rewritten when its JSON or its position changed. Inserting one item at the
		// front therefore rewrites every row after it.
		var upserts = next.Where(kv => !(_written.TryGetValue(kv.Key, out var old)
			&& old.Json == kv.Value.Json && old.Pos == kv.Value.Pos)).ToList();
		var deletes = _written.Keys.Where(k => !next.ContainsKey(k)).ToList();
		if (upserts.Count == 0 && deletes.Count == 0)
			return;   // no I/O for an unchanged snapshot

		// Deletes and upserts commit together, so a reader never sees half a save.
		_db.Transaction(run =>
		{
			foreach (var key in deletes)
				run("DELETE FROM docs WHERE collection = $c AND id = $i", new (string, object?)[] { ("$c", _name), ("$i", key) });
			foreach (var (id, (json, p)) in upserts)
				run("INSERT INTO docs(collection, id, pos, json) VALUES($c, $i, $p, $j) "
					+ "ON CONFLICT(collection, id) DO UPDATE SET pos = excluded.pos, json = excluded.json",
					new (string, object?)[] { ("$c", _name), ("$i", id), ("$p", p), ("$j", json) });
		});
		// The baseline moves only after a commit. If the transaction throws, the next Save diffs
		// against the old rows again.
		_written = next;
	}
}

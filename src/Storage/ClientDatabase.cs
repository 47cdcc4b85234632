using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace WelroRo.Client.Storage;

/// <summary>
/// The client's one SQLite file (WAL mode), optionally encrypted at rest. It
/// holds generic document collections for the local-state lists
/// (<see cref="DocCollection{T}"/>) and relational tables for messages,
/// message operations, reactions and read marks.
/// Every statement, query, transaction and <see cref="Dispose"/> is
/// serialized through one lock.
/// </summary>
public sealed class ClientDatabase : IDisposable
{
	private const int SchemaVersion = 2;   // 2: message state + edited_ts

	private readonly object _lock = new();
	private readonly SqliteConnection _conn;

	static ClientDatabase() => SQLitePCL.Batteries_V2.Init();

	private ClientDatabase(SqliteConnection conn) => _conn = conn;

	public static string PathFor(string profileDir) => Path.Combine(profileDir, "welroro.db");

	public static bool Exists(string profileDir) => File.Exists(PathFor(profileDir));

	/// <summary>
	/// Opens (creating on first ever use) the profile's database file. A non-null
	/// key unlocks it with SQLCipher; the schema creation is the key check — a
	/// wrong key fails there with one clear error instead of leaking
	/// NotADatabase exceptions out of every later query.
	/// </summary>
	public static ClientDatabase Open(string profileDir, byte[]? key = null)
	{
		Directory.CreateDirectory(profileDir);
		// Pooling off: key/rekey act on the connection handle itself.
		var conn = new SqliteConnection("Data Source=" + PathFor(profileDir) + ";Pooling=False");
		conn.Open();
		try
		{
			if (key is not null)
				Exec(conn, "PRAGMA key = \"x'" + Convert.ToHexString(key) + "'\";");
			// Lock contention waits instead of instantly throwing SQLITE_BUSY.
			Exec(conn, "PRAGMA busy_timeout = 5000;");
			// Later reads and writes run under WAL. Rekey must leave it for the key change and
			// then return to it.
			Exec(conn, "PRAGMA journal_mode = WAL;");
			Exec(conn, "PRAGMA synchronous = NORMAL;");
			// A wrong key first fails on this statement, because it is the first one that reads
			// the file.
			Exec(conn, "CREATE TABLE IF NOT EXISTS docs(\n    collection TEXT NOT NULL, id TEXT NOT NULL, pos INTEGER NOT NULL, json TEXT NOT NULL,\n    PRIMARY KEY(collection, id)) WITHOUT ROWID;\nCREATE TABLE IF NOT EXISTS messages(\n    conv TEXT NOT NULL, id TEXT NOT NULL, ts INTEGER NOT NULL, direction INTEGER NOT NULL,\n    text TEXT NOT NULL, reply_to TEXT, from_id TEXT,\n    state INTEGER NOT NULL DEFAULT 0, edited_ts INTEGER,\n    PRIMARY KEY(conv, id)) WITHOUT ROWID;\nCREATE INDEX IF NOT EXISTS ix_messages_conv_ts ON messages(conv, ts, id);\nCREATE TABLE IF NOT EXISTS message_ops(\n    conv TEXT NOT NULL, target TEXT NOT NULL, kind TEXT NOT NULL, ts INTEGER NOT NULL, text TEXT,\n    PRIMARY KEY(conv, target, kind)) WITHOUT ROWID;\nCREATE TABLE IF NOT EXISTS reactions(\n    conv TEXT NOT NULL, target TEXT NOT NULL, who TEXT NOT NULL, emoji TEXT NOT NULL, ts INTEGER NOT NULL,\n    PRIMARY KEY(conv, target, who)) WITHOUT ROWID;\nCREATE TABLE IF NOT EXISTS read_marks(\n    conv TEXT NOT NULL, side INTEGER NOT NULL, ts INTEGER NOT NULL, id TEXT NOT NULL,\n    PRIMARY KEY(conv, side)) WITHOUT ROWID;");
			// The schema creates above are IF NOT EXISTS, so existing
			// v1 tables must get their new columns by ALTER.
			Migrate(conn);
		}
		catch (SqliteException)
		{
			// The handle is released before rethrowing, so a failed open leaves no connection
			// holding the file.
			conn.Dispose();
			throw new ClientException("Cannot open the local database — wrong key, or the file is corrupted.", "db_open");
		}
		return new ClientDatabase(conn);
	}

	/// <summary>
	/// Brings an older file's tables up to the in-code schema and stamps
	/// <see cref="SchemaVersion"/>. A fresh file needs no ALTERs: its
	/// CREATE TABLEs are already current.
	/// </summary>
	private static void Migrate(SqliteConnection conn)
	{
		long stamped;
		using (var cmd = conn.CreateCommand())
		{
			cmd.CommandText = "PRAGMA user_version;";
			stamped = Convert.ToInt64(cmd.ExecuteScalar());
		}
		// Only files stamped from 1 up to below the current version are altered. Re-running ADD
		// COLUMN on a current file would fail with a duplicate column.
		if (stamped > 0 && stamped < SchemaVersion)   // 0 = fresh file, nothing to upgrade
		{
			// Additive-only migrations.
			Exec(conn, "ALTER TABLE messages ADD COLUMN state INTEGER NOT NULL DEFAULT 0;");
			Exec(conn, "ALTER TABLE messages ADD COLUMN edited_ts INTEGER;");
		}
		// Stamped on every open, so a fresh file is marked current right after its CREATE TABLEs.
		Exec(conn, $"PRAGMA user_version = {SchemaVersion};");
	}

	private static void Exec(SqliteConnection conn, string sql)
	{
		using var cmd = conn.CreateCommand();
		cmd.CommandText = sql;
		cmd.ExecuteNonQuery();
	}

	private static SqliteCommand Command(SqliteConnection conn, SqliteTransaction? tx, string sql, (string Name, object? Value)[] ps)
	{
		var cmd = conn.CreateCommand();
		cmd.Transaction = tx;
		cmd.CommandText = sql;
		foreach (var (name, value) in ps)
			cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
		return cmd;
	}

	// --- Writes ---

	/// <summary>Runs one statement, serialized with every other access.</summary>
	public int Execute(string sql, params (string Name, object? Value)[] ps)
	{
		lock (_lock)
		{
			using var cmd = Command(_conn, null, sql, ps);
			return cmd.ExecuteNonQuery();
		}
	}

	// --- Reads ---

	/// <summary>Runs a query, serialized with every other access.</summary>
	public List<T> Query<T>(string sql, Func<SqliteDataReader, T> map, params (string Name, object? Value)[] ps)
	{
		lock (_lock)
		{
			using var cmd = Command(_conn, null, sql, ps);
			using var reader = cmd.ExecuteReader();
			var list = new List<T>();
			while (reader.Read())
				list.Add(map(reader));
			return list;
		}
	}

	/// <summary>First column of the first row (a count), or 0.</summary>
	public long Scalar(string sql, params (string Name, object? Value)[] ps)
	{
		lock (_lock)
		{
			using var cmd = Command(_conn, null, sql, ps);
			// ExecuteScalar returns null when the query yields no row. That case maps to 0.
			return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
		}
	}

	/// <summary>Re-keys the open file in place.</summary>
	public void Rekey(byte[] newKey)
	{
		lock (_lock)
		{
			// Checkpoint first so every committed page is in the main file and the WAL is empty
			// before the key changes.
			Exec(_conn, "PRAGMA wal_checkpoint(TRUNCATE);");
			// Leave WAL for the rekey, then return to it on the next line.
			Exec(_conn, "PRAGMA journal_mode = DELETE;");
			Exec(_conn, "PRAGMA rekey = \"x'" + Convert.ToHexString(newKey) + "'\";");
			Exec(_conn, "PRAGMA journal_mode = WAL;");
		}
	}

	/// <summary>Runs work inside one transaction; any exception rolls it back whole.</summary>
	public void Transaction(Action<Func<string, (string Name, object? Value)[], int>> work)
	{
		lock (_lock)
		{
			// If work throws, Commit is skipped and disposing the transaction rolls it back.
			using var tx = _conn.BeginTransaction();
			work((sql, ps) =>
			{
				using var cmd = Command(_conn, tx, sql, ps);
				return cmd.ExecuteNonQuery();
			});
			// The lock stays held across work, so work must not call other methods on this
			// instance, such as Execute or Query, which run outside tx.
			tx.Commit();
		}
	}

	// --- Dispose ---

	/// <summary>Blocks until every in-flight access is done, then closes the file.</summary>
	public void Dispose()
	{
		// Waiting on the lock means Dispose never closes the connection under a running statement.
		lock (_lock)
			_conn.Dispose();
	}
}

using System.IO.Compression;
using WelroRo.Client.Storage;

namespace WelroRo.Client.Attachments;

/// <summary>The inbox for received files: metadata, and a disk path for each attachment.</summary>
public class AttachmentStore
{
    /// <summary>
    /// Root of the store's disk layout: blobs, trees and parts each live in a subfolder created on
    /// first use.
    /// </summary>
    private readonly string _dir;
    private readonly DocCollection<AttachmentRecord> _docs;
    private readonly List<AttachmentRecord> _records;
    /// <summary>
    /// Guards the record list only; file reads and writes below take no lock.
    /// </summary>
    private readonly object _lock = new();

    public AttachmentStore(string profileDir, ClientDatabase db)
    {
        _dir = Path.Combine(profileDir, "attachments");
        Directory.CreateDirectory(_dir);
        _docs = new DocCollection<AttachmentRecord>(db, "attachments", r => r.Ref);
        // The list is loaded once here and rewritten whole on every save, so records added
        // elsewhere after this are not seen.
        _records = _docs.Load();
    }

    /// <summary>Works without a database handle (the parts tests use this). It opens the
    /// profile's own database and never closes it, because the store keeps reading and
    /// writing through it.</summary>
    internal AttachmentStore(string profileDir)
        : this(profileDir, ClientDatabase.Open(profileDir)) { }

    /// <summary>A copy of the records. Report this, never the live list: enumerating it while the
    /// worker appends one is a crash, and it happens as files arrive during a listing.</summary>
    public IReadOnlyList<AttachmentRecord> All
    {
        get { lock (_lock) return _records.ToList(); }
    }

    public AttachmentRecord? Find(string reference)
    {
        lock (_lock)
            return _records.Find(r => r.Ref == reference);
    }

    /// <summary>
    /// A record whose Ref is already present is not replaced; the existing one is returned and
    /// nothing is saved.
    /// </summary>
    public AttachmentRecord Add(AttachmentRecord record)
    {
        lock (_lock)
        {
            var existing = _records.Find(r => r.Ref == record.Ref);
            if (existing is not null) return existing;
            _records.Add(record);
            Save();
            return record;
        }
    }

    /// <summary>
    /// Takes the lock too, so callers that change a record in place can persist it without racing
    /// an Add.
    /// </summary>
    public void Save() { lock (_lock) _docs.Save(_records); }

    /// <summary>Made of the other person's devices, so it is sanitised: a hostile name like
    /// "../../x" must never become a path outside the folder it was asked into, and a name of
    /// dots only ("." or "..") is no name of the folder itself or of its parent.</summary>
    public static string SafeName(string s) =>
        new(s.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ':' || (c == '.' && s.All(d => d == '.')) ? '_' : c).ToArray());

    /// <summary>A received file's name, from the sender: only the last component, and never a path.</summary>
    public static string SanitizeFileName(string name)
    {
        // Backslashes become slashes first so a Windows-style path from the sender also reduces to
        // its last component on any OS.
        var n = SafeName(Path.GetFileName(name.Replace('\\', '/')));
        // An empty or whitespace result, as from "../" or "", falls back to "file" so the name is
        // never blank.
        return string.IsNullOrWhiteSpace(n) ? "file" : n;
    }

    /// <summary>Where the received file is kept: <c>&lt;root&gt;.&lt;ext&gt;</c>, named by its root (doc §16.2).</summary>
    public string BlobDir => Path.Combine(_dir, "blobs");

    /// <summary>
    /// The extension comes from the sender's name but the stem is the root, so two names for the
    /// same content share one blob.
    /// </summary>
    public string BlobPath(string root, string name) =>
        Path.Combine(EnsureDir("blobs"), root + SafeExtension(name));

    /// <summary>The completed file for a root, whatever its extension, or null.</summary>
    public string? FindBlob(string root)
    {
        var dir = Path.Combine(_dir, "blobs");
        if (!Directory.Exists(dir)) return null;
        // Files with an extension come before one stored with none; only the first match is
        // returned.
        return Directory.EnumerateFiles(dir, root + ".*").Concat(Directory.EnumerateFiles(dir, root))
            .FirstOrDefault();
    }

    /// <summary>A completed attachment that is actually on disk for this root. Dedup must only
    /// skip work when the bytes exist: after a backup restore the record exists but the file was
    /// not there, and every reinitiate then said nothing.</summary>
    public AttachmentRecord? FindCompleteByRoot(string root)
    {
        lock (_lock)
            return _records.Find(r => r.Root == root && r.State == AttachmentState.Complete
                && r.Path is not null && File.Exists(r.Path));
    }

    /// <summary>The extension of the sanitised name, lower-cased, or nothing when it is empty or
    /// longer than ten characters, so it stays a safe filename component.</summary>
    private static string SafeExtension(string name)
    {
        var ext = Path.GetExtension(SanitizeFileName(name));
        // Example: "photo.JPG" gives ".jpg"; "a.averyverylongext" gives "" because it is longer
        // than ten characters.
        return ext.Length is > 0 and <= 10 ? ext.ToLowerInvariant() : "";
    }

    // ---- the Merkle tree, kept so the file can be served (doc §16.2) ---------

    /// <summary>The tree of a received file. Without it the file cannot be served on: the receiver
    /// proves each chunk it reads against the root, and a root from someone else is not a proof.</summary>
    public void SaveLeaves(string root, IReadOnlyList<byte[]> leaves) =>
        File.WriteAllBytes(Path.Combine(EnsureDir("trees"), root + ".bin"), leaves.SelectMany(l => l).ToArray());

    public List<byte[]>? LoadLeaves(string root)
    {
        // Leaves are stored as concatenated 32-byte hashes, one per chunk, in leaf order.
        var path = Path.Combine(_dir, "trees", root + ".bin");
        if (!File.Exists(path)) return null;
        var all = File.ReadAllBytes(path);
        // An empty or ragged file is treated as absent, so a truncated tree is never used for
        // proofs.
        if (all.Length == 0 || all.Length % MerkleTree.HashSize != 0) return null;
        return Enumerable.Range(0, all.Length / MerkleTree.HashSize)
            .Select(i => all[(i * MerkleTree.HashSize)..((i + 1) * MerkleTree.HashSize)]).ToList();
    }

    /// <summary>
    /// The reference is sanitised because it names a folder on disk.
    /// </summary>
    private string PartsDir(string reference) => Path.Combine(EnsureDir("parts"), SafeName(reference));

    private string EnsureDir(string sub)
    {
        var dir = Path.Combine(_dir, sub);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A part is kept with its proof, so a seeder can give an unfinished file away without
    /// being able to lie about what it is (doc §16.2). Written by file then rename, so a crash
    /// leaves the previous part intact rather than a truncated one.</summary>
    public void WritePart(string reference, int chunkId, byte[] data, IReadOnlyList<byte[]>? proof = null)
    {
        var dir = PartsDir(reference);
        Directory.CreateDirectory(dir);
        // The proof goes first, so a part file on disk always has its proof beside it when one was
        // given.
        if (proof is not null)
            AtomicWrite(Path.Combine(dir, $"{chunkId}.proof"), proof.SelectMany(p => p).ToArray());
        AtomicWrite(Path.Combine(dir, $"{chunkId}.bin"), data);
    }

    private static void AtomicWrite(string path, byte[] bytes)
    {
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, bytes);
        // The overwrite move replaces the old part in one step; the .tmp name is reused, so two
        // writers to one chunk can clash.
        File.Move(temp, path, overwrite: true);
    }

    public bool HasPart(string reference, int chunkId) =>
        File.Exists(Path.Combine(PartsDir(reference), $"{chunkId}.bin"));

    public byte[]? ReadPart(string reference, int chunkId)
    {
        try
        {
            var path = Path.Combine(PartsDir(reference), $"{chunkId}.bin");
            // Null means not yet received; an IO error is reported the same way, so the caller
            // fetches again.
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
        catch (IOException) { return null; }
    }

    public List<byte[]>? ReadProof(string reference, int chunkId)
    {
        try
        {
            var path = Path.Combine(PartsDir(reference), $"{chunkId}.proof");
            if (!File.Exists(path)) return null;
            var all = File.ReadAllBytes(path);
            // A proof of zero hashes is valid and yields an empty list, as for a single-chunk
            // file.
            return all.Length % MerkleTree.HashSize == 0
                ? Enumerable.Range(0, all.Length / MerkleTree.HashSize)
                    .Select(i => all[(i * MerkleTree.HashSize)..((i + 1) * MerkleTree.HashSize)]).ToList()
                : null;
        }
        catch (IOException) { return null; }
    }

    /// <summary>The chunks already on disk, so a restart resumes rather than re-fetching.</summary>
    public HashSet<int> PartIds(string reference)
    {
        var dir = PartsDir(reference);
        if (!Directory.Exists(dir)) return new HashSet<int>();
        return Directory.EnumerateFiles(dir, "*.bin")
            .Select(f => int.TryParse(Path.GetFileNameWithoutExtension(f), out var id) ? id : -1)
            .Where(id => id >= 0).ToHashSet();
    }

    /// <summary>Every chunk must be on disk before this is called.</summary>
    public void Assemble(string reference, int chunks, string destination)
    {
        var dir = PartsDir(reference);
        // File.Create truncates any existing destination; a missing chunk throws midway and leaves
        // a partial file.
        using var output = File.Create(destination);
        // Chunks are concatenated strictly in index order 0 to chunks-1.
        for (var i = 0; i < chunks; i++)
            using (var input = File.OpenRead(Path.Combine(dir, $"{i}.bin")))
                input.CopyTo(output);
    }

    public void DeleteParts(string reference)
    {
        var dir = PartsDir(reference);
        if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
    }
}

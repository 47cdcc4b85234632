using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Linq;

namespace WelroRo.Client.Attachments;

/// <summary>Sending, serving and receiving file attachments, each chunk verified against the file's Merkle root.</summary>
public class AttachmentService
{
    public const int ChunkSize = 48 * 1024;                // 48 KB
    public const long MaxSize = 25L * 1024 * 1024;         // 25 MB
    public const int MaxStrikes = 3;                       // corrupt chunks → abandon

    private readonly AttachmentStore _store;
    private readonly Func<string, string, string, Task<bool>> _sendOnce;
    private readonly Action<string> _notify;
    private readonly Func<AttachmentRecord, string, bool> _authorize;
    // Pacing between chunk sends — so the rate-gated relay doesn't drop the transfer under its own traffic.
    private readonly TimeSpan _chunkDelay;
    private readonly Func<AttachmentRecord, IReadOnlyList<string>>? _holders;
    private readonly Func<AttachmentRecord, string, bool>? _isGroupPeer;
    private readonly Func<long, bool> _canTransfer;
    private const int InitialWindow = 8;                   // chunks in flight per holder before any measurement
    private const int MinWindow = 2;
    private const int MaxWindow = 64;
    private const double WindowSeconds = 3.0;              // BDP target: seconds of data to keep a holder busy

    /// <summary>Chunk ids still to send, per delivery (requester|ref). A chunk is queued at most once per delivery. Drains itself.</summary>
    private readonly Dictionary<string, Queue<int>> _serving = new();
    private readonly object _lock = new();           // checked + dequeued in one section
    public bool IsServing { get { lock (_lock) return _serving.Count > 0; } }

    /// <summary>A holder is considered dead after this long without a single chunk while something is outstanding — then its window shrinks and its in-flight chunks are reassigned.</summary>
    public TimeSpan PeerSilence { get; set; } = TimeSpan.FromSeconds(15);
    /// <summary>In endgame — chunks whose every asker has been waiting at least this long may be requested a second time, from the faster holder.</summary>
    public TimeSpan EndgameAfter { get; set; } = TimeSpan.FromSeconds(3);
    /// <summary>Period of the download supervision loop — long enough that a chunk actually in flight over a slow link is not spuriously re-requested (a duplicate send is not thrash — the receiver drops an already-held chunk — but it wastes bandwidth).</summary>
    public TimeSpan SwarmCheckEvery { get; set; } = TimeSpan.FromSeconds(3);
    /// <summary>How long a holder is not asked about a file after it answered busy, sent an empty map, or went silent with chunks outstanding.</summary>
    public TimeSpan BackoffFor { get; set; } = TimeSpan.FromSeconds(30);
    /// <summary>How long the receiver keeps supervising a download without arriving chunks before giving up (it picks up again at the next sign of life).</summary>
    public TimeSpan WatchGiveUp { get; set; } = TimeSpan.FromMinutes(2);
    /// <summary>How long a holder's reported chunk map is trusted: after that it may be asked again for chunks outside the map.</summary>
    public TimeSpan HaveRefresh { get; set; } = TimeSpan.FromSeconds(8);

    private readonly Dictionary<string, Swarm> _swarms = new();

    public AttachmentService(AttachmentStore store,
        Func<string, string, string, Task<bool>> sendOnce,
        Action<string> notify,
        Func<AttachmentRecord, string, bool>? authorize = null,
        TimeSpan chunkDelay = default,
        Func<AttachmentRecord, IReadOnlyList<string>>? holders = null,
        Func<AttachmentRecord, string, bool>? isGroupPeer = null,
        Func<long, bool>? canTransfer = null)
    {
        _store = store; _sendOnce = sendOnce; _notify = notify;
        // General-purpose default is CONTACT ONLY — a sent file is served only to the contact it was sent to. (A group-fan-out caller passes its own policy.)
        _authorize = authorize ?? ContactOnly;
        _chunkDelay = chunkDelay;
        _holders = holders;
        _isGroupPeer = isGroupPeer;
        _canTransfer = canTransfer ?? (_ => true);
    }

    public AttachmentStore Store => _store;

    /// <summary>Default serving policy: a sent file is visible only to the contact it was sent to.</summary>
    public static readonly Func<AttachmentRecord, string, bool> ContactOnly = (rec, from) =>
        rec.Direction == AttachmentDirection.Sent && rec.ContactId == from;

    /// <summary>Prepares a sent file: copies it into the store, computes and keeps the leaves (so the offer's root matches what it will ACTUALLY serve), adds the record to the store and builds the attachment_offer payload. The caller sends the offer. The payload names NO local path — the file is referred to by hash over the channel.</summary>
    public (AttachmentRecord Record, string OfferPayload) Prepare(string senderId, string contactId, string sourcePath, long ts, string? groupId = null)
    {
        var info = new FileInfo(sourcePath);
        if (!info.Exists) throw new FileNotFoundException("File not found.", sourcePath);
        if (info.Length == 0) throw new CodedInvalidOperationException("File is empty.", "file_empty");
        if (info.Length > MaxSize) throw new CodedInvalidOperationException($"File too large ({info.Length} bytes, max {MaxSize}).",
            "file_too_big", info.Length, MaxSize);

        List<byte[]> leaves;
        string root, dest;
        using (var read = File.OpenRead(sourcePath))
            leaves = MerkleTree.LeavesOf(read, ChunkSize);
        // The content id covers the leaves and the exact length, so two files with the same chunks
        // but a different size get different roots.
        root = Convert.ToHexString(MerkleTree.ContentId(leaves, info.Length)).ToLowerInvariant();
        // Same bytes already held (a repeated prepare, a forward): reuse the single copy — the path IS the hash.
        dest = _store.FindBlob(root);
        if (dest is null)
        {
            dest = _store.BlobPath(root, info.Name);
            File.Copy(sourcePath, dest, overwrite: true);
        }

        // The leaves are saved even when the blob was reused, so serving can skip rehashing the
        // file.
        _store.SaveLeaves(root, leaves);
        return NewSentRecord(senderId, contactId, ts,
            AttachmentStore.SanitizeFileName(info.Name), DetectMime(dest, info.Name), info.Length, root, dest, groupId);
    }

    /// <summary>Forwarding to another contact: the SAME content — name, size, MIME and root
    /// unchanged. The bytes are this client's complete copy; a file that is not on disk
    /// (removed, or not downloaded yet) cannot be forwarded.</summary>
    public (AttachmentRecord Record, string OfferPayload) Forward(string senderId, string toContactId,
        AttachmentRecord source, long ts, string? groupId = null)
    {
        // Forwarding needs a complete local file; the record state alone is not enough because the
        // file may have been deleted outside the store.
        if (source.State != AttachmentState.Complete || source.Path is null || !File.Exists(source.Path))
            throw new CodedInvalidOperationException("That file is not available locally (not downloaded yet).",
                "file_not_local");
        return NewSentRecord(senderId, toContactId, ts,
            source.Name, source.Mime, source.Size, source.Root, source.Path, groupId);
    }

    private (AttachmentRecord Record, string OfferPayload) NewSentRecord(string senderId, string contactId, long ts,
        string name, string mime, long size, string root, string path, string? groupId = null)
    {
        var offer = new AttachmentOffer { Name = name, Mime = mime, Size = size, Root = root };
        // Ref is sender plus timestamp, so two sends by the same sender in the same tick would get
        // the same Ref.
        var rec = _store.Add(new AttachmentRecord
        {
            Ref = $"{senderId}:{ts}", ContactId = contactId, Direction = AttachmentDirection.Sent,
            Name = name, Mime = mime, Size = size, Root = root,
            Chunks = MerkleTree.LeafCount(size, ChunkSize), State = AttachmentState.Complete, Path = path,
            GroupId = groupId,
        });
        return (rec, JsonSerializer.Serialize(offer));
    }

    /// <summary>Holder side: someone wants what we announced.</summary>
    public void OnRequest(string from, string payload)
    {
        AttachmentRequest? req;
        try { req = JsonSerializer.Deserialize<AttachmentRequest>(payload); }
        catch (JsonException) { return; }      // a malformed request is ignored
        if (req is null) return;

        var rec = _store.Find(req.Ref);
        if (rec is null) return;
        // The group-peer check is made only for group files, so a contact is never told "have".
        bool groupPeer = rec.GroupId is not null && _isGroupPeer?.Invoke(rec, from) == true;

        // A Complete record whose file is gone counts as not held; the request is then answered
        // like a request for a file we do not have.
        var complete = rec.State == AttachmentState.Complete && rec.Path is not null && File.Exists(rec.Path!);
        // An in-progress holder: a group file we are still receiving may be served in part to a group peer — only the chunks we already hold.
        bool partialHolder = !complete && rec.GroupId is not null
                             && rec.Direction == AttachmentDirection.Received && rec.State == AttachmentState.Receiving;
        if (!complete && !partialHolder)
        {
            // We hold nothing of this file: tell a group peer so, so it asks someone else.
            if (groupPeer) SendHave(from, rec, [], false, false);
            return;
        }
        // Authorization comes after the not-held answer, so a group peer may learn that nothing is
        // held even when the policy would refuse it.
        if (!_authorize(rec, from)) return;   // the policy decides who a file is visible to
        // The transfer setting on THIS network (a group peer is told we are busy, so another holder can take over).
        if (!_canTransfer(rec.Size))
        {
            if (groupPeer) SendHave(from, rec, [], false, true);
            return;
        }

        var ids = (req.Missing ?? Enumerable.Range(0, rec.Chunks).ToList())
                      .Where(i => i >= 0 && i < rec.Chunks).Distinct().ToList();
        if (ids.Count == 0) return;
        // A partial holder serves only the chunks it holds: for the rest it sends its map of what it has.
        if (partialHolder)
        {
            var held = _store.PartIds(rec.Ref);
            // HashSet lookups; the map is sent once per request that reaches beyond what we hold,
            // and the held ids are still served.
            if (ids.Any(i => !held.Contains(i)))
            {
                SendHave(from, rec, held, false, false);
                ids = ids.Where(held.Contains).ToList();
                if (ids.Count == 0) return;
            }
        }

        var key = from + "|" + rec.Ref;
        Queue<int> queue;
        // Invariant: a chunk is never queued twice in one delivery — what is already serving keeps serving, only the new ones go into the queue.
        lock (_lock)
        {
            if (_serving.TryGetValue(key, out var pending))
            {
                // Queue.Contains is a linear scan, but a queue holds at most Chunks ids, and a 25
                // MB file at 48 KB per chunk is 534 of them.
                foreach (var i in ids) if (!pending.Contains(i)) pending.Enqueue(i);
                // The serving task for this key is still running and drains the grown queue, so no
                // second task is started.
                return;
            }
            // The queue is created under the same lock that TryNext takes, so a request arriving
            // while the last chunk is dequeued either joins this queue or starts a fresh delivery,
            // never neither.
            _serving[key] = queue = new Queue<int>(ids);
        }

        // Fire and forget: an exception would otherwise go unobserved, so it is turned into a
        // notice, and the finally frees the key so a later request can start a new delivery; a
        // queue that a later request already put there is its own and stays.
        _ = Task.Run(async () =>
        {
            try { await ServeAsync(from, rec, key, ids.Count); }
            catch (Exception e) { _notify($"[!] Serving '{rec.Name}' failed: {e.Message}"); }
            finally { lock (_lock) if (_serving.GetValueOrDefault(key) == queue) _serving.Remove(key); }
        });
    }

    /// <summary>The availability answer to an attachment_request — COMPLETE: everything; BUSY: not serving now (the downloader asks another holder); otherwise the bitmap of held chunks.</summary>
    private void SendHave(string to, AttachmentRecord rec, IReadOnlyCollection<int> held, bool complete, bool busy)
        => _ = _sendOnce(to, "attachment_have", JsonSerializer.Serialize(new AttachmentHave
        {
            Ref = rec.Ref,
            Have = complete || busy ? "" : ChunkBitmap.Encode(held, rec.Chunks),
            Complete = complete, Busy = busy,
        }));

    /// <summary>The next chunk of this delivery — under the lock together with the serving-set check.</summary>
    private bool TryNext(string key, out int id)
    {
        lock (_lock)
        {
            if (_serving.TryGetValue(key, out var q) && q.Count > 0) { id = q.Dequeue(); return true; }
            // An empty queue is removed here under the lock, so OnRequest cannot add to a queue no
            // one will drain any more.
            _serving.Remove(key); id = -1; return false;
        }
    }

    /// <summary>Outcome of reading one chunk to serve.</summary>
    private enum ReadResult { Ok, Skip, Abort }

    /// <summary>Reads one chunk + its Merkle proof — from the complete file (checked against the stored leaf, so a corrupted local copy is never served) or from its partial file (verified against the announced root before it is served).</summary>
    private ReadResult TryReadChunk(AttachmentRecord rec, int id, ref FileStream? file, ref List<byte[]>? leaves,
        byte[] buffer, out byte[] data, out List<string> proof)
    {
        data = []; proof = [];
        if (rec.State == AttachmentState.Complete && rec.Path is not null && File.Exists(rec.Path))
        {
            if (file is null)
            {
                // Leaves are loaded once per delivery, together with the file handle, because both
                // ref parameters persist across calls from ServeAsync.
                leaves = _store.LoadLeaves(rec.Root);
                // No stored leaves (or the wrong count): compute them once from the file and keep them.
                if (leaves is null || leaves.Count != rec.Chunks)
                {
                    using var read = File.OpenRead(rec.Path);
                    leaves = MerkleTree.LeavesOf(read, ChunkSize);
                    _store.SaveLeaves(rec.Root, leaves);
                }
                file = new FileStream(rec.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            // The cast to long comes before the multiply; 534 × 49152 fits an int anyway, but the
            // offset stays correct if MaxSize grows.
            file.Seek((long)id * ChunkSize, SeekOrigin.Begin);
            var bytesRead = file.Read(buffer, 0, ChunkSize);
            // The last chunk is short, so the leaf is hashed over the bytes actually read and not
            // over the whole buffer.
            if (!MerkleTree.Leaf(buffer.AsSpan(0, bytesRead)).AsSpan().SequenceEqual(leaves![id]))
            {
                _notify($"[!] '{rec.Name}': local copy is corrupted at chunk {id} — not served.");
                return ReadResult.Abort;      // the whole delivery is over, with a notice
            }
            // The buffer is reused for every chunk, so the data is copied out before it is
            // serialized.
            data = buffer.AsSpan(0, bytesRead).ToArray();
            proof = MerkleTree.Proof(leaves, id).Select(Convert.ToBase64String).ToList();
            return ReadResult.Ok;
        }
        var part = _store.ReadPart(rec.Ref, id);
        var partProof = _store.ReadProof(rec.Ref, id);
        // Skip leaves the requester without this chunk; it asks again on a later pass.
        if (part is null || partProof is null) return ReadResult.Skip;
        // The proof stored with a part is checked again before the part is served, so bytes
        // damaged on disk are never passed on.
        if (!MerkleTree.Verify(Convert.FromHexString(rec.Root), rec.Size, ChunkSize,
                id, MerkleTree.Leaf(part), partProof))
            return ReadResult.Skip;
        data = part;
        proof = partProof.Select(Convert.ToBase64String).ToList();
        return ReadResult.Ok;
    }

    private async Task ServeAsync(string to, AttachmentRecord rec, string key, int initialCount)
    {
        _notify($"[sending '{rec.Name}' to {to[..Math.Min(8, to.Length)]}… — {initialCount} chunk(s)]");
        FileStream? file = null;   // keep the file open across chunks
        List<byte[]>? leaves = null;   // loaded together with the file, on the first chunk
        var buf = new byte[ChunkSize];
        try
        {
            while (true)
            {
                // Taking the next id and checking for an end of the queue happen in one lock, and
                // the queue can grow while it is being served.
                if (!TryNext(key, out var id)) break;
                // The transfer setting is checked before EVERY chunk — the user may cut off mobile mid-transfer; the delivery stops at the next boundary (the requester resumes later).
                if (!_canTransfer(rec.Size))
                {
                    _notify($"[sending '{rec.Name}' paused: the transfer setting does not allow this network]");
                    // The key is removed in the finally of the task started by OnRequest, so the
                    // next request after the pause starts a new delivery.
                    return;
                }
                var read = TryReadChunk(rec, id, ref file, ref leaves, buf, out var data, out var proof);
                // Abort ends the delivery for every chunk still queued, not only this one.
                if (read == ReadResult.Abort) return;
                // A skipped chunk does not wait for the pacing delay.
                if (read == ReadResult.Skip) continue;
                var chunk = new AttachmentChunk
                {
                    Ref = rec.Ref, ChunkId = id, TotalChunks = rec.Chunks,
                    Data = Convert.ToBase64String(data), Proof = proof,
                };
                if (!await _sendOnce(to, "attachment_chunk", JsonSerializer.Serialize(chunk)))
                {
                    // The receiver doesn't take it: its chunks are asked for again when it comes back.
                    _notify($"[!] '{rec.Name}': receiver unreachable at chunk {id}/{rec.Chunks} — they will resume.");
                    return;
                }
                // Pacing — so a rate-gated relay doesn't drop the transfer under its own traffic; after each sent chunk.
                if (_chunkDelay > TimeSpan.Zero) await Task.Delay(_chunkDelay);
            }
        }
        finally { if (file is not null) await file.DisposeAsync(); }
    }

    /// <summary>Offer received: the file is announced by hash (the root) with its name and size, which are validated. If we already HAVE this exact content (same root and size), the new record is complete at once, pointing at our copy — nothing is fetched.</summary>
    public AttachmentRecord? OnOffer(string from, long ts, string payload, string? groupId = null)
    {
        AttachmentOffer? offer;
        try { offer = JsonSerializer.Deserialize<AttachmentOffer>(payload); }
        catch (JsonException) { offer = null; }
        // Root: a sha256 in hex, exactly 64 chars.
        if (offer is null || offer.Size <= 0 || offer.Size > MaxSize
            || offer.Root.Length != 64 || !offer.Root.All(Uri.IsHexDigit)
            || string.IsNullOrWhiteSpace(offer.Name))
        {
            _notify($"[!] Malformed or oversized attachment offer from {from} — ignored.");
            return null;
        }

        // Roots are compared in lower case throughout, so the lookups below match whatever case
        // the sender used.
        var root = offer.Root.ToLowerInvariant();
        var rec = new AttachmentRecord
        {
            Ref = $"{from}:{ts}", ContactId = from, Direction = AttachmentDirection.Received,
            Name = AttachmentStore.SanitizeFileName(offer.Name), Mime = offer.Mime,
            Size = offer.Size, Root = root, Chunks = MerkleTree.LeafCount(offer.Size, ChunkSize),
            State = AttachmentState.Offered, GroupId = groupId,
        };
        var have = _store.FindCompleteByRoot(root);
        // The size is compared too, because the id is computed from the size as well.
        if (have is not null && have.Size == offer.Size)
        {
            rec.State = AttachmentState.Complete;
            // Several records may then share one path; RemoveContent deletes the file only when no
            // complete record still uses it.
            rec.Path = have.Path;   // the same content is already on disk — no wire, no partial file, no assemble
        }
        return _store.Add(rec);
    }

    /// <summary>Local deletion: drops the record's partial chunks and its swarm and marks it removed. The file itself is deleted only if no other complete record still points at it.</summary>
    public bool RemoveContent(string reference)
    {
        var rec = _store.Find(reference);
        if (rec is null) return false;
        var deleted = rec.Path;
        _store.DeleteParts(rec.Ref);
        // Removing the swarm does not stop a Watch loop already running; the state check there
        // ends it at its next tick, because the state is now Removed.
        lock (_lock) _swarms.Remove(rec.Ref);       // a late reply to it finds no swarm
        rec.State = AttachmentState.Removed;
        rec.Path = null;
        _store.Save();
        // Same-content records may still share this file.
        if (deleted is not null && !_store.All.Any(r => r.State == AttachmentState.Complete && r.Path == deleted))
            try { File.Delete(deleted); } catch (IOException) { }
        return true;
    }

    /// <summary>Request download of a received file:
    /// - already complete (or the same content is on disk): nothing to fetch;
    /// - not allowed on this network: the file waits for a network the transfer setting allows;
    /// - otherwise the missing chunks are asked for — from the sender, or for a group file from every holder via the swarm.</summary>
    public async Task<string> RequestAsync(AttachmentRecord rec)
    {
        // The order matters: a removed record is never restarted, and a sent record is never
        // fetched.
        if (rec.State == AttachmentState.Removed) return "This file was deleted.";
        if (rec.Direction != AttachmentDirection.Received) return "This is a file you sent.";
        if (rec.State == AttachmentState.Complete) return $"Already available: {rec.Path}";
        var have = _store.FindCompleteByRoot(rec.Root);
        if (have is not null && have.Size == rec.Size)
        {
            // Already on disk from another announcement — no fetch needed.
            rec.State = AttachmentState.Complete; rec.Path = have.Path; rec.WaitingNetwork = false;
            _store.Save();
            return $"Already available (same content): {rec.Path}";
        }
        if (!rec.NetworkOverride && !_canTransfer(rec.Size))
        {
            // The strike counters are reset only when a download starts anew; a download that is
            // already receiving keeps its bans.
            if (rec.State != AttachmentState.Receiving)
            {
                rec.Strikes = 0; rec.HolderStrikes.Clear(); rec.BannedHolders.Clear();
            }
            rec.State = AttachmentState.Receiving;
            rec.WaitingNetwork = true;      // "Wait for Wi-Fi" — NetworkChanged re-evaluates the waits
            rec.LastActivityAt = DateTime.UtcNow;
            _store.Save();
            return "Waiting for Wi-Fi — the transfer setting does not allow mobile data for this file.";
        }
        // The holders to ask: the original sender plus, for a group file, every member — banned holders excluded.
        var holders = (_holders?.Invoke(rec) ?? new List<string> { rec.ContactId })
            .Distinct().Where(h => !rec.BannedHolders.Contains(h)).ToList();
        // With every holder banned the record fails here instead of asking a banned holder again.
        if (holders.Count == 0)
        {
            rec.State = AttachmentState.Failed;
            _store.Save();
            return "No trustworthy holder left for this file.";
        }
        if (rec.State != AttachmentState.Receiving)
        {
            rec.Strikes = 0; rec.HolderStrikes.Clear(); rec.BannedHolders.Clear();
        }
        rec.State = AttachmentState.Receiving;
        rec.WaitingNetwork = false;          // the network allows it — no longer waiting
        rec.LastActivityAt = DateTime.UtcNow;
        _store.Save();

        // Group files go through the swarm, which makes its own per-holder requests.
        if (rec.GroupId is not null) return await RequestSwarmAsync(rec, holders);

        var partIds = _store.PartIds(rec.Ref);
        var missing = Enumerable.Range(0, rec.Chunks).Where(i => !partIds.Contains(i)).ToList();
        if (missing.Count == 0) return "Nothing left to request.";

        // The first request asks for everything with a null list, which keeps the payload small; a
        // resumed download lists only the chunks it lacks.
        var req = new AttachmentRequest { Ref = rec.Ref, Missing = partIds.Count == 0 ? null : missing };   // Missing = null: "all chunks"
        return await _sendOnce(holders[0], "attachment_request", JsonSerializer.Serialize(req))
            ? $"Requested '{rec.Name}' ({missing.Count}/{rec.Chunks} chunk(s))."
            : "Sender is offline — WAITING flag set, the request is retried automatically.";
    }

    /// <summary>A sticky manual go ahead for a policy-waiting file (the user's "Download anyway"): set, then request through the normal path which honours it.</summary>
    public async Task<string> DownloadAnywayAsync(AttachmentRecord rec)
    {
        // The override is stored first, so that RequestAsync and any later NetworkChangedAsync
        // honour it; Finalize clears it.
        rec.NetworkOverride = true;
        _store.Save();
        return await RequestAsync(rec);
    }

    /// <summary>The network changed: re-evaluate every waiting received file — start the ones the policy now allows; the rest stay waiting.</summary>
    public async Task NetworkChangedAsync()
    {
        // ToList takes a snapshot, because RequestAsync saves the store and may change the records
        // being iterated.
        foreach (var rec in _store.All.Where(r => r.Direction == AttachmentDirection.Received
                                                  && r.State == AttachmentState.Receiving && r.WaitingNetwork)
                     .ToList())
            if (rec.NetworkOverride || _canTransfer(rec.Size)) await RequestAsync(rec);
    }

    /// <summary>Diagnostic view of a download's swarm — the chunks in flight and, per holder, window, measured rate, known map, completeness and backoff; "no swarm" without one.</summary>
    public string DescribeSwarm(string reference)
    {
        lock (_lock)
        {
            if (!_swarms.TryGetValue(reference, out var sw)) return "no swarm";
            var parts = _store.PartIds(reference).Count;
            return $"parts={parts} outstanding=[{string.Join(", ", sw.Outstanding.Select(kv => $"{kv.Key.Chunk}@{kv.Key.Holder}"))}] peers=[{string.Join("; ", sw.Peers.Select(kv => $"{kv.Key}: win={kv.Value.Window} bps={kv.Value.Bps:F0} has={(kv.Value.Has is null ? "?" : kv.Value.Has.Count.ToString())} complete={kv.Value.Complete} backoff={kv.Value.BackoffUntil > DateTime.UtcNow}"))}] eligible={sw.Eligible}";
        }
    }

    /// <summary>
    /// Callers hold _lock; the dictionary is not thread-safe.
    /// </summary>
    private Swarm SwarmOf(string reference) => _swarms.TryGetValue(reference, out var sw) ? sw : _swarms[reference] = new();

    /// <summary>Per-holder bookkeeping for a group download: its known chunk map, its measured rate and window (it grows with fast chunks and shrinks when the holder goes silent), and its last sign of life.</summary>
    private sealed class SwarmPeer
    {
        public HashSet<int>? Has;     // null = not reported yet — assumed to hold what we lack
        public bool Complete;         // a COMPLETE answer — it holds all chunks
        public double Bps;            // measured rate, EWMA — the window is this × the target
        public DateTime HasAt = DateTime.MinValue;
        public int Window = InitialWindow;
        public DateTime LastSeen = DateTime.UtcNow;
        public DateTime LastChunkAt = DateTime.MinValue;   // the previous chunk of this holder — the rate sample ends here
        public DateTime BackoffUntil = DateTime.MinValue;  // pause asking this holder about this file until then
    }

    /// <summary>In-progress bookkeeping for a group download: a chunk is normally in flight from ONE holder at a time (only the endgame doubles it), and the number in flight per holder follows that holder's measured rate (BDP scheduling) — the window is measured throughput × the target.</summary>
    private sealed class Swarm
    {
        public Dictionary<string, SwarmPeer> Peers { get; } = new();
        public Dictionary<(int Chunk, string Holder), DateTime> Outstanding { get; } = new();   // chunk at its holder → asked since
        public int Eligible;          // holders eligible in the last pass
        public DateTime LastProgress = DateTime.UtcNow;   // a chunk arrived
        public bool Watching;         // the supervision loop runs once per download

        public SwarmPeer Peer(string id) => Peers.TryGetValue(id, out var p) ? p : Peers[id] = new();
        public int InFlight(string holder) => Outstanding.Keys.Count(k => k.Holder == holder);
    }

    /// <summary>May this holder have the chunk? Complete, not reported yet, in its map, or its map is older than the refresh window.</summary>
    private static bool MayHave(SwarmPeer p, int id, DateTime now, TimeSpan refresh)
        => p.Complete || p.Has is null || p.Has.Contains(id) || now - p.HasAt > refresh;

    /// <summary>One planning pass of a group download: each missing chunk is assigned to one holder, the fastest first, up to its window; silent holders give their chunks back and are backed off; in ENDGAME (nothing left unassigned) an idle holder is also asked for chunks that have waited long elsewhere, so the last chunk is not at the mercy of one link.</summary>
    private List<(string Holder, List<int> Ids)> PlanSwarm(AttachmentRecord rec, Swarm sw, IReadOnlyList<string> holders)
    {
        var parts = _store.PartIds(rec.Ref);
        var now = DateTime.UtcNow;

        // Deliveries no longer needed (the chunk arrived, or the holder is no longer one).
        foreach (var k in sw.Outstanding.Keys.Where(k => parts.Contains(k.Chunk) || !holders.Contains(k.Holder)).ToList())
            sw.Outstanding.Remove(k);
        // A silent holder: it was sent something and says nothing — its chunks are handed back, its window shrinks and it is backed off.
        foreach (var h in holders)
        {
            var p = sw.Peer(h);
            // Only a holder with something in flight can be silent; an idle holder is not backed
            // off.
            if (sw.InFlight(h) > 0 && now - p.LastSeen > PeerSilence)
            {
                foreach (var k in sw.Outstanding.Keys.Where(k => k.Holder == h).ToList()) sw.Outstanding.Remove(k);
                // Halving with a floor: 8 becomes 4, then 2, then stays at 2.
                p.Window = Math.Max(MinWindow, p.Window / 2);
                p.BackoffUntil = now + BackoffFor;
            }
        }

        // The fastest holders come first, so they fill their windows before the slow ones get any
        // chunks; a holder not yet measured has 0 and comes last.
        var usable = holders.Where(h => now >= sw.Peer(h).BackoffUntil).OrderByDescending(h => sw.Peer(h).Bps).ToList();
        sw.Eligible = usable.Count;
        var plan = new Dictionary<string, List<int>>();
        // A chunk asked of a holder: marked in flight there and added to its request.
        void Assign(string holder, int id)
        {
            sw.Outstanding[(id, holder)] = now;
            if (!plan.TryGetValue(holder, out var list)) plan[holder] = list = [];
            list.Add(id);
        }
        var requested = sw.Outstanding.Keys.Select(k => k.Chunk).ToHashSet();
        var missed = Enumerable.Range(0, rec.Chunks).Where(i => !parts.Contains(i) && !requested.Contains(i)).ToList();
        foreach (var h in usable)
        {
            var p = sw.Peer(h);
            // A single usable holder gets every missing chunk at once, because there is nobody to
            // share with.
            var room = usable.Count == 1 ? int.MaxValue : p.Window - sw.InFlight(h);
            if (room <= 0 || missed.Count == 0) continue;
            // The silence clock is reset only for a holder that had nothing in flight; otherwise a
            // holder that keeps being asked would never look silent.
            if (sw.InFlight(h) == 0) p.LastSeen = now;   // the silence allowance starts when something IS asked
            // The first chunks in index order that this holder may have, up to its free room.
            var take = missed.Where(i => MayHave(p, i, now, HaveRefresh)).Take(room).ToList();
            foreach (var id in take) Assign(h, id);
            // Chunks taken here are gone for the slower holders later in this pass, so each chunk
            // has one holder.
            missed.RemoveAll(take.Contains);
        }

        // Endgame: the chunks still in flight that have been waiting a while are requested a SECOND time, from another holder.
        if (missed.Count == 0 && usable.Count > 1)
            foreach (var h in usable)
            {
                // Only idle holders duplicate, so a busy holder's own window is not diluted.
                if (sw.InFlight(h) > 0) continue;       // this one has its own chunks to finish
                var p = sw.Peer(h);
                var doubled = sw.Outstanding
                    .Where(kv => kv.Key.Holder != h && now - kv.Value >= EndgameAfter
                                 && MayHave(p, kv.Key.Chunk, now, HaveRefresh) && !sw.Outstanding.ContainsKey((kv.Key.Chunk, h)))
                    .OrderBy(kv => kv.Value).Select(kv => kv.Key.Chunk).Distinct()
                    .Take(Math.Max(MinWindow, p.Window)).ToList();
                if (doubled.Count == 0) continue;
                p.LastSeen = now;
                foreach (var id in doubled) Assign(h, id);
            }

        return plan.Select(kv => (kv.Key, kv.Value)).ToList();
    }

    /// <summary>A group file: each holder is asked for its planned, disjoint set of chunks; the supervision loop re-requests what stops coming, so one weak connection no longer decides whether the file arrives.</summary>
    private async Task<string> RequestSwarmAsync(AttachmentRecord rec, IReadOnlyList<string> holders)
    {
        Swarm sw;
        lock (_lock) sw = SwarmOf(rec.Ref);
        var asked = 0;
        // A second pass hands the chunks of an unreachable holder to the others.
        for (var pass = 0; pass < 2; pass++)
        {
            List<(string Holder, List<int> Ids)> plan;
            // Planning runs under the lock, but the sends run outside it, so a slow send does not
            // block OnChunk.
            lock (_lock) plan = PlanSwarm(rec, sw, holders);
            if (plan.Count == 0) break;

            var failed = false;
            foreach (var (holder, ids) in plan)
            {
                if (await _sendOnce(holder, "attachment_request",
                        JsonSerializer.Serialize(new AttachmentRequest { Ref = rec.Ref, Missing = ids })))
                    asked += ids.Count;
                else
                {
                    // The holder is offline: the chunks are freed and the holder is spared until the next check.
                    lock (_lock)
                    {
                        foreach (var id in ids) sw.Outstanding.Remove((id, holder));
                        // The backoff lasts only one check period, so the holder is tried again on
                        // the next Watch tick; the second pass gives its chunks to others.
                        sw.Peer(holder).BackoffUntil = DateTime.UtcNow + SwarmCheckEvery;
                    }
                    failed = true;
                }
            }
            // A second pass runs only after a failed send, and at most once.
            if (!failed) break;
        }
        bool running;
        lock (_lock) running = sw.Outstanding.Count > 0;
        // Watch is started even when nothing was asked, so a swarm whose holders are all offline
        // keeps retrying until WatchGiveUp.
        Watch(rec, sw);

        return asked > 0
            ? (holders.Count == 1 ? $"Requested '{rec.Name}' ({asked}/{rec.Chunks} chunk(s))."
                                  : $"Requested '{rec.Name}' ({asked}/{rec.Chunks} chunk(s)) from {holders.Count} member(s).")
            : running ? $"Download of '{rec.Name}' in progress."
            : holders.Count == 1 ? "Sender is offline — WAITING flag set, the request is retried automatically."
                                 : "No member holding this file is online — retried automatically.";
    }

    /// <summary>The supervision loop of a group download: while it is receiving and not waiting for a network, it re-requests every period, and gives up after a long time without arriving chunks. One loop per download.</summary>
    private void Watch(AttachmentRecord rec, Swarm sw)
    {
        // The flag is set under the lock, so concurrent callers start at most one loop per swarm.
        lock (_lock) { if (sw.Watching) return; sw.Watching = true; }
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    await Task.Delay(SwarmCheckEvery);
                    // The record is read without the lock; a stale value costs at most one extra
                    // pass.
                    if (rec.State != AttachmentState.Receiving || rec.WaitingNetwork) return;
                    // LastProgress is set only by Credit, so a swarm that never received a chunk
                    // gives up WatchGiveUp after it was created.
                    lock (_lock) if (DateTime.UtcNow - sw.LastProgress > WatchGiveUp) return;
                    await RequestAsync(rec);
                }
            }
            catch (Exception e) { _notify($"[!] Checking the download of '{rec.Name}' failed: {e.Message}"); }
            finally { lock (_lock) sw.Watching = false; }
        });
    }

    /// <summary>A holder's availability answer for a group file we are receiving: it updates that holder's map (or backs it off when busy or empty) and triggers a new request pass. From anyone else it is ignored.</summary>
    public void OnHave(string from, string payload)
    {
        AttachmentHave? msg;
        try { msg = JsonSerializer.Deserialize<AttachmentHave>(payload); }
        catch (JsonException) { return; }
        if (msg is null) return;
        AttachmentRecord? rec;
        lock (_lock)
        {
            rec = _store.Find(msg.Ref);
            // Only for a group file still being received, and only from a group peer.
            if (rec is null || rec.Direction != AttachmentDirection.Received || rec.State != AttachmentState.Receiving
                || rec.GroupId is null || _isGroupPeer?.Invoke(rec, from) != true) return;
            var sw = SwarmOf(rec.Ref);
            var p = sw.Peer(from);
            var now = DateTime.UtcNow;
            if (msg.Busy)
            {
                // It does not serve now: ask someone else for its chunks and leave it alone for a while.
                p.BackoffUntil = now + BackoffFor;
                foreach (var k in sw.Outstanding.Keys.Where(k => k.Holder == from).ToList()) sw.Outstanding.Remove(k);
            }
            else
            {
                // A complete answer leaves Has null; MayHave checks Complete first.
                var has = msg.Complete ? null : ChunkBitmap.Decode(msg.Have, rec.Chunks);
                // A map that cannot be decoded is ignored, and the earlier map of this holder
                // stays.
                if (!msg.Complete && has is null) return;
                p.Complete = msg.Complete; p.Has = has; p.HasAt = now; p.LastSeen = now;
                // Outstanding chunks the holder now says it lacks are freed at once instead of
                // waiting for PeerSilence.
                foreach (var k in sw.Outstanding.Keys.Where(k => k.Holder == from && !msg.Complete && !has!.Contains(k.Chunk)).ToList())
                    sw.Outstanding.Remove(k);   // it does not have it — ask a holder that does
                // An empty map backs the holder off in the same way as busy, but its map is kept,
                // so it is asked again only for chunks beyond the map after HaveRefresh.
                if (!msg.Complete && has!.Count == 0) p.BackoffUntil = now + BackoffFor;
            }
        }
        // The rest of the file may be on another peer by now — get it right away.
        _ = Task.Run(async () =>
        {
            try { await RequestAsync(rec!); }
            catch (Exception e) { _notify($"[!] Re-requesting '{rec!.Name}' failed: {e.Message}"); }
        });
    }

    /// <summary>One chunk of a received file: checked against its Merkle proof before anything is written, so a misbehaving peer cannot poison the file.</summary>
    public void OnChunk(string from, string payload)
    {
        AttachmentChunk? c;
        try { c = JsonSerializer.Deserialize<AttachmentChunk>(payload); }
        catch (JsonException) { return; }
        if (c is null) return;
        AttachmentRecord? topUp = null;
        lock (_lock)
        {
            var rec = _store.Find(c.Ref);
            if (rec is null || rec.Direction != AttachmentDirection.Received || rec.State != AttachmentState.Receiving) return;
            // TotalChunks must match too, so a chunk of another layout of the same Ref is dropped.
            if (c.ChunkId < 0 || c.ChunkId >= rec.Chunks || c.TotalChunks != rec.Chunks) return;

            // A duplicate is not rechecked against its proof; it only credits the sender, as a
            // sign of life.
            if (_store.HasPart(rec.Ref, c.ChunkId))
            {
                // A chunk we already hold: nothing is written, but for a group file it still credits that holder.
                if (rec.GroupId is not null) Credit(SwarmOf(rec.Ref), from, c.ChunkId);
                return;
            }

            byte[] data;
            List<byte[]> proof;
            try
            {
                data = Convert.FromBase64String(c.Data);
                proof = c.Proof.Select(Convert.FromBase64String).ToList();
            }
            catch (FormatException) { return; }   // malformed chunk: dropped
            // Only the last chunk may be short: with 100,000 bytes, chunk 2 must be 100,000 − 2 ×
            // 49,152 = 1,696 bytes.
            var expectedLen = c.ChunkId == rec.Chunks - 1
                ? rec.Size - (rec.Chunks - 1) * (long)ChunkSize : ChunkSize;
            if (data.Length != expectedLen) return;   // wrong length: dropped

            if (!MerkleTree.Verify(Convert.FromHexString(rec.Root), rec.Size, ChunkSize,
                    c.ChunkId, MerkleTree.Leaf(data), proof))
            {
                // Strikes are counted per holder, so one corrupt peer does not count against the
                // others in a group download.
                rec.Strikes++;
                rec.HolderStrikes[from] = rec.HolderStrikes.GetValueOrDefault(from) + 1;
                var strikes = rec.HolderStrikes[from];
                _notify($"[!] '{rec.Name}': chunk {c.ChunkId} from {from[..Math.Min(8, from.Length)]}… failed its Merkle proof — dropped ({strikes}/{MaxStrikes}).");
                // The ban is applied from the third strike on; BannedHolders then filters this
                // holder out of the next RequestAsync.
                if (strikes >= MaxStrikes)
                {
                    if (rec.GroupId is null)
                    {
                        // A one-to-one file has a single holder: give up and free the partial chunks.
                        rec.State = AttachmentState.Failed;
                        _store.DeleteParts(rec.Ref);
                        _notify($"[!] '{rec.Name}': too many corrupt chunks — download abandoned. Use 'download' to try again.");
                    }
                    else if (!rec.BannedHolders.Contains(from))
                    {
                        // A group file: this holder is no longer asked; the rest comes from the other members.
                        rec.BannedHolders.Add(from);
                        _notify($"[!] '{rec.Name}': {from[..Math.Min(8, from.Length)]}… keeps sending corrupt chunks — no longer asked for this file.");
                    }
                }
                _store.Save();
                return;
            }

            // The part is written together with its proof, so a partial holder can serve it later
            // with its proof.
            _store.WritePart(rec.Ref, c.ChunkId, data, proof);
            rec.LastActivityAt = DateTime.UtcNow;
            // Saved here because each verified chunk is progress; the last chunk goes on to
            // Finalize, which saves too.
            if (_store.PartIds(rec.Ref).Count < rec.Chunks)
            {
                _store.Save();   // verified and stored is progress
                if (rec.GroupId is not null)
                {
                    var sw = SwarmOf(rec.Ref);
                    Credit(sw, from, c.ChunkId);
                    // The holder's in-flight count has drained to half its window: ask again now rather than at the next check, so it stays busy.
                    if (sw.Eligible > 1 && sw.InFlight(from) <= Math.Max(1, sw.Peer(from).Window / 2))
                        topUp = rec;
                }
                return;
            }

            Finalize(rec);
        }
        // The follow-up request is started after leaving the lock, for the same reason as in
        // OnHave.
        if (topUp is not null)
            _ = Task.Run(async () =>
            {
                try { await RequestAsync(topUp); }
                catch (Exception e) { _notify($"[!] Requesting more of '{topUp.Name}' failed: {e.Message}"); }
            });
    }

    /// <summary>A chunk arrived from a holder: it is no longer outstanding anywhere, and the holder's rate (EWMA) and window are updated from the time since its previous chunk.</summary>
    private void Credit(Swarm sw, string from, int chunkId)
    {
        // Every holder's copy of this chunk is cleared, so an endgame duplicate stops counting as
        // in flight.
        foreach (var k in sw.Outstanding.Keys.Where(k => k.Chunk == chunkId).ToList()) sw.Outstanding.Remove(k);
        var p = sw.Peer(from);
        var now = DateTime.UtcNow;
        sw.LastProgress = now;
        // The first sample is measured from when the holder was last asked, and later ones from
        // the holder's previous chunk.
        var since = p.LastChunkAt == DateTime.MinValue ? p.LastSeen : p.LastChunkAt;
        // The 1 ms floor prevents a division by zero; a 48 KB chunk 0.5 s after the last one is
        // 98,304 B/s.
        var sample = ChunkSize / Math.Max(0.001, (now - since).TotalSeconds);
        // The EWMA keeps 60% of the old rate: 100,000 followed by a sample of 50,000 gives 80,000.
        p.Bps = p.Bps <= 0 ? sample : 0.6 * p.Bps + 0.4 * sample;
        // 80,000 B/s × 3 s / 49,152 gives 4 in flight, clamped to between 2 and 64.
        p.Window = Math.Clamp((int)(p.Bps * WindowSeconds / ChunkSize), MinWindow, MaxWindow);
        p.LastChunkAt = now;
        p.LastSeen = now;
    }

    /// <summary>All chunks are held: assemble the file (unless the same content is already on disk), drop the parts, correct the MIME type by content, keep the leaves and mark the record complete.</summary>
    private void Finalize(AttachmentRecord rec)
    {
        // An existing blob with the same root is kept, and the parts are simply dropped.
        var dest = _store.FindBlob(rec.Root) ?? _store.BlobPath(rec.Root, rec.Name);
        if (!File.Exists(dest)) _store.Assemble(rec.Ref, rec.Chunks, dest);
        _store.DeleteParts(rec.Ref);
        var sniffed = DetectMime(dest, rec.Name);
        if (sniffed != "application/octet-stream" && sniffed != rec.Mime)
        {
            _notify($"[!] '{rec.Name}' was declared {rec.Mime} but its content is {sniffed} — using {sniffed}.");
            rec.Mime = sniffed;
        }
        // The leaves are computed once from the assembled file, so this client can serve it at
        // once as a holder.
        if (_store.LoadLeaves(rec.Root) is null)
        {
            using var read = File.OpenRead(dest);
            _store.SaveLeaves(rec.Root, MerkleTree.LeavesOf(read, ChunkSize));
        }
        rec.State = AttachmentState.Complete;
        rec.Path = dest;
        rec.WaitingNetwork = false;
        rec.NetworkOverride = false;   // the manual go-ahead ends with the transfer
        // Called under _lock from OnChunk, so this dictionary access is safe.
        _swarms.Remove(rec.Ref);
        _notify($"[file received] '{rec.Name}' ({rec.Size} bytes, verified) -> {dest}");
        _store.Save();
        Completed?.Invoke(rec);
    }

    public event Action<AttachmentRecord>? Completed;

    /// <summary>Re-requests every received file still being received: group files always, one-to-one files only after they have been idle for a while.</summary>
    public async Task ResumeStalledAsync()
    {
        foreach (var rec in _store.All.Where(r =>
                     r.Direction == AttachmentDirection.Received && r.State == AttachmentState.Receiving))
        {
            if (rec.GroupId is null)
            {
                // One-to-one files wait StallAfter (20 s) of idleness; group files have their own
                // Watch loop and supervision.
                if (DateTime.UtcNow - rec.LastActivityAt < StallAfter) continue;
                // The clock is reset first, so the next sweep waits another 20 s even if the
                // request fails.
                rec.LastActivityAt = DateTime.UtcNow;
            }
            await RequestAsync(rec);
        }
    }

    /// <summary>A peer is back: re-request the files being received from it (and all group files) that have been idle for a few seconds.</summary>
    public async Task ResumeForPeerAsync(string peerId)
    {
        foreach (var rec in _store.All.Where(r =>
                     r.Direction == AttachmentDirection.Received && r.State == AttachmentState.Receiving
                     && (r.ContactId == peerId || r.GroupId is not null)).ToList())
        {
            // Chunks arrived just now: the transfer is alive, nothing to do.
            if (DateTime.UtcNow - rec.LastActivityAt < TimeSpan.FromSeconds(4)) continue;
            // The returning holder's backoff is lifted so the next pass may ask it at once.
            rec.LastActivityAt = DateTime.UtcNow;
            // The backoff is lifted only for the returning peer, and only in a swarm that already
            // exists.
            lock (_lock) if (_swarms.TryGetValue(rec.Ref, out var sw) && sw.Peers.TryGetValue(peerId, out var p)) p.BackoffUntil = DateTime.MinValue;
            await RequestAsync(rec);
        }
    }

    /// <summary>MIME type: audio by extension; otherwise by the leading bytes (JPEG, PNG, GIF, WebP, PDF, MP4), so a file named .bin still gets its real type; otherwise by extension.</summary>
    public static string DetectMime(string path, string fileName)
    {
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        // Voice and audio types are decided by the extension alone.
        switch (ext)
        {
            case ".m4a": return "audio/mp4";
            case ".aac": return "audio/aac";
            case ".mp3": return "audio/mpeg";
            case ".ogg" or ".opus": return "audio/ogg";
            case ".wav": return "audio/wav";
            case ".amr": return "audio/amr";
        }
        try
        {
            var head = new byte[16];
            using var f = File.OpenRead(path);
            var n = f.Read(head, 0, head.Length);
            if (n >= 3 && head[0] == 0xFF && head[1] == 0xD8 && head[2] == 0xFF) return "image/jpeg";
            if (n >= 8 && head[0] == 0x89 && head[1] == 'P' && head[2] == 'N' && head[3] == 'G') return "image/png";
            if (n >= 6 && head[0] == 'G' && head[1] == 'I' && head[2] == 'F' && head[3] == '8') return "image/gif";
            if (n >= 12 && head[0] == 'R' && head[1] == 'I' && head[2] == 'F' && head[3] == 'F'
                        && head[8] == 'W' && head[9] == 'E' && head[10] == 'B' && head[11] == 'P') return "image/webp";
            // PDF, and MP4 (ftyp box behind four size bytes), so a video arriving named .bin shows as video/mp4.
            if (n >= 4 && head[0] == '%' && head[1] == 'P' && head[2] == 'D' && head[3] == 'F') return "application/pdf";
            // Bytes 0 to 3 are the box size and can be anything, so only "ftyp" at offset 4 is
            // tested.
            if (n >= 12 && head[4] == 'f' && head[5] == 't' && head[6] == 'y' && head[7] == 'p') return "video/mp4";
        }
        catch (IOException) { /* unreadable: fall back to the extension */ }
        return ext switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".pdf" => "application/pdf",
            ".txt" => "text/plain",
            ".mp4" => "video/mp4",
            _ => "application/octet-stream",
        };
    }

    /// <summary>
    /// A one-to-one download idle for at least this long is requested again by ResumeStalledAsync.
    /// </summary>
    private static readonly TimeSpan StallAfter = TimeSpan.FromSeconds(20);
}

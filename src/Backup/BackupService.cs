using System.IO.Compression;
using System.Text.Json;
using WelroRo.Client.Attachments;
using WelroRo.Client.Contacts;
using WelroRo.Client.Groups;
using WelroRo.Client.History;
using WelroRo.Client.Identity;

namespace WelroRo.Client.Backup;

/// <summary>
/// Creates and restores encrypted backups. v2 format: a sealed zip
/// (see <see cref="BackupCrypto"/>) holding a <c>manifest.json</c> payload — the
/// same nested records as v1 — plus the verified attachment blobs, each stored
/// uncompressed (<c>files/&lt;n&gt;</c>) since media is already compressed. <see cref="Restore"/>
/// still accepts v1 single-blob backups (recovered with the identity key), feeding the
/// same merge.
/// </summary>
public class BackupService(byte[] encryptionPrivateKey, ContactStore contacts, ContactAliasStore aliases, HistoryStore history, AttachmentStore attachments, GroupStore? groups = null, Func<BackupProfile?>? profile = null, RevocationPinStore? pins = null)
{
    private const string ManifestEntry = "manifest.json";

    public BackupSummary Create(string path, AttachmentBackupMode mode, int recentMonths = 6, DateTime? nowUtc = null)
    {
        // Encrypt the assembled zip to the destination without holding the whole thing.
        void EncryptZipTo(string zipPath, Stream output)
        {
            using var input = File.OpenRead(zipPath);
            BackupCrypto.EncryptStream(input, output, encryptionPrivateKey);
        }
        var now = nowUtc ?? DateTime.UtcNow;
        var recentCutoff = now.AddMonths(-recentMonths);

        var payload = new BackupPayload
        {
            CreatedAt = now,
            Contacts = contacts.All.ToList(),
            Aliases = aliases.All.ToDictionary(kv => kv.Key, kv => kv.Value),
            History = history.AllEntries.ToDictionary(kv => kv.Key, kv => kv.Value.ToList()),
            Groups = groups?.All.ToList() ?? [],
            Profile = profile?.Invoke(),
            // Carry the strict revocation TOFU pins along — restoring to a new device
            // must not silently accept a contact revocation the user already declined.
            RevocationPins = pins?.All.Select(p => new BackupPin { Id = p.Id, Key = p.Key }).ToList() ?? [],
        };

        // Build the zip in a temp file, letting the stream CLOSE (finishing the
        // zip archive) before encrypting — ZipArchive finalizes the central
        // directory on Dispose, so the archive must be closed before we read it back.
        var tmpZip = Path.GetTempFileName();
        var fileCount = 0;
        var missing = 0;
        try
        {
            using (var zipStream = new FileStream(tmpZip, FileMode.Create, FileAccess.ReadWrite))
            using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var rec in attachments.All)
                {
                    var att = new BackupAttachment { Record = CloneWithoutPath(rec) };
                    var complete = rec.State == AttachmentState.Complete && rec.Path is not null && File.Exists(rec.Path);
                    // Recent mode compares the message date against the cutoff, so with
                    // recentMonths = 6 and now on 31 Aug the cutoff is 28 Feb (AddMonths clamps to
                    // the month's last day).
                    var wanted = mode == AttachmentBackupMode.All || (mode == AttachmentBackupMode.Recent && MessageDate(rec) >= recentCutoff);
                    if (complete && wanted && rec.Path is { } blob)
                    {
                        // Entry names use the running file count, so they stay unique and dense:
                        // files/0, files/1, … in attachment order.
                        att.FileEntry = $"files/{fileCount}";
                        // Stored (no deflate): media is already compressed, and
                        // multi-GB backups can't afford the CPU/temp cost.
                        var entry = zip.CreateEntry(att.FileEntry, CompressionLevel.NoCompression);
                        using (var src = File.OpenRead(blob))
                        using (var dst = entry.Open())
                        {
                            src.CopyTo(dst);
                        }
                        fileCount++;
                    }
                    else if (complete)
                    {
                        // Only complete files skipped by the mode are counted here; incomplete
                        // records still get their metadata entry below but add to neither count.
                        missing++; // deliberately outside the chosen window
                    }
                    payload.Attachments.Add(att);
                }

                // The manifest is written after all files because each attachment's FileEntry is
                // only known once its blob has been added.
                var manifest = zip.CreateEntry(ManifestEntry, CompressionLevel.Optimal);
                using (var stream = manifest.Open())
                {
                    JsonSerializer.Serialize(stream, payload);
                }
            }

            // The temp zip is fully closed by the end of the using block above, so its central
            // directory exists before it is encrypted.
            using var outFile = File.Create(path);
            EncryptZipTo(tmpZip, outFile);
            // Length is read while the output is still open, after encryption has written
            // everything, giving the final backup size.
            var bytes = outFile.Length;
            return new BackupSummary(payload.Contacts.Count, payload.Aliases.Count,
                payload.History.Sum(kv => kv.Value.Count), fileCount, missing, bytes);
        }
        finally
        {
            // Cleanup failures are swallowed so they cannot hide the result or the original
            // exception.
            try { File.Delete(tmpZip); } catch { }
        }
    }

    public RestoreSummary? Restore(string path)
    {
        // A file not in the streamed format is handed to the v1 path whole, so legacy backups
        // reach the same merge without a separate entry point.
        if (!BackupCrypto.IsStreamFormat(path))
        {
            return RestoreLegacy(path);
        }

        var tmpZip = Path.GetTempFileName();
        try
        {
            using (var inFile = File.OpenRead(path))
            using (var zipOut = new FileStream(tmpZip, FileMode.Create, FileAccess.Write))
            {
                // On a failed decrypt the partial temp zip is never opened; the finally block
                // still removes it.
                if (!BackupCrypto.TryDecryptStream(inFile, zipOut, encryptionPrivateKey))
                {
                    return null;
                }
            }

            using var zip = ZipFile.OpenRead(tmpZip);
            var manifestEntry = zip.GetEntry(ManifestEntry);
            if (manifestEntry is null)
            {
                return null;
            }
            BackupPayload? payload;
            using (var stream = manifestEntry.Open())
            {
                payload = JsonSerializer.Deserialize<BackupPayload>(stream);
            }
            if (payload is null)
            {
                return null;
            }

            // Records merge before any attachment handling, so contacts and history exist even if
            // a file step later throws.
            var recordsMerged = MergeCore(payload);
            var filesRestored = 0;
            var metadataRestored = 0;
            var missing = 0;
            var alreadyComplete = 0;

            foreach (var att in payload.Attachments)
            {
                var rec = att.Record;
                var existing = attachments.Find(rec.Ref);

                // Already on disk and complete: never touch (never degrade a good state).
                if (existing is { State: AttachmentState.Complete } && existing.Path is not null && File.Exists(existing.Path))
                {
                    alreadyComplete++;
                    continue;
                }

                if (att.FileEntry is not null && zip.GetEntry(att.FileEntry) is { } fileEntry)
                {
                    // Place the blob in the media store (keyed by root for dedupe); if it's
                    // already there, keep it. The stored root covers the bytes: re-verify
                    // the content id over the new file, distrusting the archive.
                    var dest = attachments.FindBlob(rec.Root) ?? attachments.BlobPath(rec.Root, rec.Name);
                    // A blob already present under this root is kept as is and not re-verified;
                    // only newly written files go through the hash check.
                    if (!File.Exists(dest))
                    {
                        using (var src = fileEntry.Open())
                        using (var dst = File.Create(dest))
                        {
                            src.CopyTo(dst);
                        }
                        List<byte[]> leaves;
                        using (var hashed = File.OpenRead(dest))
                        {
                            // Leaves are recomputed from the written file rather than the archive
                            // stream, so the hash covers exactly the bytes now on disk; the chunk
                            // size here must match the one used when the root was first computed,
                            // or every restored file fails the check.
                            leaves = MerkleTree.LeavesOf(hashed, AttachmentService.ChunkSize);
                        }
                        var recomputed = Convert.ToHexString(MerkleTree.ContentId(leaves, rec.Size)).ToLowerInvariant();
                        // Any mismatch deletes the just-written file and counts the record as
                        // missing, so a bad entry never leaves a Complete record pointing at
                        // unverified bytes, nor passes for a file already here.
                        if (recomputed != rec.Root)
                        {
                            // Forged or corrupt backup vector: drop the bytes.
                            File.Delete(dest);
                            missing++;
                            continue;
                        }
                        attachments.SaveLeaves(rec.Root, leaves);
                    }
                    rec.Path = dest;
                    rec.State = AttachmentState.Complete;
                    // Upsert updates only path and state of an existing record, leaving its other
                    // metadata unchanged.
                    Upsert(rec, existing);
                    filesRestored++;
                    continue;
                }

                // Received attachments without a blob go back to Offered with no path, and are
                // only added when no record with this Ref exists yet.
                if (rec.Direction == AttachmentDirection.Received)
                {
                    // v1-style metadata: keep the offer; the peer may still be online to send it.
                    rec.Path = null;
                    rec.State = AttachmentState.Offered;
                    if (existing is null)
                    {
                        attachments.Add(rec);
                        metadataRestored++;
                    }
                }
                else
                {
                    // Sent attachment whose blob wasn't in this backup (we never hold the
                    // source file separately) — nothing recoverable.
                    missing++;
                }
            }

            return new RestoreSummary(payload.Contacts.Count, payload.Aliases.Count, recordsMerged,
                filesRestored, metadataRestored, missing, alreadyComplete, payload.Profile);
        }
        finally
        {
            try { File.Delete(tmpZip); } catch { }
        }
    }

    private RestoreSummary? RestoreLegacy(string path)
    {
        // v1: a single encrypted blob holding one JSON payload; decrypted with the identity key.
        var b64 = File.ReadAllText(path);
        var json = BackupCrypto.TryDecrypt(b64, encryptionPrivateKey);
        if (json is null)
        {
            return null;
        }

        BackupPayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<BackupPayload>(json);
        }
        catch (JsonException)
        {
            return null;
        }
        if (payload is null)
        {
            return null;
        }

        var recordsMerged = MergeCore(payload);
        // v1 carries no files or profile, so all attachment counts are zero and the profile is
        // null.
        return new RestoreSummary(payload.Contacts.Count, payload.Aliases.Count, recordsMerged, 0, 0, 0, 0, null);
    }

    /// <summary>Merges contacts/aliases/history/groups. Returns the count of history messages merged.</summary>
    private int MergeCore(BackupPayload payload)
    {
        foreach (var contact in payload.Contacts)
        {
            contacts.Upsert(contact);
        }
        // TOFU merge, not blind overwrite: a restored pin must not silently replace a
        // key already on file for the same id (forged archive / different account).
        if (pins is not null)
        {
            foreach (var pin in payload.RevocationPins)
            {
                pins.TryPin(pin.Id, pin.Key);
            }
        }
        if (groups is not null)
        {
            // Groups already known by id are left untouched; only new ones are added.
            foreach (var group in payload.Groups.Where(g => groups.Find(g.GroupId) is null))
            {
                groups.Add(group);
            }
        }
        foreach (var (tag, address) in payload.Aliases)
        {
            aliases.Set(tag, address);
        }
        var recordsMerged = 0;
        foreach (var (tag, items) in payload.History)
        {
            foreach (var msg in items)
            {
                history.Append(tag, msg.Id, msg.Ts, msg.Direction, msg.Text, msg.ReplyToId, msg.From, msg.State, msg.EditedTs);
                recordsMerged++;
            }
        }
        return recordsMerged;
    }

    private void Upsert(AttachmentRecord rec, AttachmentRecord? existing)
    {
        if (existing is null)
        {
            attachments.Add(rec);
            return;
        }
        existing.Path = rec.Path;
        existing.State = rec.State;
        attachments.Save();
    }

    // Recover a message's wall-clock date from its history id ("{messageNonce}:{ticks}")
    // so backup-recency filtering works even though the record itself carries only the
    // local eviction stamp. Falls back to that stamp for non-canonical ids.
    private static DateTime MessageDate(AttachmentRecord rec)
    {
        var colon = rec.Ref.LastIndexOf(':');
        // Ticks above DateTime.MaxValue.Ticks or not above zero would make the DateTime
        // constructor throw, so they fall back to the record's activity stamp; e.g.
        // "n:638000000000000000" gives a date in 2022 UTC.
        return colon >= 0 && long.TryParse(rec.Ref[(colon + 1)..], out var ticks) && ticks > 0 && ticks <= DateTime.MaxValue.Ticks
            ? new DateTime(ticks, DateTimeKind.Utc)
            : rec.LastActivityAt;
    }

    /// <summary>
    /// The path is cleared because it only means something on the device that made the backup.
    /// </summary>
    private static AttachmentRecord CloneWithoutPath(AttachmentRecord r) => new()
    {
        Ref = r.Ref, ContactId = r.ContactId, Direction = r.Direction, Name = r.Name, Mime = r.Mime,
        Size = r.Size, Root = r.Root, Chunks = r.Chunks, State = r.State, Path = null,
        LastActivityAt = r.LastActivityAt, GroupId = r.GroupId, FromMyDevice = r.FromMyDevice,
    };
}

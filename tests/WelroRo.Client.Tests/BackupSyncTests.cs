/*
 * Exercises encrypted backups and device-to-device sync, each test on its own test network. The
 * first test builds history, an alias, a group and attachments on one client of a trio. It then
 * writes backups in each attachment mode, checks which recovery phrases match, and restores into a
 * new client built from the same phrases. It also shows that another identity or a truncated file
 * fails to decrypt. The second test encrypts a hand-built payload and restores it, and the third
 * walks a second device of the same identity through a refusal, three wrong codes and an approved
 * sync.
 */
using System.Text.Json;
using WelroRo.Client.Backup;
using WelroRo.Client.Contacts;

namespace WelroRo.Client.Tests;

public class BackupSyncTests
{
    [Fact]
    public async Task A_backup_restores_into_a_fresh_profile_of_the_same_identity()
    {
        await using var net = await Net.StartAsync();
        var (a, b, c) = await net.TrioAsync();
        a.SetAlias("bobby", b.Identity!.DiscoveryId);
        a.SetDescription("saved in the backup");
        // This text plus the two uploads below, one to bob and one to the group, are the three
        // messages every backup counts.
        await a.SendAsync(Net.With(a, b), "remember me");
        var file = Path.Combine(net.Dir("ann"), "note.txt");
        File.WriteAllText(file, "file content");
        await a.UploadAsync(Net.With(a, b), file);
        var g = await a.CreateGroupAsync("friends", ["bob", "cat"]);
        await a.UploadAsync(WelroRoClient.GroupConversation(g), file);

        var none = a.CreateBackup(net.Dir("none.enc"), AttachmentBackupMode.None);
        // The tuple reads contacts, aliases, messages, files included, files left out: with None,
        // both uploaded files are counted as left out rather than dropped silently.
        Assert.Equal((2, 1, 3, 0, 2), (none.Contacts, none.Aliases, none.Messages, none.AttachmentFilesIncluded, none.AttachmentFilesLeftOut));
        // Recent still takes both files here, since both were uploaded moments ago.
        Assert.Equal(2, a.CreateBackup(net.Dir("recent.enc"), AttachmentBackupMode.Recent).AttachmentFilesIncluded);
        var all = a.CreateBackup(net.Dir("all.enc"), AttachmentBackupMode.All);
        Assert.Equal(2, all.AttachmentFilesIncluded);
        // Net.Phrases gives a client's three phrases in order; only ann's phrases match ann's
        // backup.
        Assert.True(WelroRoClient.BackupMatchesPhrases(net.Dir("all.enc"), Net.Phrases("ann")[0], Net.Phrases("ann")[1], Net.Phrases("ann")[2]));
        Assert.False(WelroRoClient.BackupMatchesPhrases(net.Dir("all.enc"), Net.Phrases("bob")[0], Net.Phrases("bob")[1], Net.Phrases("bob")[2]));

        // phrasesOf ann gives this client ann's identity, which is what lets it decrypt the file,
        // and connect false keeps the restore check offline.
        var fresh = await net.ClientAsync("ann-new", phrasesOf: "ann", connect: false);
        var restored = fresh.RestoreBackup(net.Dir("all.enc"), restoreProfile: true);
        // With All, both attachment files come back alongside two contacts, one alias and three
        // messages.
        Assert.Equal((2, 1, 3, 2), (restored.Contacts, restored.Aliases, restored.Messages, restored.AttachmentFilesRestored));
        Assert.Equal(b.Identity.DiscoveryId, fresh.FindContact("bobby")!.DiscoveryId);
        // An upload shows in history as name, byte count and content type; "file content" is 12
        // bytes.
        Assert.Equal(["remember me", "[file] note.txt (12 bytes, text/plain)"], fresh.GetHistory(fresh.ContactConversation("bob")).Select(l => l.Entry.Text));
        Assert.Equal("friends", fresh.ResolveGroup("friends").Name);
        // Pinned revocation keys are part of what the backup carries.
        Assert.NotNull(fresh.PinnedRevocationKey(c.Identity!.DiscoveryId));
        // restoreProfile true also brings back the profile description set before the backup.
        Assert.Equal("saved in the backup", fresh.Identity!.Description);
        // History entry 1 is the upload, and its entry id is the key of its attachment record.
        var restoredFile = fresh.Attachments.Store.Find(fresh.GetHistory(fresh.ContactConversation("bob"))[1].Entry.Id)!;
        Assert.Equal("file content", File.ReadAllText(restoredFile.Path!));
        Assert.Contains(fresh.Attachments.Store.All, r => r.GroupId == g.GroupId);

        // Bob holds a different identity, so his client cannot open ann's file and reports
        // backup_decrypt.
        Assert.Equal("backup_decrypt", Assert.Throws<ClientException>(() => b.RestoreBackup(net.Dir("all.enc"))).Code);
        var bytes = File.ReadAllBytes(net.Dir("all.enc"));
        // Cutting the last 20 bytes must also surface as backup_decrypt rather than as a parse or
        // read error.
        File.WriteAllBytes(net.Dir("cut.enc"), bytes[..(bytes.Length - 20)]);
        Assert.Equal("backup_decrypt", Assert.Throws<ClientException>(() => fresh.RestoreBackup(net.Dir("cut.enc"))).Code);
    }

    [Fact]
    public async Task A_version_1_backup_still_restores()
    {
        await using var net = await Net.StartAsync();
        var a = await net.ClientAsync("ann", connect: false);
        // Only Contacts is set; every other payload field keeps its default.
        var old = new BackupPayload
        {
            Contacts = [new Contact { DiscoveryId = "c0ffee", Nickname = "old friend", EncryptionPublicKey = "", SigningPublicKey = "" }],
        };
        // The serialized payload is encrypted straight with the identity's private encryption key.
        File.WriteAllText(net.Dir("v1.enc"), BackupCrypto.Encrypt(JsonSerializer.Serialize(old), a.Identity!.EncryptionPrivateKey));
        // For a file written this way the phrase check accepts any three phrases.
        Assert.True(WelroRoClient.BackupMatchesPhrases(net.Dir("v1.enc"), "any", "thing", "at all"));
        Assert.Equal(1, a.RestoreBackup(net.Dir("v1.enc"), restoreProfile: true).Contacts);
        Assert.Equal("old friend", a.FindContact("c0ffee")!.Nickname);
    }

    [Fact]
    public async Task A_new_device_is_synced_after_the_code_is_checked()
    {
        await using var net = await Net.StartAsync();
        var a1 = await net.ClientAsync("ann");
        var b = await net.ClientAsync("bob");
        await Net.BefriendAsync(a1, b);
        await a1.SendAsync(Net.With(a1, b), "old news");
        await b.SendAsync(Net.With(b, a1), "older reply");
        // The test assembly itself serves as a real, non-trivial file to upload.
        await a1.UploadAsync(Net.With(a1, b), Path.Combine(AppContext.BaseDirectory, "WelroRo.Client.Tests.dll"));
        // Two texts and the upload make three messages before the second device appears.
        await Net.Until(() => a1.MessageCount(Net.With(a1, b)) == 3);

        var a2 = await net.ClientAsync("ann2", phrasesOf: "ann");
        var states = new List<string>();
        // The event may fire on another thread, so the list is locked on every add and read.
        a2.DeviceSyncChanged += s => { lock (states) states.Add(s); };
        DeviceSyncRequestInfo? seen = null;
        a1.DeviceSyncRequested += r => seen = r;

        // Refused: the new device hears it.
        Assert.True(await a2.RequestDeviceSyncAsync());
        await Net.Until(() => seen is not null);
        await a1.RejectDeviceSyncAsync(seen!.Id);
        await Net.Until(() => states.Contains("refused"));

        // Three wrong codes cancel the request.
        seen = null;
        await a2.RequestDeviceSyncAsync();
        await Net.Until(() => seen is not null);
        Assert.Equal(seen!.Id, Assert.Single(a1.PendingDeviceSyncs).Id);
        // Each wrong code uses up one attempt, and the first failure reports two left in Args[0].
        var first = await Assert.ThrowsAsync<ClientException>(() => a1.ApproveDeviceSyncAsync(seen.Id, "000 000"));
        Assert.Equal(("sync_wrong_code", 2), (first.Code, (int)first.Args[0]));
        await Assert.ThrowsAsync<ClientException>(() => a1.ApproveDeviceSyncAsync(seen.Id, "000 000"));
        // The third wrong code cancels the request outright.
        Assert.Equal("sync_cancelled", (await Assert.ThrowsAsync<ClientException>(() => a1.ApproveDeviceSyncAsync(seen.Id, "000 000"))).Code);
        // After a cancel even the correct code is refused, as sync_expired.
        Assert.Equal("sync_expired", (await Assert.ThrowsAsync<ClientException>(() => a1.ApproveDeviceSyncAsync(seen.Id, a2.DeviceSyncCode!))).Code);

        seen = null;
        states.Clear();
        await a2.RequestDeviceSyncAsync();
        await Net.Until(() => seen is not null);
        // The code shown on the new device is two groups of three digits.
        Assert.Matches("^[0-9]{3} [0-9]{3}$", a2.DeviceSyncCode);
        // Approval returns how many messages were sent, which matches what the new device reports
        // after "done".
        Assert.Equal(3, await a1.ApproveDeviceSyncAsync(seen!.Id, a2.DeviceSyncCode!));
        await Net.Until(() => states.Contains("done"));
        Assert.Equal(3, a2.DeviceSyncMessages);
        Assert.NotNull(a2.FindContact("bob"));
        var synced = a2.GetHistory(a2.ContactConversation("bob"));
        Assert.Equal(["old news", "older reply"], synced.Take(2).Select(l => l.Entry.Text));
        Assert.NotNull(a2.Attachments.Store.Find(synced[2].Entry.Id));
        // The code is cleared once the sync has finished.
        Assert.Null(a2.DeviceSyncCode);

        // From now on a message sent by one device shows as sent on the other.
        var mine = new List<ChatMessage>();
        a2.MessageReceived += m => { lock (mine) mine.Add(m); };
        await a1.SendAsync(Net.With(a1, b), "sent from the first device");
        await Net.Until(() => mine.Count == 1);
        // Mine marks the user's own message, and FromMyDevice shows it was mirrored from the other
        // device.
        Assert.True(mine[0].Mine && mine[0].FromMyDevice);
    }
}

/*
 * Tests file attachments end to end: an upload reaches the receiver as an offer that must be
 * downloaded before it can be forwarded, and a forwarded copy can be downloaded by a third client.
 * Deleting locally and retracting as the sender each change the history entry's state. The
 * transfer policy holds downloads on a mobile network in Wi-Fi-only mode, and empty, missing,
 * oversize and non-file cases are refused. MakeFile writes deterministic bytes so copies can be
 * compared byte for byte, and FileAt maps a 1-based message position to its attachment record.
 */
using WelroRo.Client.Attachments;
using WelroRo.Client.History;

namespace WelroRo.Client.Tests;

public class FileTests
{
    private static string MakeFile(Net net, string name, int size)
    {
        var dir = net.Dir("files");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name);
        // A varying byte pattern instead of zeros lets the comparisons below catch misplaced
        // chunks.
        File.WriteAllBytes(path, [.. Enumerable.Range(0, size).Select(i => (byte)(i * 7 % 251))]);
        return path;
    }

    /// <summary>
    /// Positions are 1-based, like the index DownloadAsync takes, so index 1 reads history entry 0.
    /// </summary>
    private static AttachmentRecord FileAt(WelroRoClient c, Conversation conv, int index) =>
        c.Attachments.Store.Find(c.GetHistory(conv)[index - 1].Entry.Id)!;

    [Fact]
    public async Task A_file_is_offered_downloaded_forwarded_and_removed()
    {
        await using var net = await Net.StartAsync();
        var a = await net.ClientAsync("ann");
        var b = await net.ClientAsync("bob");
        var c = await net.ClientAsync("cat");
        await Net.BefriendAsync(a, b);
        await Net.BefriendAsync(b, c);
        var got = new List<ChatMessage>();
        b.MessageReceived += m => { lock (got) got.Add(m); };
        c.MessageReceived += m => { lock (got) got.Add(m); };
        // Two full chunks and a short last one.
        var path = MakeFile(net, "report.pdf", 2 * AttachmentService.ChunkSize + 1000);

        var sent = await a.UploadAsync(Net.With(a, b), path);
        Assert.True(sent.IsFile);
        await Net.Until(() => got.Count == 1);
        Assert.True(got[0].IsFile);
        // The content type comes out as application/pdf for a .pdf name.
        Assert.Equal($"[file] report.pdf ({2 * AttachmentService.ChunkSize + 1000} bytes, application/pdf)", got[0].Text);

        var bobsCopy = FileAt(b, Net.With(b, a), 1);
        Assert.Equal(AttachmentState.Offered, bobsCopy.State);
        // Forwarding an offer that was never downloaded is refused.
        Assert.Equal("msg_download_first",
            (await Assert.ThrowsAsync<ClientException>(() => b.ForwardAsync(Net.With(b, a), 1, Net.With(b, c)))).Code);
        await b.DownloadAsync(Net.With(b, a), 1);
        await Net.Until(() => FileAt(b, Net.With(b, a), 1).State == AttachmentState.Complete);
        Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(FileAt(b, Net.With(b, a), 1).Path!));

        Assert.Equal("msg_same_conversation",
            (await Assert.ThrowsAsync<ClientException>(() => b.ForwardAsync(Net.With(b, a), 1, Net.With(b, a)))).Code);
        await b.ForwardAsync(Net.With(b, a), 1, Net.With(b, c));
        await Net.Until(() => got.Count == 2);
        await c.DownloadAsync(Net.With(c, b), 1);
        await Net.Until(() => FileAt(c, Net.With(c, b), 1).State == AttachmentState.Complete);
        Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(FileAt(c, Net.With(c, b), 1).Path!));

        c.DeleteFile(Net.With(c, b), 1);
        // DeleteFile only marks the local entry as FileDeleted.
        Assert.Equal(MessageState.FileDeleted, c.GetHistory(Net.With(c, b))[0].Entry.State);

        var changes = new List<MessageChange>();
        b.MessageChanged += ch => { lock (changes) changes.Add(ch); };
        // Retraction reaches bob as a FileRemoved change and marks his entry FileRetracted.
        await a.RetractFileAsync(Net.With(a, b), 1);
        await Net.Until(() => changes.Count == 1);
        Assert.Equal(MessageChangeKind.FileRemoved, changes[0].Kind);
        Assert.Equal(MessageState.FileRetracted, b.GetHistory(Net.With(b, a))[0].Entry.State);
    }

    [Fact]
    public async Task The_transfer_policy_holds_a_download_until_allowed()
    {
        await using var net = await Net.StartAsync();
        var (a, b) = await net.PairAsync();
        var toA = Net.With(b, a);
        await a.UploadAsync(Net.With(a, b), MakeFile(net, "one.bin", 5000));
        await a.UploadAsync(Net.With(a, b), MakeFile(net, "two.bin", 6000));
        await Net.Until(() => b.MessageCount(toA) == 2);

        b.FileTransfer.Mode = FileTransferMode.WifiOnly;
        b.SetNetwork(NetworkKind.Mobile);
        // Under WifiOnly on a mobile network, DownloadAsync returns a waiting notice instead of
        // throwing.
        Assert.StartsWith("Waiting for Wi-Fi", await b.DownloadAsync(toA, 1));
        Assert.StartsWith("Waiting for Wi-Fi", await b.DownloadAsync(toA, 2));
        await Task.Delay(500);
        Assert.NotEqual(AttachmentState.Complete, FileAt(b, toA, 1).State);

        // anyway true overrides the policy for this one file only, so file 1 stays held.
        await b.DownloadAsync(toA, 2, anyway: true);
        await Net.Until(() => FileAt(b, toA, 2).State == AttachmentState.Complete);
        Assert.NotEqual(AttachmentState.Complete, FileAt(b, toA, 1).State);
        // Switching to Wi-Fi releases the held download without another call.
        b.SetNetwork(NetworkKind.Wifi);
        await Net.Until(() => FileAt(b, toA, 1).State == AttachmentState.Complete);
    }

    [Fact]
    public async Task Files_that_cannot_be_sent_are_refused()
    {
        await using var net = await Net.StartAsync();
        var (a, b) = await net.PairAsync();
        var toB = Net.With(a, b);
        // Upload limits raise CodedInvalidOperationException rather than ClientException.
        Assert.Equal("file_empty",
            (await Assert.ThrowsAsync<CodedInvalidOperationException>(() => a.UploadAsync(toB, MakeFile(net, "empty", 0)))).Code);
        await Assert.ThrowsAsync<FileNotFoundException>(() => a.UploadAsync(toB, net.Dir("missing")));
        var big = MakeFile(net, "big", 0);
        // SetLength extends the file to one byte past MaxSize without writing any content.
        using (var f = File.OpenWrite(big)) f.SetLength(AttachmentService.MaxSize + 1);
        Assert.Equal("file_too_big", (await Assert.ThrowsAsync<CodedInvalidOperationException>(() => a.UploadAsync(toB, big))).Code);
        await a.SendAsync(toB, "just text");
        // Message 1 is text, so there is nothing to download.
        Assert.Equal("msg_not_file", (await Assert.ThrowsAsync<ClientException>(() => a.DownloadAsync(toB, 1))).Code);
    }
}

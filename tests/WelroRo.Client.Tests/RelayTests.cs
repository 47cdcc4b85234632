using System.Net.Http.Json;
using System.Text.Json.Nodes;
using RelayStandIn;
using WelroRo.Client.Relay;

namespace WelroRo.Client.Tests;

public class RelayTests
{
    private static readonly HttpClient Http = new();

    [Fact]
    public async Task Connect_registers_and_follows_the_relay_going_and_coming_back()
    {
        await using var net = await Net.StartAsync();
        var a = await net.ClientAsync("ann", connect: false);
        var statuses = await a.ConnectAsync();
        Assert.True(Assert.Single(statuses).Connected);
        Assert.True(Assert.Single(a.Servers).Connected);

        var changes = new List<bool>();
        // The handler is attached after the first connect, so only the loss and the return are
        // recorded; the lock guards writes coming from the client's background work.
        a.ServerConnectionChanged += (_, up) => { lock (changes) changes.Add(up); };
        // The port is kept before the relay is disposed, so the restart listens at the URL the
        // client still holds; Port = 0 would pick a new free port the client never tries.
        var port = new Uri(net.Relay.Url).Port;
        await net.Relay.DisposeAsync();
        await Net.Until(() => changes.Contains(false));
        Assert.False(a.Servers[0].Connected);

        await net.RestartRelayAsync(new RelayOptions { Port = port });
        await Net.Until(() => changes.Contains(true));
        Assert.True(a.Servers[0].Connected);
    }

    [Fact]
    public async Task Own_relays_are_added_and_removed_and_kept()
    {
        await using var net = await Net.StartAsync();
        await using var second = await RelayServer.StartAsync(new RelayOptions { Port = 0 });
        var a = await net.ClientAsync("ann");

        // A non-HTTP scheme fails as server_url, and the start relay's URL with a trailing slash
        // still counts as the same relay, so it fails as server_duplicate.
        Assert.Equal("server_url", (await Assert.ThrowsAsync<ClientException>(() => a.AddServerAsync("ftp://example"))).Code);
        Assert.Equal("server_duplicate", (await Assert.ThrowsAsync<ClientException>(() => a.AddServerAsync(net.Relay.Url + "/"))).Code);
        var added = await a.AddServerAsync(second.Url);
        Assert.True(added.Connected);
        // The relay given at creation has priority 0, as the redirect test shows, so the added one
        // follows it at 1.
        Assert.Equal(1, added.Server.Priority);

        await net.Forget(a);
        // Same name means the same profile folder, so the identity and the saved relay list, in
        // priority order, are loaded again.
        var again = await net.ClientAsync("ann");
        Assert.Equal([net.Relay.Url, second.Url], again.Servers.Select(s => s.Server.Url));
        Assert.All(again.Servers, s => Assert.True(s.Connected));

        // A URL that was never added fails as server_unknown; once only one relay is left,
        // removing it fails as server_last.
        Assert.Equal("server_unknown", (await Assert.ThrowsAsync<ClientException>(() => again.RemoveServerAsync("http://127.0.0.1:9"))).Code);
        await again.RemoveServerAsync(second.Url);
        Assert.Equal("server_last", (await Assert.ThrowsAsync<ClientException>(() => again.RemoveServerAsync(net.Relay.Url))).Code);
        await net.Forget(again);
        Assert.Equal([net.Relay.Url], (await net.ClientAsync("ann")).Servers.Select(s => s.Server.Url));
    }

    [Fact]
    public async Task A_closed_relay_lets_in_by_invitation_or_by_the_operator()
    {
        var options = new RelayOptions { Port = 0, Private = true };
        options.Invitations.Add("welcome-123");
        await using var net = await Net.StartAsync(options);

        var a = await net.ClientAsync("ann");
        var refused = Assert.Single(a.Servers);
        Assert.False(refused.Connected);
        // A private relay refuses a client without an invitation; the reason is kept on the
        // status, not thrown.
        Assert.Contains("invitation", refused.Refusal);
        var joined = await a.UseInvitationAsync(net.Relay.Url, "welcome-123");
        Assert.True(joined.Connected);
        Assert.Equal("private", joined.Access);

        var b = await net.ClientAsync("bob");
        // The request is not granted yet, so the status is still refused; the note is what the
        // operator sees listed at /admin/requests.
        var asked = await b.RequestServerAccessAsync(net.Relay.Url, "a friend of ann");
        Assert.Contains("access requested", asked.Refusal);
        var requests = JsonNode.Parse(await Http.GetStringAsync(net.Relay.Url + "/admin/requests"))!.AsArray();
        Assert.Equal("a friend of ann", Assert.Single(requests)!["note"]!.GetValue<string>());
        (await Http.PostAsync(net.Relay.Url + "/admin/grant/" + b.Identity!.DiscoveryId, null)).EnsureSuccessStatusCode();
        // The grant reaches Bob as a notice, which Net records prefixed with the client's name.
        await Net.Until(() => net.Notices.Any(n => n.StartsWith("bob: [+] The administrator of") && n.Contains("accepted your access request")));
        Assert.True(b.Servers[0].Connected);
    }

    [Fact]
    public async Task A_redirect_moves_the_client_until_it_moved_too_often()
    {
        await using var net = await Net.StartAsync();
        await using var other = await RelayServer.StartAsync(new RelayOptions { Port = 0 });
        var a = await net.ClientAsync("ann");
        var moves = new List<(string From, string To)>();
        a.ServerMoved += (f, t) => { lock (moves) moves.Add((f, t)); };

        // Asks the relay at on to send its clients to to.
        async Task Redirect(string on, string to) =>
            (await Http.PostAsJsonAsync(on + "/admin/redirect", new { servers = new[] { to }, reason = "maintenance" })).EnsureSuccessStatusCode();

        await Redirect(net.Relay.Url, other.Url);
        await Net.Until(() => moves.Count == 1);
        Assert.Equal((net.Relay.Url, other.Url), moves[0]);
        var moved = Assert.Single(a.Servers);
        // A redirect replaces the relay rather than adding one; the new relay takes priority 0.
        Assert.Equal((other.Url, 0, true), (moved.Server.Url, moved.Server.Priority, moved.Connected));

        await Redirect(other.Url, net.Relay.Url);
        await Net.Until(() => moves.Count == 2);
        await Redirect(net.Relay.Url, other.Url);
        await Net.Until(() => moves.Count == 3);
        await Redirect(other.Url, net.Relay.Url);
        // Three moves succeed; the fourth is refused with a notice and the client stays where it
        // is.
        await Net.Until(() => net.Notices.Any(n => n.Contains("moved too often today")));
        Assert.Equal(other.Url, Assert.Single(a.Servers).Server.Url);

        await net.Forget(a);
        // The move is kept in the profile, so a restarted client starts at the other relay.
        Assert.Equal(other.Url, Assert.Single((await net.ClientAsync("ann")).Servers).Server.Url);
    }

    [Fact]
    public async Task Flags_presence_and_push_go_through_the_relay()
    {
        await using var net = await Net.StartAsync();
        var (a, b) = await net.PairAsync();
        string aId = a.Identity!.DiscoveryId, bId = b.Identity!.DiscoveryId;

        // Each call returns one result per relay; with one relay there is exactly one.
        Assert.True(Assert.Single(await a.SetWaitingAsync("bob")).Ok);
        var (flags, errors) = await b.GetFlagsAsync();
        Assert.Empty(errors);
        Assert.Equal((aId, bId, "WAITING"), (Assert.Single(flags).From, flags[0].To, flags[0].State));

        Assert.True(Assert.Single(await a.SetReadyAsync("bob", 60)).Ok);
        (flags, _) = await b.GetFlagsAsync();
        Assert.Equal("READY", Assert.Single(flags).State);
        // The 60 passed to SetReadyAsync yields a NextConnectAt in the future.
        Assert.True(flags[0].NextConnectAt > DateTime.UtcNow);

        Assert.True(Assert.Single(await b.ClearFlagAsync("ann", bId)).Ok);
        Assert.Empty((await b.GetFlagsAsync()).Item1);
        // Nothing is left to clear, so the second clear reports Ok false.
        Assert.False(Assert.Single(await b.ClearFlagAsync("ann", bId)).Ok);

        Assert.True(await a.IsOnlineAsync("bob"));
        await net.Forget(b);
        // A closed client connects to nothing again, whatever still asks it to.
        Assert.False(await b.IsOnlineAsync("ann"));
        // Forget waited until the relay dropped Bob's socket, so Ann sees him offline at once.
        Assert.False(await a.IsOnlineAsync("bob"));

        await a.SetPushTokenAsync(new PushTokenInfo { Platform = "fcm", Token = "device-token-1" });
        var push = JsonNode.Parse(await Http.GetStringAsync(net.Relay.Url + "/admin/push/" + aId))!;
        Assert.Equal("device-token-1", push["token"]!.GetValue<string>());
    }
}

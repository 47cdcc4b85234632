using RelayStandIn;
using WelroRo.Client.Identity;

namespace WelroRo.Client.Tests;

/// <summary>
/// A relay stand-in on a free loopback port and the clients of one test, each with its own
/// profile folder; all of it is gone when the test ends.
/// </summary>
public sealed class Net : IAsyncDisposable
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init()
    {
        // Argon2 at its cheapest, and a quick background upkeep.
        IdentityService.Current = new IdentityService.KdfCost(8, 1);
        WelroRoClient.BackgroundTickInterval = TimeSpan.FromMilliseconds(300);
    }

    private readonly string _root = Directory.CreateTempSubdirectory("welroro-test-").FullName;
    private readonly List<WelroRoClient> _clients = [];
    public RelayServer Relay { get; private set; } = null!;
    public List<string> Notices { get; } = [];

    public static async Task<Net> StartAsync(RelayOptions? options = null)
    {
        var net = new Net();
        net.Relay = await RelayServer.StartAsync(options ?? new RelayOptions { Port = 0 });
        return net;
    }

    public async Task RestartRelayAsync(RelayOptions options)
    {
        await Relay.DisposeAsync();
        Relay = await RelayServer.StartAsync(options);
    }

    public string Dir(string name) => Path.Combine(_root, name);

    /// <summary>Three valid phrases that belong to one name.</summary>
    public static string[] Phrases(string name) =>
        [.. Enumerable.Range(1, 3).Select(i => $"{name} phrase number {i} of the test identity, long enough to pass the seventy five character check")];

    /// <summary>A client with its own identity (or the named phrases), connected to the relay.</summary>
    public async Task<WelroRoClient> ClientAsync(string name, string? phrasesOf = null, string? dir = null,
        ClientOptions? options = null, bool connect = true)
    {
        var client = new WelroRoClient(options ?? new ClientOptions { ProfileDir = dir ?? Dir(name), ServerUrl = Relay.Url });
        _clients.Add(client);
        client.Notice += n => { lock (Notices) Notices.Add(name + ": " + n); };
        var p = Phrases(phrasesOf ?? name);
        if (!client.TryLoadIdentity()) client.CreateIdentity(p[0], p[1], p[2], name);
        client.Initialize();
        if (connect) await client.ConnectAsync();
        return client;
    }

    /// <summary>Two clients made contacts through a "qr" card.</summary>
    public static async Task BefriendAsync(WelroRoClient a, WelroRoClient b)
    {
        await b.ImportCardAsync(a.ExportCard("qr"));
        await Until(() => a.FindContact(b.Identity!.DiscoveryId) is not null && b.FindContact(a.Identity!.DiscoveryId) is not null);
    }

    /// <summary>Ann and Bob, contacts of each other.</summary>
    public async Task<(WelroRoClient Ann, WelroRoClient Bob)> PairAsync()
    {
        var (a, b) = (await ClientAsync("ann"), await ClientAsync("bob"));
        await BefriendAsync(a, b);
        return (a, b);
    }

    /// <summary>Ann, and Bob and Cat who are her contacts but not each other's.</summary>
    public async Task<(WelroRoClient Ann, WelroRoClient Bob, WelroRoClient Cat)> TrioAsync()
    {
        var (a, b) = await PairAsync();
        var c = await ClientAsync("cat");
        await BefriendAsync(a, c);
        return (a, b, c);
    }

    public static Conversation With(WelroRoClient me, WelroRoClient other) => me.ContactConversation(other.Identity!.DiscoveryId);

    public static async Task Until(Func<bool> condition, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!Holds(condition))
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met in time");
            await Task.Delay(50);
        }
    }

    /// <summary>The library's lists are read here while its receive loop may change them: a read that collides counts as not yet.</summary>
    private static bool Holds(Func<bool> condition)
    {
        try { return condition(); }
        catch (InvalidOperationException) { return false; }
    }

    public async Task Forget(WelroRoClient client)
    {
        _clients.Remove(client);
        var id = client.Identity?.DiscoveryId;
        int before = Relay.Connections(id);
        await client.DisposeAsync();
        // The relay sees the socket go a moment later.
        if (id is not null && before > 0) await Until(() => Relay.Connections(id) < before);
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var c in _clients) await c.DisposeAsync();
        await Relay.DisposeAsync();
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }
}

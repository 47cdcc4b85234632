using System.Net.WebSockets;

namespace WelroRo.Client.Relay;

/// <summary>
/// The client's set of relay connections: one <see cref="RelayClient"/> per relay. Its own relays
/// are kept connected (<see cref="MaintainAsync"/>); a peer's relay that is not one of them is
/// joined when a letter has to go there. Every envelope is raised once, however many relays
/// bring it; repeats are raised as <see cref="OnDuplicate"/>.
/// </summary>
public sealed class RelayPool(string discoveryId, RegisterAuth auth) : IAsyncDisposable
{
    /// <summary>How an envelope is sealed.</summary>
    public static class Crypto
    {
        /// <summary>With a one-time code (contact exchange).</summary>
        public const int Otc = 0;
        /// <summary>To the recipient's public key, signed by the sender.</summary>
        public const int Post = 1;
        /// <summary>A sealed group post.</summary>
        public const int Group = 2;
    }

    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan GuestRetry = TimeSpan.FromSeconds(30);
    private const int SeenKept = 10_000;

    private sealed class Link(string url)
    {
        public string Url { get; } = url;
        public RelayClient? Client;
        public bool Own;
        public string? Invitation;
        public (string Name, string Note)? AccessRequest;
        public string? Refusal;
        public bool WasConnected;
        public DateTime LastAttempt = DateTime.MinValue;
        public readonly SemaphoreSlim Gate = new(1, 1);
    }

    private readonly Dictionary<string, Link> _links = [];
    private readonly HashSet<string> _seen = [];
    private readonly Queue<string> _seenOrder = new();
    private PushTokenInfo? _push;
    private bool _disposed;

    public event Action<Envelope>? OnMessage;
    public event Action<Envelope>? OnDuplicate;
    public event Action<string>? OnDisconnected;
    public event Action<string>? OnReconnected;
    public event Action<string>? OnAccessGranted;
    public event Action<string>? OnPeerOnline;
    public event Action<string, IReadOnlyList<string>, string>? OnRedirect;

    /// <summary>Tests only: incoming envelopes are dropped unseen while set.</summary>
    internal bool DropIncoming { get; set; }

    /// <summary>A relay URL in one form: trimmed, without a trailing slash, scheme and host lower-case.</summary>
    public static string Normalize(string url)
    {
        url = url.Trim().TrimEnd('/');
        return Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme is "http" or "https"
            ? $"{u.Scheme}://{u.Authority}{u.AbsolutePath.TrimEnd('/')}"
            : url;
    }

    /// <summary>The WebSocket address of a relay's http(s) URL.</summary>
    private static string WsUrl(string url) => "ws" + url[4..] + "/ws";

    public IReadOnlyList<string> OwnUrls
    {
        get { lock (_links) return _links.Values.Where(l => l.Own).Select(l => l.Url).ToList(); }
    }

    private Link? Find(string url)
    {
        lock (_links) return _links.GetValueOrDefault(Normalize(url));
    }

    private Link GetOrAdd(string url)
    {
        lock (_links)
        {
            if (!_links.TryGetValue(url, out var link))
                _links[url] = link = new Link(url);
            return link;
        }
    }

    public bool IsConnected(string url) => Find(url)?.Client?.IsConnected == true;

    /// <summary>Why the relay refused to register us, or null.</summary>
    public string? RefusalOf(string url) => Find(url)?.Refusal;

    /// <summary>"public" or "private", as the relay says of itself.</summary>
    public string? AccessOf(string url) => Find(url)?.Client?.ServerAccess;

    /// <summary>Adds one of our own relays and connects to it, with an invitation when given.</summary>
    public async Task AddOwnAsync(string url, string? invitation = null)
    {
        var link = GetOrAdd(Normalize(url));
        link.Own = true;
        if (invitation is not null) link.Invitation = invitation;
        await ConnectAsync(link);
    }

    public async Task RemoveOwnAsync(string url)
    {
        Link? link;
        lock (_links) _links.Remove(Normalize(url), out link);
        if (link?.Client is { } client)
        {
            link.Client = null;
            await client.DisposeAsync();
        }
    }

    /// <summary>Asks a closed relay to let us in: the request goes with the next registration.</summary>
    public async Task RequestAccessAsync(string url, string name, string? note)
    {
        var link = GetOrAdd(Normalize(url));
        link.AccessRequest = (name, note ?? "");
        await ConnectAsync(link);
    }

    /// <summary>A peer's relays by priority; null or none means our own.</summary>
    public IReadOnlyList<string> Candidates(List<Contacts.ServerEntry>? servers) =>
        servers is null || servers.Count == 0
            ? OwnUrls
            : servers.OrderBy(s => s.Priority).Select(s => Normalize(s.Url)).Distinct().ToList();

    /// <summary>Tries the candidates in order until one delivers the envelope.</summary>
    public async Task<PoolSendResult> SendAsync(IReadOnlyList<string> candidates, Envelope envelope)
    {
        var reachable = new List<string>();
        foreach (var url in candidates)
        {
            var client = await ClientForAsync(url);
            if (client is null) continue;
            try
            {
                using var cts = new CancellationTokenSource(RequestTimeout);
                var result = await client.SendMessageAsync(envelope, cts.Token);
                reachable.Add(url);
                if (result.Delivered)
                    return new PoolSendResult(true, true, reachable, url, result.SelfMultiDevice);
            }
            catch (Exception e) when (e is InvalidOperationException or WebSocketException or OperationCanceledException)
            {
                ClientLog.Debug("send", $"{ClientLog.Host(url)}: {e.Message}");
            }
        }
        return new PoolSendResult(false, reachable.Count > 0, reachable, "", false);
    }

    /// <summary>Sends on one relay only.</summary>
    public async Task<SendResult> SendOnAsync(string url, Envelope envelope)
    {
        var client = await ClientForAsync(Normalize(url))
            ?? throw new InvalidOperationException("Not connected to " + ClientLog.Host(url));
        using var cts = new CancellationTokenSource(RequestTimeout);
        return await client.SendMessageAsync(envelope, cts.Token);
    }

    public async Task<bool> IsOnlineAsync(IReadOnlyList<string> candidates, string id)
    {
        foreach (var url in candidates)
        {
            if (await ClientForAsync(url) is not { } client) continue;
            try
            {
                using var cts = new CancellationTokenSource(RequestTimeout);
                if (await client.IsOnlineAsync(id, cts.Token)) return true;
            }
            catch (Exception e) when (e is InvalidOperationException or WebSocketException or OperationCanceledException) { }
        }
        return false;
    }

    /// <summary>One HTTP call to each relay, with the token that relay gave us.</summary>
    public async Task<List<(string Url, HttpResponseMessage? Response, string? Error)>> HttpAsync(
        IEnumerable<string> urls, Func<HttpClient, Task<HttpResponseMessage>> call)
    {
        var results = new List<(string Url, HttpResponseMessage? Response, string? Error)>();
        foreach (var url in urls)
        {
            try
            {
                using var http = new HttpClient { BaseAddress = new Uri(url + "/"), Timeout = RequestTimeout };
                if (Find(url)?.Client?.HttpToken is { } token)
                    http.DefaultRequestHeaders.Authorization = new("Bearer", token);
                results.Add((url, await call(http), null));
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or UriFormatException)
            {
                results.Add((url, null, e.Message));
            }
        }
        return results;
    }

    /// <summary>Registers the push token with every own relay, now and on each reconnect.</summary>
    public async Task<bool> SetPushAsync(PushTokenInfo info)
    {
        _push = info;
        bool any = false;
        foreach (var url in OwnUrls)
            if (Find(url)?.Client is { } client)
            {
                client.Push = info;
                if (client.IsConnected) any |= await client.RegisterPushAsync();
            }
        return any;
    }

    /// <summary>
    /// Reconnects the relays that dropped. A relay that refused us and now lets us in raises
    /// <see cref="OnAccessGranted"/>; one that was up before raises <see cref="OnReconnected"/>.
    /// </summary>
    public async Task MaintainAsync()
    {
        List<Link> links;
        lock (_links) links = _links.Values.Where(l => l.Own || l.WasConnected).ToList();
        foreach (var link in links.Where(l => l.Client?.IsConnected != true))
        {
            bool refused = link.Refusal is not null, before = link.WasConnected;
            if (!await ConnectAsync(link)) continue;
            if (refused) OnAccessGranted?.Invoke(link.Url);
            else if (before) OnReconnected?.Invoke(link.Url);
        }
    }

    public ProvisionerInfo? FindProvisioner(string id)
    {
        List<Link> links;
        lock (_links) links = [.. _links.Values];
        return links.Select(l => l.Client?.ServerProvisioners.FirstOrDefault(p => p.Id == id.ToLowerInvariant()))
            .FirstOrDefault(p => p is not null);
    }

    public bool IsProvisioner(string id) => FindProvisioner(id) is not null;

    /// <summary>A connected client for this relay; a peer's relay is joined on first use.</summary>
    private async Task<RelayClient?> ClientForAsync(string url)
    {
        var link = Find(url);
        if (link?.Client is { IsConnected: true } client) return client;
        if (link is { Own: true } || link?.LastAttempt > DateTime.UtcNow - GuestRetry) return null;
        link ??= GetOrAdd(Normalize(url));
        return await ConnectAsync(link) ? link.Client : null;
    }

    private async Task<bool> ConnectAsync(Link link)
    {
        await link.Gate.WaitAsync();
        try
        {
            if (link.Client?.IsConnected == true) return true;
            // A disposed pool connects to nothing.
            if (_disposed) return false;
            if (link.Client is { } old)
            {
                link.Client = null;
                await old.DisposeAsync();
            }
            link.LastAttempt = DateTime.UtcNow;
            var client = new RelayClient
            {
                Auth = auth, Invitation = link.Invitation, AccessRequest = link.AccessRequest,
                Push = link.Own ? _push : null,
            };
            // An access request goes with one registration only.
            link.AccessRequest = null;
            client.OnMessage += Receive;
            client.OnPeerOnline += id => OnPeerOnline?.Invoke(id);
            client.OnRedirect += (servers, reason) => OnRedirect?.Invoke(link.Url, servers, reason);
            client.OnDisconnected += () => Dropped(link, client);
            try
            {
                using var cts = new CancellationTokenSource(RequestTimeout);
                await client.ConnectAsync(WsUrl(link.Url), discoveryId, cts.Token);
            }
            catch (Exception e)
            {
                if (e is InvalidOperationException && e.Message.StartsWith("Registration failed: ", StringComparison.Ordinal))
                    link.Refusal = e.Message["Registration failed: ".Length..];
                ClientLog.Debug("relay", $"{ClientLog.Host(link.Url)}: not connected ({e.Message})");
                await client.DisposeAsync();
                return false;
            }
            bool disposed;
            lock (link)
            {
                disposed = _disposed;
                if (!disposed)
                {
                    link.Client = client;
                    link.Refusal = null;
                    link.WasConnected = true;
                }
            }
            if (disposed) await client.DisposeAsync();
            return !disposed;
        }
        finally { link.Gate.Release(); }
    }

    private void Dropped(Link link, RelayClient client)
    {
        lock (link)
        {
            // A client that never registered, or was let go, is not this link's connection.
            if (link.Client != client) return;
        }
        OnDisconnected?.Invoke(link.Url);
    }

    private void Receive(Envelope envelope)
    {
        if (DropIncoming) return;
        // A resend keeps the letter's sender, recipient and timestamp, so it is known again
        // however it was sealed the second time.
        var key = $"{envelope.Crypto}|{envelope.From}|{envelope.To}|{envelope.Ts}";
        bool fresh;
        lock (_seen)
        {
            fresh = _seen.Add(key);
            if (fresh)
            {
                _seenOrder.Enqueue(key);
                if (_seenOrder.Count > SeenKept) _seen.Remove(_seenOrder.Dequeue());
            }
        }
        if (fresh) OnMessage?.Invoke(envelope);
        else OnDuplicate?.Invoke(envelope);
    }

    public async ValueTask DisposeAsync()
    {
        List<Link> links;
        lock (_links)
        {
            _disposed = true;
            links = [.. _links.Values];
            _links.Clear();
        }
        foreach (var link in links)
        {
            RelayClient? client;
            lock (link) (client, link.Client) = (link.Client, null);
            if (client is not null) await client.DisposeAsync();
        }
    }
}

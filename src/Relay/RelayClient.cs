using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace WelroRo.Client.Relay;

// Keeps a WebSocket open to the relay and lets callers either send an envelope or
// await a reply to a specific request. Incoming messages that carry a request id are
// routed back to whoever is waiting for them; anything else (a pushed message) goes
// to OnMessage.
public class RelayClient : IAsyncDisposable
{
    private ClientWebSocket _socket = new();
    private CancellationTokenSource _cts = new();
    private Task? _receiveLoop;
    private readonly ConcurrentDictionary<string, TaskCompletionSource<WsMessage>> _pending = new();
    private static readonly JsonSerializerOptions Json =
        new() { PropertyNameCaseInsensitive = true };

    public event Action<Envelope>? OnMessage;
    public event Action<string>? OnPeerOnline;
    public RegisterAuth? Auth { get; set; }
    public string? Invitation { get; set; }
    public (string Name, string Note)? AccessRequest { get; set; }
    public PushTokenInfo? Push { get; set; }
    // Registers this device for wake-up delivery from the next (re)connect, and for
    // the current connection right away. Re-registration replaces the previous
    // token, so this is safe to call again when the platform hands out a fresh one.
    public async Task<bool> RegisterPushAsync(CancellationToken ct = default)
    {
        var p = Push;
        if (p is null) return false;
        try
        {
            var reply = await SendRequestAsync(new WsMessage
            { Type = "push_register", Platform = p.Platform, Token = p.Token, Gateway = p.Gateway }, ct);
            ClientLog.Info("push", ClientLog.Host(_wsUrl ?? "") + ": push registration " + (reply.Ok == true ? "accepted" : "refused (" + (reply.ErrorMessage ?? "no reason") + ")"));
            return reply.Ok == true;
        }
        catch { return false; }
    }

    public async Task<bool> UnregisterPushAsync(CancellationToken ct = default)
    {
        Push = null;
        // Push is cleared first, so even with no connection the token will not be registered again
        // on the next reconnect.
        if (!_connected) return false;
        try
        {
            return (await SendRequestAsync(new WsMessage { Type = "push_unregister" }, ct)).Ok == true;
        }
        catch { return false; }
    }
    public event Action? OnDisconnected;
    public event Action<IReadOnlyList<string>, string>? OnRedirect;
    private string? _discoveryId;
    private string? _wsUrl;

    public bool IsConnected => _connected;
    // What this server itself is: "public" or "private". Sent by the server on
    // registration and whenever it changes, and null against an older server that
    // does not say. A private server is one that joined a network and does not want
    // strangers writing to it -- see it as "this server awaits a connection from a
    // user it knows" even while it is on the open internet.
    public string? ServerAccess { get; private set; }
    public IReadOnlyList<ProvisionerInfo> ServerProvisioners { get; private set; } = Array.Empty<ProvisionerInfo>();
    static IReadOnlyList<ProvisionerInfo> ValidProvisioners(List<ProvisionerInfo>? named)
    {
        if (named == null || named.Count == 0) return Array.Empty<ProvisionerInfo>();
        // A name the server cannot bind to its own keys is one its opener never
        // tried to talk to either - the wire type lets any peer set it, so this is
        // where it is kept away from the candidate chain.
        // The result can be empty if no entry passes the check, and ids are lower-cased so later
        // comparisons are case-insensitive.
        return named
            .Where(x => Groups.GroupCrypto.MemberIdMatchesKeys(new Groups.GroupMember { DiscoveryId = x.Id, Nickname = "", EncryptionPublicKey = x.EncKey, SigningPublicKey = x.SignKey }))
            .Select(x => new ProvisionerInfo { Id = x.Id.ToLowerInvariant(), EncKey = x.EncKey, SignKey = x.SignKey })
            .ToList();
    }
    public string? HttpToken { get; private set; }
    public Exception? LastError { get; private set; }
    private volatile bool _connected;

    public async Task ConnectAsync(string wsUrl, string discoveryId, CancellationToken ct = default)
    {
        _wsUrl = wsUrl;
        _discoveryId = discoveryId;
        await ConnectCoreAsync(ct);
    }

    // Opens a fresh socket when the connection has dropped. No-op if it is still up.
    public async Task<bool> TryReconnectAsync(CancellationToken ct = default)
    {
        if (_connected) return true;
        if (_wsUrl is null || _discoveryId is null) return false;
        try { await ConnectCoreAsync(ct); LastError = null; return true; }
        catch (Exception ex) { LastError = ex; return false; }
    }

    private async Task ConnectCoreAsync(CancellationToken ct)
    {
        // The previous socket, its token source and its receive loop are let go first, so a retry
        // leaves no connection open and no old loop reads the new socket.
        await DisposeAsync();
        _socket = new ClientWebSocket();
        _cts = new CancellationTokenSource();
        await _socket.ConnectAsync(new Uri(_wsUrl!), ct);
        // The receive loop has to be running before the register request goes out, or its reply
        // would never be routed to the waiting request.
        _receiveLoop = Task.Run(() => ReceiveLoopAsync(_cts.Token));

        var reg = new WsMessage { Type = "register", DiscoveryId = _discoveryId, Invitation = Invitation };
        // An access request is sent once and then cleared, so a later reconnect does not repeat
        // it.
        if (AccessRequest is (var rName, var rNote)) { reg.RequestAccess = true; reg.Name = rName; reg.Note = rNote; AccessRequest = null; }
        if (Auth is not null)
        {
            // A brand-new device proves it owns the key it is registering by signing
            // the server's challenge with that key.
            reg.EncKey = Convert.ToBase64String(Auth.EncPublicKey);
            reg.SignKey = Convert.ToBase64String(Auth.SignPublicKey);
        }
        var reply = await SendRequestAsync(reg, ct);
        // The proof is sent only when the server asks for a challenge and keys are present;
        // otherwise the first reply must already be "registered".
        if (reply.Type == "challenge" && Auth is not null && reply.Nonce is not null)
        {
            var sig = Crypto.Primitives.Ed25519Sign(Auth.SignSeed, RegisterAuth.Challenge(reply.Nonce, _discoveryId!));
            reply = await SendRequestAsync(new WsMessage { Type = "register_proof", Signature = Convert.ToBase64String(sig) }, ct);
        }
        if (reply.Type != "registered")
        {
            ClientLog.Warn("relay", ClientLog.Host(_wsUrl!) + ": registration refused (" + (reply.ErrorMessage ?? reply.Type) + ")");
            throw new InvalidOperationException("Registration failed: " + (reply.ErrorMessage ?? reply.Type));
        }
        HttpToken = reply.HttpToken;
        ServerAccess = reply.Access;
        ServerProvisioners = ValidProvisioners(reply.Provisioners);
        // Connected is set only after registration succeeds, so TryReconnectAsync keeps retrying
        // until a full register completes.
        _connected = true;
        ClientLog.Info("relay", ClientLog.Host(_wsUrl!) + ": registered as " + ClientLog.Short(_discoveryId!) + (Invitation is not null ? " (with an invitation)" : ""));
        // The push token is registered again on every (re)connect.
        if (Push is not null) _ = RegisterPushAsync();
    }

    public async Task<SendResult> SendMessageAsync(Envelope envelope, CancellationToken ct = default)
    {
        var reply = await SendRequestAsync(new WsMessage { Type = "send", Envelope = envelope }, ct);
        if (reply.Type == "error")
        { ClientLog.Warn("send", $"{ClientLog.Host(_wsUrl ?? "")}: send to {ClientLog.Short(envelope.To)} failed ({reply.ErrorMessage})"); throw new InvalidOperationException(reply.ErrorMessage ?? "send failed"); }
        ClientLog.Debug("send", $"{ClientLog.Host(_wsUrl ?? "")}: send to {ClientLog.Short(envelope.To)} delivered={reply.Delivered == true} (crypto={envelope.Crypto})");
        return new SendResult(reply.Delivered == true, reply.SelfMultiDevice == true);
    }

    public async Task<bool> IsOnlineAsync(string discoveryId, CancellationToken ct = default)
    {
        var reply = await SendRequestAsync(new WsMessage { Type = "is_online", DiscoveryId = discoveryId }, ct);
        if (reply.Type == "error") throw new InvalidOperationException(reply.ErrorMessage ?? "is_online failed");
        return reply.Online == true;
    }

    private async Task<WsMessage> SendRequestAsync(WsMessage request, CancellationToken ct)
    {
        // A request that already carries an id keeps it; otherwise a new 32-character hex id
        // matches the reply to its waiter.
        request.RequestId ??= Guid.NewGuid().ToString("N");
        var tcs = new TaskCompletionSource<WsMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is added before the send, so a reply that arrives quickly still finds it.
        _pending[request.RequestId] = tcs;
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(request, Json);
            await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, ct);
            // The token is registered only after the send; cancelling during the wait ends the
            // await, and finally removes the entry.
            using var _ = ct.Register(() => tcs.TrySetCanceled());
            return await tcs.Task;
        }
        finally
        {
            // The entry is always removed, whether the request succeeded, failed or was cancelled,
            // so no late reply can reach a finished waiter.
            _pending.TryRemove(request.RequestId, out _);
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        var buffer = new byte[8192];
        try
        {
            while (_socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                var text = await ReceiveFullTextMessageAsync(buffer, ct);
                if (text is null) break;
                WsMessage? msg;
                try { msg = JsonSerializer.Deserialize<WsMessage>(text, Json); }
                catch (JsonException) { continue; }
                if (msg is null) continue;

                if (msg.Type == "message" && msg.Envelope is not null)
                {
                    ClientLog.Debug("receive", $"{ClientLog.Host(_wsUrl ?? "")}: message from {ClientLog.Short(msg.Envelope.From)} (crypto={msg.Envelope.Crypto})"); 
                    try
                    {
                        OnMessage?.Invoke(msg.Envelope);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // A message the app could not act on (a malformed payload, a
                        // command from a stale build) must not tear down the
                        // connection. The envelope has already been acknowledged to
                        // the server, so it will not come again - but everything
                        // after it still arrives.
                        ClientLog.Info("relay", $"{ClientLog.Host(_wsUrl ?? "")}: a message from {ClientLog.Short(msg.Envelope.From)} could not be handled ({ex.GetType().Name})");
                    }
                }
                else if (msg.Type == "server_state" && msg.Access is not null)
                {
                    // Announced once on connect and again whenever an operator
                    // changes the mode, so a client learns that a server it had
                    // trusted as open has joined a network without reconnecting.
                    ServerAccess = msg.Access;
                    // A server_state that omits the list keeps the current provisioners; only a
                    // list that is present replaces them.
                    if (msg.Provisioners != null) ServerProvisioners = ValidProvisioners(msg.Provisioners);
                    ClientLog.Info("relay", ClientLog.Host(_wsUrl ?? "") + ": the server now says it is " + msg.Access);
                }
                else if (msg.Type == "server_redirect" && msg.Servers is { Count: > 0 })
                {
                    // OnRedirect moves the whole client - its connection, its
                    // contacts, its stored address - not just this session.
                    ClientLog.Info("relay", $"{ClientLog.Host(_wsUrl ?? "")}: asked to move to another server ({msg.Reason ?? "load"}, {msg.Servers.Count} suggested)"); 
                    OnRedirect?.Invoke(msg.Servers, msg.Reason ?? "load");
                }
                else if (msg.Type == "peer_online" && msg.DiscoveryId is not null)
                {
                    // Pushed when a peer comes online, so the UI can refresh contact
                    // status without polling.
                    OnPeerOnline?.Invoke(msg.DiscoveryId);
                }
                else if (msg.RequestId is not null && _pending.TryGetValue(msg.RequestId, out var tcs))
                {
                    tcs.TrySetResult(msg);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException) { }
        finally
        {
            // Logged only on the first loss, because _connected is cleared just after.
            if (_connected) ClientLog.Info("relay", ClientLog.Host(_wsUrl ?? "") + ": connection lost");
            _connected = false;
            // Pending waiters are failed before OnDisconnected, so anything awaiting a reply sees
            // an error and does not hang.
            FailAllPending();
            OnDisconnected?.Invoke();
        }
    }

    private void FailAllPending()
    {
        foreach (var (key, tcs) in _pending)
        {
            // An entry is removed only if this call completed it; one already finished is left for
            // its own finally to remove.
            if (tcs.TrySetException(new InvalidOperationException("Relay connection lost")))
                _pending.TryRemove(key, out _);
        }
    }

    private async Task<string?> ReceiveFullTextMessageAsync(byte[] buffer, CancellationToken ct)
    {
        using var stream = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
            // A close frame returns null, and the loop treats that as the end of the connection.
            if (result.MessageType == WebSocketMessageType.Close) return null;
            stream.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        // Fragments are joined before decoding, so a multi-byte character split across 8 KB chunks
        // decodes correctly.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops the receive loop from starting another read while the socket
        // closes.
        _cts.Cancel();
        try
        {
            if (_socket.State == WebSocketState.Open)
                await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
        }
        catch { /* best-effort close */ }
        if (_receiveLoop is not null)
        {
            // Disposal waits for the loop to finish, so its finally block runs before the socket
            // and token source are disposed.
            try { await _receiveLoop; } catch { /* ignore */ }
        }
        _socket.Dispose();
        _cts.Dispose();
    }
}

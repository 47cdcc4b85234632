// STAND-IN for the WelroRo relay server (the real one is another program, not part of this
// project). It does the routing work the client needs, on 127.0.0.1 only, and keeps everything
// in memory:
//  - WebSocket /ws: "register" (the id must be the SHA-256 of the two public keys) answered by a
//    "challenge" whose Ed25519 signature comes back in "register_proof"; "registered" carries an
//    HTTP token, the access mode and the provisioners the relay was started with. "send" delivers
//    the envelope live to every other connection of the recipient id; nothing is kept for an id
//    that is offline. Also "is_online", "push_register"/"push_unregister", and "peer_online" pushed
//    to everyone when an id registers.
//  - A private (closed) mode: registration needs an invitation code, or an access request that
//    the operator grants.
//  - The flags API: POST /api/flags, GET /api/flags/{id}, DELETE /api/flags/{from}/{to}.
//  - Operator endpoints under /admin: access mode, access requests and grants, invitations,
//    redirects, and the push token an id registered.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace RelayStandIn;

public sealed class RelayOptions
{
    public int Port { get; set; } = 8080;
    public bool Private { get; set; }
    public List<string> Invitations { get; } = [];
    /// <summary>Each "id,enc_key,sign_key".</summary>
    public List<string> Provisioners { get; } = [];

    public static RelayOptions Parse(string[] args)
    {
        var o = new RelayOptions();
        for (int i = 0; i < args.Length; i++)
            switch (args[i])
            {
                case "--port": o.Port = int.Parse(args[++i]); break;
                case "--private": o.Private = true; break;
                case "--invitation": o.Invitations.Add(args[++i]); break;
                case "--provisioner": o.Provisioners.Add(args[++i]); break;
                default: throw new ArgumentException("unknown option " + args[i]);
            }
        return o;
    }
}

public sealed class RelayServer : IAsyncDisposable
{
    private sealed class Conn(WebSocket ws)
    {
        public WebSocket Ws { get; } = ws;
        public readonly SemaphoreSlim SendLock = new(1, 1);
        public string? Id;
        public string? ClaimedId, Nonce;
        public byte[]? SignKey;
    }

    private sealed record Flag(string From, string To, string State, DateTime? NextConnectAt);

    private readonly WebApplication _app;
    private readonly ConcurrentDictionary<Conn, byte> _conns = new();
    private readonly ConcurrentDictionary<string, string> _tokens = new();
    private readonly ConcurrentDictionary<(string From, string To), Flag> _flags = new();
    private readonly ConcurrentDictionary<string, JsonObject> _push = new();
    private readonly ConcurrentDictionary<string, (string Name, string Note)> _requests = new();
    private readonly HashSet<string> _allowed = [];
    private readonly HashSet<string> _invitations;
    private readonly JsonArray _provisioners = [];
    private string _access;

    public string Url { get; private set; } = "";

    private RelayServer(WebApplication app, RelayOptions options)
    {
        _app = app;
        _access = options.Private ? "private" : "public";
        _invitations = [.. options.Invitations];
        foreach (var p in options.Provisioners.Select(p => p.Split(',')))
            _provisioners.Add(new JsonObject { ["id"] = p[0], ["enc_key"] = p[1], ["sign_key"] = p[2] });
    }

    /// <summary>Starts the stand-in on 127.0.0.1; port 0 takes a free one.</summary>
    public static async Task<RelayServer> StartAsync(RelayOptions options)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{options.Port}");
        var app = builder.Build();
        var server = new RelayServer(app, options);
        server.Map();
        await app.StartAsync();
        server.Url = app.Urls.First().Replace("localhost", "127.0.0.1");
        return server;
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public int Connections(string? id) => _conns.Keys.Count(c => c.Id == id);

    public async ValueTask DisposeAsync()
    {
        foreach (var c in _conns.Keys)
            try { c.Ws.Abort(); } catch (ObjectDisposedException) { }
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private void Map()
    {
        _app.UseWebSockets();
        _app.Map("/ws", async ctx =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            await ServeAsync(new Conn(await ctx.WebSockets.AcceptWebSocketAsync()));
        });

        _app.MapPost("/api/flags", async (HttpContext ctx) =>
        {
            var body = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject;
            string? from = Str(body, "from"), to = Str(body, "to"), state = Str(body, "state");
            if (from is null || to is null || state is null) return Results.BadRequest();
            if (Caller(ctx) != from) return Results.StatusCode(403);
            DateTime? next = Str(body, "nextConnectAt") is { } n ? DateTime.Parse(n, null, System.Globalization.DateTimeStyles.RoundtripKind) : null;
            _flags[(from, to)] = new Flag(from, to, state, next);
            return Results.Ok();
        });
        _app.MapGet("/api/flags/{id}", (HttpContext ctx, string id) =>
            Caller(ctx) != id ? Results.StatusCode(403)
                : Results.Text(new JsonArray([.. _flags.Values.Where(f => f.To == id).Select(f => (JsonNode)new JsonObject
                {
                    ["from"] = f.From, ["to"] = f.To, ["state"] = f.State, ["next_connect_at"] = f.NextConnectAt,
                })]).ToJsonString(), "application/json"));
        _app.MapDelete("/api/flags/{from}/{to}", (HttpContext ctx, string from, string to) =>
            Caller(ctx) is not { } who || (who != from && who != to) ? Results.StatusCode(403)
                : _flags.TryRemove((from, to), out _) ? Results.Ok() : Results.NotFound());

        // The operator's side.
        _app.MapPost("/admin/access/{mode}", async (string mode) =>
        {
            if (mode is not ("public" or "private")) return Results.BadRequest();
            _access = mode;
            await BroadcastAsync(new JsonObject { ["type"] = "server_state", ["access"] = mode, ["provisioners"] = _provisioners.DeepClone() });
            return Results.Ok();
        });
        _app.MapGet("/admin/requests", () => Results.Text(new JsonArray([.. _requests.Select(r => (JsonNode)new JsonObject
            { ["id"] = r.Key, ["name"] = r.Value.Name, ["note"] = r.Value.Note })]).ToJsonString(), "application/json"));
        _app.MapPost("/admin/grant/{id}", (string id) =>
        {
            if (!_requests.TryRemove(id, out _)) return Results.NotFound();
            lock (_allowed) _allowed.Add(id);
            return Results.Ok();
        });
        _app.MapPost("/admin/invitations/{code}", (string code) =>
        {
            lock (_invitations) _invitations.Add(code);
            return Results.Ok();
        });
        _app.MapPost("/admin/redirect", async (HttpContext ctx) =>
        {
            var body = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject;
            await BroadcastAsync(new JsonObject
            {
                ["type"] = "server_redirect", ["servers"] = body?["servers"]?.DeepClone(), ["reason"] = Str(body, "reason") ?? "load",
            });
            return Results.Ok();
        });
        _app.MapGet("/admin/push/{id}", (string id) =>
            _push.TryGetValue(id, out var p) ? Results.Text(p.ToJsonString(), "application/json") : Results.NotFound());
    }

    private static string? Str(JsonObject? o, string name) =>
        o?[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private string? Caller(HttpContext ctx) =>
        ctx.Request.Headers.Authorization.ToString() is { } h && h.StartsWith("Bearer ")
            && _tokens.TryGetValue(h["Bearer ".Length..], out var id) ? id : null;

    private async Task ServeAsync(Conn conn)
    {
        _conns[conn] = 0;
        try
        {
            while (conn.Ws.State == WebSocketState.Open)
            {
                var text = await ReceiveAsync(conn.Ws, _app.Lifetime.ApplicationStopping);
                if (text is null) break;
                JsonObject msg;
                try { msg = JsonNode.Parse(text) as JsonObject ?? throw new JsonException(); }
                catch (JsonException) { continue; }
                var reply = await HandleAsync(conn, msg);
                if (reply is null) continue;
                reply["request_id"] = Str(msg, "request_id");
                await SendAsync(conn, reply);
                if (Str(reply, "type") == "error" && conn.Id is null)
                    await conn.Ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "refused", CancellationToken.None);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        finally
        {
            _conns.TryRemove(conn, out _);
        }
    }

    private static JsonObject Error(string text) => new() { ["type"] = "error", ["error_message"] = text };

    private async Task<JsonObject?> HandleAsync(Conn conn, JsonObject msg)
    {
        var type = Str(msg, "type");
        if (conn.Id is null && type is not ("register" or "register_proof"))
            return Error("register first");
        switch (type)
        {
            case "register":
                return Register(conn, msg);
            case "register_proof":
            {
                if (conn.Nonce is null || conn.ClaimedId is null || conn.SignKey is null || Str(msg, "signature") is not { } sig)
                    return Error("no challenge pending");
                var challenge = Encoding.UTF8.GetBytes($"welroro-register-v1|{conn.Nonce}|{conn.ClaimedId}");
                var signature = Convert.FromBase64String(sig);
                if (signature.Length != 64 || !Ed25519.Verify(signature, 0, conn.SignKey, 0, challenge, 0, challenge.Length))
                    return Error("the proof does not verify");
                conn.Id = conn.ClaimedId;
                conn.Nonce = null;
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                _tokens[token] = conn.Id;
                await BroadcastAsync(new JsonObject { ["type"] = "peer_online", ["discovery_id"] = conn.Id }, except: conn.Id);
                return new JsonObject
                {
                    ["type"] = "registered", ["http_token"] = token, ["access"] = _access,
                    ["provisioners"] = _provisioners.DeepClone(),
                };
            }
            case "send":
            {
                var envelope = msg["envelope"] as JsonObject;
                if (Str(envelope, "from") != conn.Id || Str(envelope, "to") is not { } to)
                    return Error("an envelope must come from the registered id");
                bool delivered = false;
                foreach (var c in _conns.Keys.Where(c => c != conn && c.Id == to))
                {
                    try
                    {
                        await SendAsync(c, new JsonObject { ["type"] = "message", ["envelope"] = envelope!.DeepClone() });
                        delivered = true;
                    }
                    catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { }
                }
                return new JsonObject
                {
                    ["type"] = "send_result", ["delivered"] = delivered,
                    ["self_multi_device"] = _conns.Keys.Any(c => c != conn && c.Id == conn.Id),
                };
            }
            case "is_online":
                return new JsonObject { ["type"] = "online", ["online"] = Connections(Str(msg, "discovery_id")) > 0 };
            case "push_register":
                _push[conn.Id!] = new JsonObject
                    { ["platform"] = Str(msg, "platform"), ["token"] = Str(msg, "token"), ["gateway"] = Str(msg, "gateway") };
                return new JsonObject { ["type"] = "push_result", ["ok"] = true };
            case "push_unregister":
                return new JsonObject { ["type"] = "push_result", ["ok"] = _push.TryRemove(conn.Id!, out _) };
            default:
                return Error("unknown request " + type);
        }
    }

    private JsonObject Register(Conn conn, JsonObject msg)
    {
        if (Str(msg, "discovery_id") is not { } id || Str(msg, "enc_key") is not { } enc || Str(msg, "sign_key") is not { } sign)
            return Error("register needs an id and its keys");
        byte[] encKey = Convert.FromBase64String(enc), signKey = Convert.FromBase64String(sign);
        if (encKey.Length != 32 || signKey.Length != 32
            || Convert.ToHexString(SHA256.HashData([.. encKey, .. signKey])).ToLowerInvariant() != id)
            return Error("the id does not match the keys");
        if (_access == "private")
        {
            lock (_allowed)
                if (!_allowed.Contains(id))
                {
                    var code = Str(msg, "invitation");
                    lock (_invitations)
                        if (code is not null && _invitations.Remove(code)) _allowed.Add(id);
                    if (!_allowed.Contains(id))
                    {
                        if (msg["request_access"] is JsonValue v && v.TryGetValue<bool>(out var asked) && asked)
                        {
                            _requests[id] = (Str(msg, "name") ?? "", Str(msg, "note") ?? "");
                            return Error("access requested: waiting for the operator");
                        }
                        return Error("this relay is private: an invitation is needed");
                    }
                }
        }
        conn.ClaimedId = id;
        conn.SignKey = signKey;
        conn.Nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
        return new JsonObject { ["type"] = "challenge", ["nonce"] = conn.Nonce };
    }

    private async Task BroadcastAsync(JsonObject msg, string? except = null)
    {
        foreach (var c in _conns.Keys.Where(c => c.Id is not null && c.Id != except))
        {
            try { await SendAsync(c, (JsonObject)msg.DeepClone()); }
            catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { }
        }
    }

    private static async Task SendAsync(Conn conn, JsonObject msg)
    {
        var bytes = Encoding.UTF8.GetBytes(msg.ToJsonString());
        await conn.SendLock.WaitAsync();
        try { await conn.Ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { conn.SendLock.Release(); }
    }

    private static async Task<string?> ReceiveAsync(WebSocket ws, CancellationToken stopping)
    {
        var buffer = new byte[16384];
        using var stream = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await ws.ReceiveAsync(buffer, stopping);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            stream.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return Encoding.UTF8.GetString(stream.ToArray());
    }
}

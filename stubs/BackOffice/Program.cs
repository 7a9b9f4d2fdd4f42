// Stand-in for the shop's back office, for a test machine: plays shared/backoffice.md in memory
// (pairing codes, tokens, channel signatures, the Pusher-style live channel, heartbeats, printer
// lists and job files). Two calls under /test are for the person testing: push a print job to a
// setup, and ask a setup for its printers.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

WebApplication app = WebApplication.Create(args);
app.UseWebSockets();

string appKey = Hex(10), appSecret = Hex(20);
string pairingCode = NewPairingCode();
int lastSetup = 0, lastJob = 0;
object pairing = new();
ConcurrentDictionary<int, Client> clients = new();
ConcurrentDictionary<string, Client> tokens = new();
ConcurrentDictionary<int, Job> jobs = new();
ConcurrentDictionary<string, Connection> connections = new();

static string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

string NewPairingCode()
{
    string code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
    Console.WriteLine($"Pairing code: {code}");
    return code;
}

string Sign(string socketId, string channel) => appKey + ":" + Convert.ToHexString(
    HMACSHA256.HashData(Encoding.UTF8.GetBytes(appSecret), Encoding.UTF8.GetBytes(socketId + ":" + channel))).ToLowerInvariant();

async Task<int> Publish(string channel, string @event, object data)
{
    List<Connection> subscribed = connections.Values.Where(connection => connection.Channel == channel).ToList();
    foreach (Connection connection in subscribed)
        await connection.Send(@event, channel, data);
    return subscribed.Count;
}

RouteGroupBuilder api = app.MapGroup("/api/printing");

api.MapPost("/auth-code", (CodeRequest body, HttpRequest request) =>
{
    lock (pairing)
    {
        if (body.code != pairingCode) return Results.StatusCode(403);
        pairingCode = NewPairingCode();
        int id = ++lastSetup;
        Client client = new(1000 + id, Hex(20), $"private-printing.{1000 + id}");
        clients[client.Id] = client;
        Console.WriteLine($"Paired setup {id}: client_id {client.Id}, channel {client.Channel}");
        return Results.Json(new
        {
            id,
            client_id = client.Id,
            name = $"Sklep testowy {id}",
            description = "Stand-in back office",
            client_secret = client.Secret,
            ws_uri = $"{(request.IsHttps ? "wss" : "ws")}://{request.Host}/app/{appKey}?protocol=7",
            ws_channel = client.Channel,
            api_uri = $"{request.Scheme}://{request.Host}/api/printing",
        });
    }
});

api.MapPost("/oauth/token", (TokenRequest body) =>
{
    if (body.grant_type != "client_credentials" || !clients.TryGetValue(body.client_id, out Client? client) || client.Secret != body.client_secret)
        return Results.StatusCode(401);
    string token = Hex(24);
    tokens[token] = client;
    // The token is kept for the whole run; expires_in is only reported and never checked here.
    return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600 });
});

// Every call after the token: the Bearer token names the client.
RouteGroupBuilder authorized = api.MapGroup("").AddEndpointFilter(async (context, next) =>
{
    string header = context.HttpContext.Request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ") || !tokens.TryGetValue(header["Bearer ".Length..], out Client? client))
        return Results.StatusCode(401);
    context.HttpContext.Items[typeof(Client)] = client;
    return await next(context);
});
static Client Caller(HttpContext context) => (Client)context.Items[typeof(Client)]!;

authorized.MapPost("/broadcasting/auth", (ChannelRequest body, HttpContext context) =>
    body.channel_name != Caller(context).Channel
        ? Results.StatusCode(403)
        : Results.Json(new { auth = Sign(body.socket_id, body.channel_name) }));

authorized.MapPost("/heartbeat", (HttpContext context) =>
{
    Console.WriteLine($"Heartbeat from client {Caller(context).Id}");
    return Results.NoContent();
});

authorized.MapPost("/printers", (List<PrinterReport> printers, HttpContext context) =>
{
    Console.WriteLine($"Printers of client {Caller(context).Id}: {string.Join(", ", printers.Select(printer => $"{printer.name} ({printer.device_id})"))}");
    return Results.NoContent();
});

authorized.MapGet("/jobs/{id:int}/file", (int id, HttpContext context) =>
    jobs.TryGetValue(id, out Job? job) && job.ClientId == Caller(context).Id
        ? Results.File(job.Pdf, "application/pdf")
        : Results.NotFound());

// The Pusher-style live channel.
app.Map("/app/{key}", async (string key, HttpContext context) =>
{
    if (key != appKey || !context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = 404;
        return;
    }

    using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
    Connection connection = new($"{RandomNumberGenerator.GetInt32(1_000_000_000)}.{RandomNumberGenerator.GetInt32(1_000_000_000)}", socket);
    connections[connection.SocketId] = connection;
    try
    {
        await connection.Send("pusher:connection_established", null, new { socket_id = connection.SocketId, activity_timeout = 120 });
        while (await connection.Receive() is string text)
        {
            JsonNode? message = JsonNode.Parse(text);
            // Only pusher:subscribe is answered. A pusher:ping gets no pusher:pong here, unlike
            // the Pusher protocol, and pusher:unsubscribe is ignored.
            if ((string?)message?["event"] != "pusher:subscribe") continue;

            string? channel = (string?)message["data"]?["channel"];
            if (channel is not null && (string?)message["data"]?["auth"] == Sign(connection.SocketId, channel))
            {
                // A connection holds one channel, so a second successful subscribe replaces the
                // first, whereas Pusher keeps every channel a connection subscribes to.
                connection.Channel = channel;
                Console.WriteLine($"Socket {connection.SocketId} subscribed to {channel}");
                await connection.Send("pusher_internal:subscription_succeeded", channel, new { });
            }
            else
            {
                await connection.Send("pusher:subscription_error", channel, new { type = "AuthError", error = "Invalid signature", status = 401 });
            }
        }
    }
    catch (Exception ex) when (ex is WebSocketException or JsonException)
    {
        Console.WriteLine($"Socket {connection.SocketId} dropped: {ex.Message}");
    }
    finally
    {
        connections.TryRemove(connection.SocketId, out _);
    }
});

// For the person testing: the request body is the PDF, stored and sent as a print event.
app.MapPost("/test/clients/{clientId:int}/print", async (int clientId, string printer, HttpRequest request) =>
{
    if (!clients.TryGetValue(clientId, out Client? client)) return Results.NotFound();
    using MemoryStream pdf = new();
    await request.Body.CopyToAsync(pdf);
    int id = Interlocked.Increment(ref lastJob);
    jobs[id] = new Job(clientId, pdf.ToArray());
    int sockets = await Publish(client.Channel, "print", new { id, name = $"job-{id}.pdf", printer });
    return Results.Json(new { id, sockets });
});

app.MapPost("/test/clients/{clientId:int}/printers", async (int clientId) =>
    clients.TryGetValue(clientId, out Client? client)
        ? Results.Json(new { sockets = await Publish(client.Channel, "printers", new { }) })
        : Results.NotFound());

app.Run();

record Client(int Id, string Secret, string Channel);
record Job(int ClientId, byte[] Pdf);
record CodeRequest(string? code);
record TokenRequest(string? grant_type, int client_id, string? client_secret);
record ChannelRequest(string socket_id, string channel_name);
record PrinterReport(string name, string device_id);

class Connection(string socketId, WebSocket socket)
{
    private readonly SemaphoreSlim sending = new(1, 1);
    public string SocketId => socketId;
    public string? Channel { get; set; }

    // From the server, data is always JSON text held in a string.
    public async Task Send(string @event, string? channel, object data)
    {
        byte[] message = JsonSerializer.SerializeToUtf8Bytes(new { @event, channel, data = JsonSerializer.Serialize(data) });
        await sending.WaitAsync();
        try { await socket.SendAsync(message, WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { sending.Release(); }
    }

    // One whole text message, or null once the client closes.
    public async Task<string?> Receive()
    {
        byte[] buffer = new byte[4096];
        using MemoryStream text = new();
        while (true)
        {
            WebSocketReceiveResult result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                return null;
            }
            text.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) return Encoding.UTF8.GetString(text.ToArray());
        }
    }
}

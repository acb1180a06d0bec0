/*
 * Stand-in for the support service, which is not part of this source: the support server, the
 * update server and the error-report receiver, in one small program for loopback runs. It speaks
 * the client's own wire (App): the support channel, where a technician's part is typed on
 * this console; the signed update manifest and installer; the error-report receiver; the files
 * it sends. Start it with --urls http://127.0.0.1:PORT, and for updates with
 * --installer FILE --version X.Y.Z [--product NAME].
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Admin;
using App.Channel;
using App.Events;
using App.Resources;
using App.Updates;
using Operations;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();

string product = app.Configuration["product"] ?? "SelveVik";
string org = app.Configuration["org"] ?? "SelveVik Support";
string? installer = app.Configuration["installer"];
UpdateManifest? manifest = null;
if (installer is not null)
{
    using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    byte[] bytes = File.ReadAllBytes(installer);
    manifest = UpdateManifest.Sign(key, product, app.Configuration["version"] ?? "1.0.0", Convert.ToHexString(SHA256.HashData(bytes)), bytes.Length);
    Console.WriteLine($"update: {product} {manifest.Version}, {manifest.Size} bytes, sha256 {manifest.Sha256}");
    Console.WriteLine("update signing key (build the client with -p:UpdateSigningKey=...): " + Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
}

var clients = new ConcurrentDictionary<string, Client>();
var files = new ConcurrentDictionary<int, string>();
var refused = new ConcurrentDictionary<string, bool>();
Client? current = null;
int counter = 0;

// The update server: the manifest, and the installer at the address the manifest's package names.
app.MapGet(StringTable.GetCachedString1899(), (HttpContext context) =>
{
    if (manifest is null || context.Request.Query["product"] != product) return Results.NotFound();
    if (context.Request.QueryString.Value == "?product=" + product + StringTable.GetCachedString1908())
        return Results.File(Path.GetFullPath(installer!), "application/octet-stream");
    return Results.Text(JsonHelper.ToJsonOf(manifest), "application/json");
});

// The error-report receiver.
app.MapPost(StringTable.GetCachedString1892(), async (HttpContext context) =>
{
    if (!context.Request.Headers.TryGetValue(StringTable.GetCachedString1893(), out var key)) return Results.Unauthorized();
    using var reader = new StreamReader(context.Request.Body);
    Console.WriteLine($"report (key {key}): {await reader.ReadToEndAsync()}");
    return Results.Ok();
});

// The files the technician sends, by transfer id.
app.MapGet(SocketChannel.FilesPath + "{id:int}", (int id) =>
    files.TryGetValue(id, out var path) ? Results.File(path, "application/octet-stream", Path.GetFileName(path)) : Results.NotFound());

// The support channel: a check-in, then every message printed and answered where the server answers.
app.Map(SocketChannel.ChannelPath, async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest) return Results.BadRequest();
    using var channel = new SocketChannel(await context.WebSockets.AcceptWebSocketAsync());
    Client? client = null;
    while (await channel.ReceiveAsync(context.RequestAborted) is { } message)
    {
        Console.WriteLine($"<- {client?.Code ?? "new"}: {JsonHelper.ToJson(message)}");
        switch (message)
        {
            case ClientSession session when client is null:
                if (session.Token.Length == 0 || refused.ContainsKey(session.Token))
                {
                    await channel.SendAsync(new EmptyMessage2(), default);
                    Console.WriteLine("   check-in refused");
                    continue;
                }
                string code;
                do code = RandomNumberGenerator.GetInt32(100_000, 1_000_000).ToString();
                while (!clients.TryAdd(code, client = new Client(channel, code, session.Token)));
                current = client;
                await channel.SendAsync(new ClientCredentials(Guid.NewGuid().ToString("N"), code, org), default);
                Console.WriteLine($"   checked in as {code}; typed lines now go to this client");
                break;
            case SessionAcceptance answer when client is not null && answer.SessionId == client.SessionId:
                Console.WriteLine(answer.Accept ? "   accepted: type 'start'" : "   declined");
                if (!answer.Accept) client.SessionId = null;
                break;
            case TextMessage2 end when client?.Live == true:
                client.Live = false;
                client.SessionId = null;
                await channel.SendAsync(new TextMessage2("The session was ended: " + end.Text), default);
                break;
        }
    }
    if (client is not null)
    {
        clients.TryRemove(client.Code, out _);
        Console.WriteLine($"   {client.Code} left");
    }
    return Results.Empty;
});

app.Start();
Console.WriteLine("listening on " + string.Join(", ", app.Urls));
Console.WriteLine("technician: request NAME | start | chat TEXT | end [TEXT] | control | script NAME SHELL TEXT | adminscript NAME SHELL TEXT | file PATH | notice TEXT | revoke");
while (Console.ReadLine() is { } line)
{
    string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    string rest = words.Length > 1 ? words[1] : "";
    Client? to = current;
    if (to is null || !to.Channel.IsOpen)
    {
        Console.WriteLine("   no client is checked in");
        continue;
    }
    ProtocolMessage? send = null;
    switch (words[0])
    {
        case "request":
            to.SessionId = "s" + Interlocked.Increment(ref counter);
            send = new SessionRequest(to.SessionId, rest.Length > 0 ? rest : "Technician", org);
            break;
        case "start" when to.SessionId is not null:
            to.Live = true;
            send = new SessionAcceptance(to.SessionId, true);
            break;
        case "chat":
            send = new AddressedMessage("Technician", rest);
            break;
        case "end":
            to.Live = false;
            to.SessionId = null;
            send = new TextMessage2(rest.Length > 0 ? rest : "The technician ended the session.");
            break;
        case "notice":
            send = new TextMessage2(rest);
            break;
        case "control":
            send = new ControlState(true);
            break;
        case "script" or "adminscript" when rest.Split(' ', 3) is [var name, var shell, var text]:
            int run = Interlocked.Increment(ref counter);
            send = new ScriptRunRequest("r" + run, "", name, shell, text, words[0] == "adminscript", 60);
            break;
        case "file" when File.Exists(rest):
            int id = Interlocked.Increment(ref counter);
            files[id] = Path.GetFullPath(rest);
            send = new FileTransferInfo(id, Path.GetFileName(rest), new FileInfo(rest).Length);
            break;
        case "revoke":
            refused[to.Token] = true;
            send = new EmptyMessage2();
            break;
    }
    if (send is null)
    {
        Console.WriteLine("   not understood: " + line);
        continue;
    }
    await to.Channel.SendAsync(send, default);
    Console.WriteLine($"-> {to.Code}: {JsonHelper.ToJson(send)}");
}
await app.WaitForShutdownAsync();

/// <summary>A checked-in client and its session, if one is asked for or live.</summary>
sealed class Client(SocketChannel channel, string code, string token)
{
    public SocketChannel Channel { get; } = channel;
    public string Code { get; } = code;
    public string Token { get; } = token;
    public string? SessionId { get; set; }
    public bool Live { get; set; }
}

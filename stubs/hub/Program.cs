// A stand-in for the Waypoint hub server, so the launcher can be run and tested on this machine.
// It answers exactly the calls the launcher makes (sessions, status, the games list, launch tokens,
// archives, the update feed and the live WebSocket at /v1/live) from the data in hub.json, keeps its
// state in memory, and listens on the data's game port for the game stand-in in stubs/game.
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

HubServer.Build(args).Run();

public static class HubServer
{
    /// <summary>`--urls` says where it listens and `--data` names the data file (hub.json beside it by default).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var hub = new Hub(Path.GetFullPath(builder.Configuration["data"]
            ?? Path.Combine(builder.Environment.ContentRootPath, "hub.json")));
        var app = builder.Build();
        app.UseWebSockets();
        hub.Map(app);
        app.Lifetime.ApplicationStarted.Register(hub.ListenForGames);
        app.Lifetime.ApplicationStopping.Register(hub.Stop);
        return app;
    }
}

public sealed class HubData
{
    public int GamePort { get; set; }
    public List<AccountEntry> Accounts { get; set; } = [];
    public List<GameEntry> Games { get; set; } = [];
    public UpdateEntry? Update { get; set; }
}

public sealed class AccountEntry
{
    public string Name { get; set; } = "";
    public string Password { get; set; } = "";
    public List<string> Games { get; set; } = [];
    public Dictionary<string, List<string>> Characters { get; set; } = [];
}

public sealed class GameEntry
{
    public string Game { get; set; } = "";
    public string Version { get; set; } = "";
    public string Folder { get; set; } = "";
    public string Root { get; set; } = "";
    public string Executable { get; set; } = "";
    public string GameAddress { get; set; } = "";
}

public sealed class UpdateEntry
{
    public string Version { get; set; } = "";
    public string File { get; set; } = "";
    public string Notes { get; set; } = "";
}

public sealed record Credentials(string Account, string Password);

public sealed class Hub(string dataPath)
{
    private const int WrongPasswordsBeforeWait = 3;
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string _folder = Path.GetDirectoryName(dataPath)!;
    private readonly HubData _start = Load(dataPath);
    private readonly object _gate = new();
    private readonly Dictionary<string, string> _sessions = [];
    private readonly Dictionary<string, (int Count, DateTime Until)> _failures = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (string Account, DateTime Expires)> _launchTokens = [];
    private readonly Dictionary<string, string> _inGame = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Client> _clients = [];
    private readonly List<object> _history = [];
    private readonly Dictionary<string, Dictionary<string, string>> _relations = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Direct> _directs = [];
    private readonly Dictionary<(string To, string From), int> _unread = [];
    private readonly Dictionary<string, byte[]> _archives = [];
    private TcpListener? _games;

    private sealed class Client(string account, WebSocket socket, string speakingAs)
    {
        public string Account { get; } = account;
        public WebSocket Socket { get; } = socket;
        public string SpeakingAs { get; set; } = speakingAs;
        public SemaphoreSlim Sending { get; } = new(1, 1);
    }

    private sealed record Direct(long Id, string From, string To, string Text, DateTime At);

    private static HubData Load(string path)
        => JsonSerializer.Deserialize<HubData>(File.ReadAllText(path), Json) ?? new HubData();

    /// <summary>Games and the update are read afresh, so editing the file publishes a new build.</summary>
    private HubData Data => Load(dataPath);

    private AccountEntry? Find(string name)
        => _start.Accounts.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    private string? AccountOf(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        lock (_gate)
        {
            return header.StartsWith("Bearer ", StringComparison.Ordinal)
                   && _sessions.TryGetValue(header["Bearer ".Length..], out var account) ? account : null;
        }
    }

    public void Map(WebApplication app)
    {
        app.MapPost("/v1/session", (Credentials credentials, HttpResponse response) =>
        {
            lock (_gate)
            {
                var now = DateTime.UtcNow;
                if (_failures.TryGetValue(credentials.Account, out var failed) && failed.Until > now)
                {
                    response.Headers.RetryAfter = ((int)Math.Ceiling((failed.Until - now).TotalSeconds)).ToString();
                    return Results.StatusCode(StatusCodes.Status429TooManyRequests);
                }
                var account = Find(credentials.Account);
                if (account is null || account.Password != credentials.Password)
                {
                    var count = failed.Count + 1;
                    _failures[credentials.Account] = (count, count >= WrongPasswordsBeforeWait ? now + Wait : DateTime.MinValue);
                    return Results.Unauthorized();
                }
                _failures.Remove(credentials.Account);
                var token = NewToken();
                _sessions[token] = account.Name;
                return Results.Ok(new { sessionToken = token, account = account.Name });
            }
        });

        app.MapGet("/v1/me", (HttpRequest request)
            => AccountOf(request) is { } account ? Results.Ok(new { account }) : Results.Unauthorized());

        app.MapPost("/v1/session/end", (HttpRequest request) =>
        {
            if (AccountOf(request) is null) return Results.Unauthorized();
            lock (_gate) _sessions.Remove(request.Headers.Authorization.ToString()["Bearer ".Length..]);
            return Results.Ok();
        });

        app.MapGet("/v1/status", () =>
        {
            var games = Data.Games;
            lock (_gate)
            {
                return Results.Ok(new
                {
                    online = true,
                    players = Online().Count,
                    games = games.ToDictionary(g => g.Game, g => _inGame.Values.Count(v => v == g.Game)),
                });
            }
        });

        app.MapGet("/v1/games", (HttpRequest request) =>
        {
            if (AccountOf(request) is not { } account) return Results.Unauthorized();
            return Results.Ok(Playable(account).Select(g =>
            {
                var archive = ArchiveOf(g);
                return new
                {
                    game = g.Game, version = g.Version, sha256 = Sha256(archive), size = archive.LongLength,
                    root = g.Root, executable = g.Executable, gameAddress = g.GameAddress,
                };
            }).ToList());
        });

        app.MapPost("/v1/launch-token", (HttpRequest request) =>
        {
            if (AccountOf(request) is not { } account) return Results.Unauthorized();
            var token = NewToken();
            lock (_gate) _launchTokens[token] = (account, DateTime.UtcNow.AddMinutes(2));
            return Results.Ok(new { token, expiresInSeconds = 120, account });
        });

        app.MapGet("/v1/games/{game}/archive", (string game, HttpRequest request) =>
        {
            if (AccountOf(request) is not { } account) return Results.Unauthorized();
            var entry = Playable(account).FirstOrDefault(g => g.Game == game);
            return entry is null ? Results.NotFound() : Results.File(ArchiveOf(entry), "application/zip");
        });

        app.MapGet("/feed.json", () =>
        {
            if (Data.Update is not { } update) return Results.NotFound();
            var file = Path.Combine(_folder, update.File);
            var bytes = File.ReadAllBytes(file);
            return Results.Ok(new
            {
                version = update.Version, sha256 = Sha256(bytes), size = bytes.LongLength,
                url = "downloads/" + Path.GetFileName(file), notes = update.Notes,
                released = File.GetLastWriteTimeUtc(file),
            });
        });

        app.MapGet("/downloads/{name}", (string name) =>
            Data.Update is { } update && Path.GetFileName(update.File) == name
                ? Results.File(File.ReadAllBytes(Path.Combine(_folder, update.File)), "application/octet-stream")
                : Results.NotFound());

        app.Map("/v1/live", Live);
    }

    private List<GameEntry> Playable(string account)
    {
        var allowed = Find(account)?.Games ?? [];
        return Data.Games.Where(g => allowed.Contains(g.Game)).ToList();
    }

    private static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>The game's folder as a zip, under its root when it names one; made once for each version.</summary>
    private byte[] ArchiveOf(GameEntry game)
    {
        var folder = Path.GetFullPath(Path.Combine(_folder, game.Folder));
        var key = string.Join('|', game.Game, game.Version, folder, game.Root);
        lock (_gate)
        {
            if (_archives.TryGetValue(key, out var cached)) return cached;
            using var buffer = new MemoryStream();
            using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
            {
                var prefix = game.Root.Length > 0 ? game.Root.TrimEnd('/') + "/" : "";
                foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order())
                {
                    zip.CreateEntryFromFile(file, prefix + Path.GetRelativePath(folder, file).Replace('\\', '/'));
                }
            }
            return _archives[key] = buffer.ToArray();
        }
    }

    // --- who is here ------------------------------------------------------------------------

    /// <summary>Accounts with a live connection or in a game. Called under the gate.</summary>
    private HashSet<string> Online()
    {
        var online = new HashSet<string>(_clients.Select(c => c.Account), StringComparer.OrdinalIgnoreCase);
        online.UnionWith(_inGame.Keys);
        return online;
    }

    private List<object> CharactersOf(string account)
        => (Find(account)?.Characters ?? []).SelectMany(p => p.Value.Select(name => (object)new { game = p.Key, name })).ToList();

    private IEnumerable<string> NamesOf(string account)
        => Find(account)?.Characters.Values.SelectMany(names => names) ?? [];

    private object PlayersFrame(Client client, List<GameEntry> games)
    {
        lock (_gate)
        {
            var online = Online();
            var groups = games.Select(g => new
            {
                game = g.Game,
                players = online
                    .Where(a => Find(a)?.Characters.GetValueOrDefault(g.Game) is { Count: > 0 })
                    .Select(a => new
                    {
                        name = Find(a)!.Characters[g.Game][0],
                        inGame = _inGame.GetValueOrDefault(a) == g.Game,
                        location = _inGame.GetValueOrDefault(a) ?? "Waypoint",
                    }).ToList(),
            }).ToList();
            return new
            {
                type = "players", groups, online = online.Count, inGame = _inGame.Count,
                youInGame = _inGame.ContainsKey(client.Account), youSpeakAs = client.SpeakingAs,
                yourCharacters = CharactersOf(client.Account),
            };
        }
    }

    private object FriendsFrame(string account)
    {
        lock (_gate)
        {
            var online = Online();
            var friends = _relations.GetValueOrDefault(account)?.Select(r => new
            {
                name = r.Key, state = r.Value, online = online.Contains(r.Key), inGame = _inGame.ContainsKey(r.Key),
                location = _inGame.GetValueOrDefault(r.Key) ?? "", unread = _unread.GetValueOrDefault((account, r.Key)),
            }).ToList();
            return new { type = "friends", friends = friends ?? [] };
        }
    }

    /// <summary>Everyone hears again who is online and in game, and where their friends are.</summary>
    private async Task PresenceChangedAsync()
    {
        var games = Data.Games;
        foreach (var client in Snapshot())
        {
            await SendAsync(client, PlayersFrame(client, games));
            await SendAsync(client, FriendsFrame(client.Account));
        }
    }

    private List<Client> Snapshot(string? account = null)
    {
        lock (_gate)
        {
            return _clients.Where(c => account is null || string.Equals(c.Account, account, StringComparison.OrdinalIgnoreCase)).ToList();
        }
    }

    private async Task SendToAccountAsync(string account, object frame)
    {
        foreach (var client in Snapshot(account)) await SendAsync(client, frame);
    }

    /// <summary>One frame is one whole WebSocket message.</summary>
    private static async Task SendAsync(Client client, object frame)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(frame, Json);
        await client.Sending.WaitAsync();
        try
        {
            await client.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or OperationCanceledException)
        {
            // Gone; its receive loop removes it.
        }
        finally
        {
            client.Sending.Release();
        }
    }

    private static Task NoticeAsync(Client client, string text)
        => SendAsync(client, new { type = "notice", chat = new { sender = "Waypoint", text, game = "" } });

    // --- the live connection ----------------------------------------------------------------

    private async Task Live(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        if (AccountOf(context.Request) is not { } account)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }

        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var first = NamesOf(account).FirstOrDefault() ?? "";
        var client = new Client(account, socket, first);
        List<object> history;
        lock (_gate)
        {
            _clients.Add(client);
            history = [.. _history];
        }
        await SendAsync(client, new { type = "history", history });
        await PresenceChangedAsync();

        try
        {
            var buffer = new byte[16 * 1024];
            using var message = new MemoryStream();
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, context.RequestAborted);
                if (result.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                var text = Encoding.UTF8.GetString(message.ToArray());
                message.SetLength(0);
                await HandleAsync(client, text);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
            // The launcher went away.
        }
        finally
        {
            lock (_gate) _clients.Remove(client);
            await PresenceChangedAsync();
        }
    }

    private async Task HandleAsync(Client client, string text)
    {
        JsonElement frame;
        try
        {
            frame = JsonDocument.Parse(text).RootElement;
        }
        catch (JsonException)
        {
            return;
        }
        string Field(string name) => frame.TryGetProperty(name, out var value) ? value.GetString() ?? "" : "";
        var me = client.Account;
        var other = Find(Field("account"))?.Name;

        switch (Field("type"))
        {
            case "identity":
                var chosen = NamesOf(me).FirstOrDefault(n => string.Equals(n, Field("name"), StringComparison.OrdinalIgnoreCase));
                if (chosen is null)
                {
                    await NoticeAsync(client, $"You have no character named {Field("name")}.");
                    return;
                }
                client.SpeakingAs = chosen;
                await SendAsync(client, PlayersFrame(client, Data.Games));
                return;

            case "say":
                bool inGame;
                lock (_gate) inGame = _inGame.ContainsKey(me);
                if (inGame || client.SpeakingAs.Length == 0)
                {
                    await NoticeAsync(client, inGame
                        ? "Waypoint chat is closed while you are in a game."
                        : "Create a character in a game to chat here.");
                    return;
                }
                var line = new { sender = client.SpeakingAs, text = Field("text"), game = "" };
                lock (_gate)
                {
                    _history.Add(line);
                    if (_history.Count > 50) _history.RemoveAt(0);
                }
                foreach (var each in Snapshot()) await SendAsync(each, new { type = "chat", chat = line });
                return;
        }

        if (other is null)
        {
            await NoticeAsync(client, $"There is no account named {Field("account")}.");
            return;
        }

        switch (Field("type"))
        {
            case "friend-add" when !string.Equals(other, me, StringComparison.OrdinalIgnoreCase):
                lock (_gate)
                {
                    if (Relation(me, other) is null)
                    {
                        Relate(me, other, "outgoing");
                        Relate(other, me, "incoming");
                    }
                }
                break;
            case "friend-accept":
                lock (_gate)
                {
                    if (Relation(me, other) == "incoming")
                    {
                        Relate(me, other, "friend");
                        Relate(other, me, "friend");
                    }
                }
                break;
            case "friend-decline" or "friend-remove":
                lock (_gate)
                {
                    if (Field("type") == "friend-remove" || Relation(me, other) == "incoming")
                    {
                        _relations.GetValueOrDefault(me)?.Remove(other);
                        _relations.GetValueOrDefault(other)?.Remove(me);
                    }
                }
                break;
            case "dm":
                Direct direct;
                lock (_gate)
                {
                    direct = new Direct(_directs.Count + 1, me, other, Field("text"), DateTime.UtcNow);
                    _directs.Add(direct);
                    _unread[(other, me)] = _unread.GetValueOrDefault((other, me)) + 1;
                }
                await SendToAccountAsync(me, new { type = "dm", dm = Line(direct, me) });
                await SendToAccountAsync(other, new { type = "dm", dm = Line(direct, other) });
                await SendToAccountAsync(other, FriendsFrame(other));
                return;
            case "dm-history":
                List<object> lines;
                lock (_gate)
                {
                    lines = _directs.Where(d => Between(d, me, other)).Select(d => Line(d, me)).ToList();
                }
                await SendAsync(client, new { type = "dm-history", with = other, dmHistory = lines });
                return;
            case "dm-read":
                lock (_gate) _unread.Remove((me, other));
                await SendToAccountAsync(me, FriendsFrame(me));
                return;
            default:
                return;
        }

        await SendToAccountAsync(me, FriendsFrame(me));
        await SendToAccountAsync(other, FriendsFrame(other));
    }

    private string? Relation(string from, string to) => _relations.GetValueOrDefault(from)?.GetValueOrDefault(to);

    private void Relate(string from, string to, string state)
    {
        if (!_relations.TryGetValue(from, out var mine)) _relations[from] = mine = new(StringComparer.OrdinalIgnoreCase);
        mine[to] = state;
    }

    private static bool Between(Direct d, string a, string b)
        => (d.From == a && d.To == b) || (d.From == b && d.To == a);

    private static object Line(Direct d, string viewer) => new
    {
        id = d.Id, with = d.From == viewer ? d.To : d.From, from = d.From, text = d.Text, at = d.At, mine = d.From == viewer,
    };

    // --- the game port ----------------------------------------------------------------------

    /// <summary>A game joins with "JOIN account token game" and is in that game until it hangs up.</summary>
    public void ListenForGames()
    {
        _games = new TcpListener(IPAddress.Loopback, _start.GamePort);
        _games.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient connection;
                try
                {
                    connection = await _games.AcceptTcpClientAsync();
                }
                catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
                {
                    return;
                }
                _ = PlayAsync(connection);
            }
        });
    }

    private async Task PlayAsync(TcpClient connection)
    {
        using var _ = connection;
        var stream = connection.GetStream();
        using var reader = new StreamReader(stream);
        await using var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
        try
        {
            var parts = ((await reader.ReadLineAsync()) ?? "").Split(' ');
            var games = Data.Games;
            string? account = null;
            lock (_gate)
            {
                if (parts is ["JOIN", var name, var token, var game]
                    && games.Any(g => g.Game == game)
                    && _launchTokens.Remove(token, out var issued)
                    && string.Equals(issued.Account, name, StringComparison.OrdinalIgnoreCase)
                    && issued.Expires > DateTime.UtcNow)
                {
                    account = issued.Account;
                    _inGame[account] = game;
                }
            }
            await writer.WriteLineAsync(account is null ? "DENIED" : "OK");
            if (account is null) return;
            try
            {
                await PresenceChangedAsync();
                while (await reader.ReadLineAsync() is not null)
                {
                }
            }
            finally
            {
                lock (_gate) _inGame.Remove(account);
                await PresenceChangedAsync();
            }
        }
        catch (IOException)
        {
            // The game hung up.
        }
    }

    public void Stop() => _games?.Stop();
}

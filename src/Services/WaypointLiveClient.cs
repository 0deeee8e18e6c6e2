using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Waypoint.Services;

/// The live connection to the hub. Chat sends as the character this window
/// has chosen; the roster is the canonical set of who is here, and whether
/// they are in game, in a hall, or somewhere else outside one.
public sealed class WaypointLiveClient : IDisposable
{
    private readonly WaypointSettings _settings;
    private readonly string _sessionToken;
    /// <summary>
    /// Read once when the client is built, so picking another character later only takes effect in
    /// a new client, not on the next reconnect of this one.
    /// </summary>
    private readonly string _chatCharacter;
    private ClientWebSocket? _live;
    private readonly CancellationTokenSource _stopping = new();

    public WaypointLiveClient(WaypointSettings settings, string sessionToken)
    {
        _settings = settings;
        _sessionToken = sessionToken;
        _chatCharacter = settings.ChatCharacter;
    }

    public event Action<ChatLine>? ChatReceived;
    public event Action<List<ChatLine>>? HistoryReceived;
    public event Action<List<PlayerGroupLine>, int, int>? RosterReceived;
    public event Action<bool, string, List<OwnedCharacter>>? SelfStateReceived;
    public event Action<bool>? ConnectionChanged;
    public event Action<ChatLine>? NoticeReceived;
    public event Action<List<FriendLine>>? FriendsReceived;
    public event Action<DirectLine>? DirectReceived;
    public event Action<string, List<DirectLine>>? DirectHistoryReceived;

    /// <summary>
    /// Like every send here, this is dropped without an error when the socket is not open. Nothing
    /// is queued for the next connection.
    /// </summary>
    public async Task SayAsync(string text)
    {
        await SendJsonAsync(JsonSerializer.Serialize(new { type = "say", text }));
    }

    // Friends and messages. The friend list and who has something waiting
    // arrive as their own frames, exactly like the roster does.
    private async Task SendAboutAsync(string type, string account, string? text = null)
    {
        // Requests without text leave the key out entirely rather than sending it as null.
        var payload = text is null
            ? JsonSerializer.Serialize(new { type, account })
            : JsonSerializer.Serialize(new { type, account, text });
        await SendJsonAsync(payload);
    }

    public async Task AddFriendAsync(string account) => await SendAboutAsync("friend-add", account);
    public async Task AcceptFriendAsync(string account) => await SendAboutAsync("friend-accept", account);
    public async Task DeclineFriendAsync(string account) => await SendAboutAsync("friend-decline", account);
    public async Task RemoveFriendAsync(string account) => await SendAboutAsync("friend-remove", account);
    public async Task SendDirectAsync(string account, string text) => await SendAboutAsync("dm", account, text);
    public async Task RequestHistoryAsync(string account) => await SendAboutAsync("dm-history", account);
    public async Task MarkReadAsync(string account) => await SendAboutAsync("dm-read", account);

    private async Task SendJsonAsync(string json)
    {
        // Read once into a local, because the run loop can clear the field between the state check
        // and the send.
        var live = _live;
        if (live is null || live.State != WebSocketState.Open)
        {
            return;
        }

        try
        {
            await live.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or InvalidOperationException)
        {
            // The connection is reconnecting and will send its own state.
            return;
        }
    }

    public void Start() { _ = RunAsync(); }

    /// <summary>
    /// Tries again five seconds after each attempt until Dispose cancels. ConnectionChanged(false)
    /// is raised after every attempt, including one that never connected, so listeners can see
    /// false several times in a row.
    /// </summary>
    private async Task RunAsync()
    {
        while (!_stopping.IsCancellationRequested)
        {
            try
            {
                await ConnectAndListenAsync();
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or InvalidOperationException or HttpRequestException)
            {
                // No chat this round. Fall through to the backoff and ask again.
            }

            // Cleared before the delay, so sends made during the wait return at once instead of
            // reaching a disposed socket.
            _live = null;
            ConnectionChanged?.Invoke(false);
            if (_stopping.IsCancellationRequested) { break; }
            try { await Task.Delay(TimeSpan.FromSeconds(5), _stopping.Token); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task ConnectAndListenAsync()
    {
        using var socket = new ClientWebSocket();
        if (_settings.AllowUntrustedCertificate)
        {
            socket.Options.RemoteCertificateValidationCallback = static (_, _, _, _) => true;
        }
        // An https server becomes wss and http becomes ws. The trailing slash is trimmed so the
        // path never gets a doubled slash before /v1/live.
        var uri = new Uri(_settings.Server.TrimEnd('/').Replace("https://", "wss://").Replace("http://", "ws://") + "/v1/live");
        // The token travels on the upgrade request itself. No login frame follows the connect.
        socket.Options.SetRequestHeader("Authorization", "Bearer " + _sessionToken);
        await socket.ConnectAsync(uri, _stopping.Token);
        // Published only once the connect has succeeded. From here on, the public send methods can
        // reach this socket.
        _live = socket;

        // Speak as this window's character the moment the connection opens,
        // so a reconnect rejoins the hall without waiting for anyone to pick
        // again. Nothing is sent when nothing has been chosen.
        if (_chatCharacter.Length > 0)
        {
            await socket.SendAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { type = "identity", name = _chatCharacter })), WebSocketMessageType.Text, true, _stopping.Token);
        }

        ConnectionChanged?.Invoke(true);

        // This bounds a single read, not a message. Longer messages are pieced together below.
        var buffer = new byte[64 * 1024];
        // A frame larger than the buffer, or sent in fragments, is put back together before it is read.
        using var message = new MemoryStream();
        while (socket.State == WebSocketState.Open && !_stopping.IsCancellationRequested)
        {
            var result = await socket.ReceiveAsync(buffer, _stopping.Token);
            // A close frame ends this connection, and the run loop reconnects after its delay.
            if (result.MessageType == WebSocketMessageType.Close) { break; }
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) { continue; }
            // GetBuffer avoids a copy. Only the first Length bytes are current, because the stream
            // is reused after SetLength(0) and may hold older bytes past that point.
            Dispatch(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
            message.SetLength(0);
        }
    }

    /// <summary>
    /// Unknown types, and known types whose payload is missing, are dropped without a word.
    /// </summary>
    private void Dispatch(string json)
    {
        Envelope? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<Envelope>(json);
        }
        catch (JsonException)
        {
            return; // one bad frame does not end the conversation
        }
        if (envelope is null) { return; }

        switch (envelope.Type)
        {
            case "chat" when envelope.Chat is not null:
                ChatReceived?.Invoke(envelope.Chat);
                break;
            case "history" when envelope.History is not null:
                HistoryReceived?.Invoke(envelope.History);
                break;
            case "notice" when envelope.Chat is not null:
                NoticeReceived?.Invoke(envelope.Chat);
                break;
            case "friends" when envelope.Friends is not null:
                FriendsReceived?.Invoke(envelope.Friends);
                break;
            case "dm" when envelope.Direct is not null:
                DirectReceived?.Invoke(envelope.Direct);
                break;
            case "dm-history" when envelope.DirectHistory is not null:
                // A history frame without "with" is still delivered, with an empty account.
                DirectHistoryReceived?.Invoke(envelope.With ?? "", envelope.DirectHistory);
                break;
            case "players" when envelope.Groups is not null:
                // Missing counts arrive as zero. The same frame carries this account's own state.
                // Absent fields mean not in game, no speaking name and no characters.
                RosterReceived?.Invoke(envelope.Groups, envelope.Online ?? 0, envelope.InGame ?? 0);
                SelfStateReceived?.Invoke(
                    envelope.YouInGame ?? false,
                    envelope.YouSpeakAs ?? "",
                    envelope.YourCharacters ?? []);
                break;
        }
    }

    /// <summary>
    /// Cancelling wakes both the pending receive and the backoff delay, so the run loop ends.
    /// </summary>
    public void Dispose()
    {
        _stopping.Cancel();
        _stopping.Dispose();
    }

    // One message as it appears on the wire and in the store. The column
    // wears a character's name already, so there is one shape, not two.
    public sealed class ChatLine
    {
        [JsonPropertyName("sender")] public string Sender { get; set; } = "";
        [JsonPropertyName("text")]   public string Text { get; set; } = "";
        [JsonPropertyName("game")]   public string Game { get; set; } = "";
    }

    public sealed class PlayerLine
    {
        [JsonPropertyName("name")]     public string Name { get; set; } = "";
        [JsonPropertyName("inGame")]   public bool InGame { get; set; }
        [JsonPropertyName("location")] public string Location { get; set; } = "";
    }

    // Per game, so the roster can show which game a name is in without the
    // window redrawing it for every game one of a person's names could be in.
    public sealed class PlayerGroupLine
    {
        [JsonPropertyName("game")]    public string Game { get; set; } = "";
        [JsonPropertyName("players")] public List<PlayerLine> Players { get; set; } = [];
    }

    public sealed class FriendLine
    {
        [JsonPropertyName("name")]     public string Name { get; set; } = "";
        /// <summary>
        /// Stays "friend" when the hub leaves the state out.
        /// </summary>
        [JsonPropertyName("state")]    public string State { get; set; } = "friend";
        [JsonPropertyName("online")]   public bool Online { get; set; }
        [JsonPropertyName("inGame")]   public bool InGame { get; set; }
        [JsonPropertyName("location")] public string Location { get; set; } = "";
        [JsonPropertyName("unread")]   public int Unread { get; set; }
    }

    public sealed class DirectLine
    {
        [JsonPropertyName("id")]   public long Id { get; set; }
        [JsonPropertyName("with")] public string With { get; set; } = "";
        [JsonPropertyName("from")] public string From { get; set; } = "";
        [JsonPropertyName("text")] public string Text { get; set; } = "";
        [JsonPropertyName("at")]   public DateTime At { get; set; }
        [JsonPropertyName("mine")] public bool Mine { get; set; }
    }

    private sealed class Envelope
    {
        /// <summary>
        /// Keys are matched exactly as written here, because the default serializer options are
        /// case-sensitive.
        /// </summary>
        [JsonPropertyName("type")]        public string Type { get; set; } = "";
        /// <summary>
        /// Shared by "chat" and "notice" frames. Only the type tells them apart.
        /// </summary>
        [JsonPropertyName("chat")]        public ChatLine? Chat { get; set; }
        [JsonPropertyName("history")]     public List<ChatLine>? History { get; set; }
        // A presence roster. The counts are how many distinct people those
        // names stand for, which is not the same as how many names there are.
        [JsonPropertyName("online")]      public int? Online { get; set; }
        [JsonPropertyName("inGame")]      public int? InGame { get; set; }
        [JsonPropertyName("groups")]      public List<PlayerGroupLine>? Groups { get; set; }
        [JsonPropertyName("youInGame")]   public bool? YouInGame { get; set; }
        [JsonPropertyName("youSpeakAs")]  public string? YouSpeakAs { get; set; }
        [JsonPropertyName("yourCharacters")] public List<OwnedCharacter>? YourCharacters { get; set; }

        [JsonPropertyName("friends")]    public List<FriendLine>? Friends { get; set; }
        [JsonPropertyName("dm")]         public DirectLine? Direct { get; set; }
        [JsonPropertyName("dmHistory")]  public List<DirectLine>? DirectHistory { get; set; }
        [JsonPropertyName("with")]       public string? With { get; set; }
    }

    public sealed class OwnedCharacter
    {
        [JsonPropertyName("game")] public string Game { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";

        /// <summary>
        /// The name, then the game's readable name. Ids not listed below are shown as sent.
        /// </summary>
        public override string ToString() => $"{Name}  ·  {Friendly(Game)}";

        private static string Friendly(string game) => game switch
        {
            "SplatterballPlus" => "Splatterball Plus",
            "Magestorm"        => "Magestorm",
            "Spellbinder"      => "Spellbinder",
            _ => game,
        };
    }
}

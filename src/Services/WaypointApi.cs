using System.Net;
using System.Net.Http.Json;
using System.Security.Authentication;
using System.Text.Json.Serialization;

namespace Waypoint.Services;

/// <summary>Talks to the Waypoint server: sessions, status and game downloads.</summary>
public sealed class WaypointApi : IDisposable
{
    private readonly HttpClient _http;
    private readonly WaypointSettings _settings;

    public WaypointApi(WaypointSettings settings)
    {
        _settings = settings;
        var handler = new HttpClientHandler();
        if (settings.AllowUntrustedCertificate)
            handler.ServerCertificateCustomValidationCallback =
                HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
        _http = new HttpClient(handler)
        {
            BaseAddress = new Uri(settings.Server.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(15)
        };
    }

    /// <summary>
    /// Null means signed out. Every call that needs a session checks this and returns early.
    /// </summary>
    public string? SessionToken { get; private set; }

    /// <summary>
    /// Signs in with the account and password, and keeps the session token the
    /// server hands back so the rest of the launcher can use it.
    /// </summary>
    public async Task<TokenResult> SignInAsync(string account, string password,
        CancellationToken token = default)
    {
        try
        {
            var response = await _http.PostAsJsonAsync("v1/session",
                new SignInRequest { Account = account, Password = password }, token);
            if (!response.IsSuccessStatusCode)
                return new TokenResult(false, "", "", Describe(response));

            var body = await response.Content.ReadFromJsonAsync<SessionResponse>(token);
            // An empty token counts as unreadable. SessionToken is left as it was and is not
            // cleared.
            if (body is null || body.SessionToken.Length == 0)
                return new TokenResult(false, "", "", "The server sent a reply we could not read.");

            // This is set only after a non-empty token has arrived, so a failed sign-in never
            // replaces an existing session.
            SessionToken = body.SessionToken;
            return new TokenResult(true, body.Account, body.SessionToken, "");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new TokenResult(false, "", "", DescribeTransport(ex));
        }
        catch (System.Text.Json.JsonException)
        {
            return new TokenResult(false, "", "", "The server sent a reply we could not read.");
        }
    }

    /// <summary>
    /// Picks up a session that is already open, so a player who says they are
    /// signed in is held to it rather than signed out again.
    /// </summary>
    /// <remarks>
    /// Reading the account here tells them apart: an answer means the session
    /// is good, an unauthorised reply means it is gone, and anything else - no
    /// route to the server, a bad certificate - leaves the session alone to be
    /// retried, since a player who is signed in and offline should stay signed in.
    /// </remarks>
    public async Task<TokenResult> ResumeAsync(string sessionToken, CancellationToken token = default)
    {
        // The token is kept before the request is sent, and only a 401 clears it. Transport
        // failures, other error codes and unreadable replies all leave it in place, so an offline
        // player stays signed in.
        SessionToken = sessionToken;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "v1/me");
            request.Headers.Add("Authorization", $"Bearer {sessionToken}");
            var response = await _http.SendAsync(request, token);
            // This is checked before IsSuccessStatusCode so that only 401 ends the session. A 403
            // or 5xx reply goes to Describe and leaves the token set.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                SessionToken = null;
                return new TokenResult(false, "", "", "Your session has expired.");
            }
            if (!response.IsSuccessStatusCode)
                return new TokenResult(false, "", "", Describe(response));

            var body = await response.Content.ReadFromJsonAsync<WhoAmI>(token);
            // An empty account counts as unreadable, but unlike a 401 it does not drop the token
            // set above.
            return body is null || body.Account.Length == 0
                ? new TokenResult(false, "", "", "The server sent a reply we could not read.")
                : new TokenResult(true, body.Account, sessionToken, "");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new TokenResult(false, "", "", DescribeTransport(ex));
        }
        catch (System.Text.Json.JsonException)
        {
            return new TokenResult(false, "", "", "The server sent a reply we could not read.");
        }
    }

    /// <summary>Ends the session on the server and forgets it here.</summary>
    public async Task SignOutAsync()
    {
        // With no session there is nothing to send or clear.
        if (SessionToken is null) return;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "v1/session/end");
            request.Headers.Add("Authorization", $"Bearer {SessionToken}");
            await _http.SendAsync(request);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Ending a session is best effort.
        }
        finally
        {
            // The local token is forgotten on every outcome: success, error status, transport
            // failure or any other exception. The reply status is never inspected.
            SessionToken = null;
        }
    }

    /// <summary>
    /// A player-facing reason for an HTTP failure.
    /// </summary>
    private static string Describe(HttpStatusCode code) => code switch
    {
        HttpStatusCode.Unauthorized => "That account name or password is not right.",
        HttpStatusCode.Forbidden => "Your account is not authorised to play this game yet.",
        HttpStatusCode.NotFound => "That is not available right now.",
        HttpStatusCode.TooManyRequests => "Too many attempts. Wait a moment and try again.",
        _ => "The server could not handle that. Try again in a moment."
    };

    /// <summary>
    /// As <see cref="Describe(HttpStatusCode)"/>, but for a reply rather than a
    /// code, so a busy server can say how long to wait.
    /// </summary>
    private static string Describe(HttpResponseMessage response)
    {
        if (response.StatusCode != HttpStatusCode.TooManyRequests)
            return Describe(response.StatusCode);

        // Only the delta form of Retry-After is used. A date form or a missing header gives null,
        // which falls back to the generic too-many-attempts wording.
        var seconds = response.Headers.RetryAfter?.Delta?.TotalSeconds;
        // Seconds are truncated, not rounded. For example, 0.5 gives "a second", 30.7 gives "30
        // seconds", 90 gives "a minute", and 150 gives "2 minutes".
        return seconds switch
        {
            null or <= 0 => Describe(response.StatusCode),
            <= 1 => "Too many attempts. Try again in a second.",
            < 60 => $"Too many attempts. Try again in {(int)seconds.Value} seconds.",
            < 120 => "Too many attempts. Try again in a minute.",
            _ => $"Too many attempts. Try again in {(int)(seconds.Value / 60)} minutes.",
        };
    }

    /// <summary>
    /// A player-facing reason when the request never reached the server. A
    /// timeout is kept apart from a bad certificate.
    /// </summary>
    private static string DescribeTransport(Exception ex) =>
        ex switch
        {
            TaskCanceledException => "The server did not answer in time.",
            _ when ex.InnerException is AuthenticationException =>
                "The server's security certificate could not be trusted.",
            _ => "Could not reach the server. Check your connection and try again.",
        };

    /// <summary>
    /// Returns the server's report, or null when it cannot be reached - which
    /// is itself worth reporting, instead of guessing.
    /// </summary>
    public async Task<Status?> GetStatusAsync(CancellationToken token = default)
    {
        try
        {
            // GetFromJsonAsync throws HttpRequestException on a non-success status, so every kind
            // of failure ends up as null here.
            return await _http.GetFromJsonAsync<Status>("v1/status", token);
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    public sealed class Status
    {
        [JsonPropertyName("online")]  public bool Online { get; set; }
        [JsonPropertyName("players")] public int Players { get; set; }
        [JsonPropertyName("games")]   public Dictionary<string, int> Games { get; set; } = new();
    }

    private sealed class SignInRequest
    {
        [JsonPropertyName("account")]  public string Account { get; set; } = "";
        [JsonPropertyName("password")] public string Password { get; set; } = "";
    }

    private sealed class LaunchTokenResponse
    {
        [JsonPropertyName("token")]            public string Token { get; set; } = "";
        [JsonPropertyName("expiresInSeconds")] public int ExpiresInSeconds { get; set; }
        // The account the server resolved from the request.
        [JsonPropertyName("account")]          public string Account { get; set; } = "";
    }

    private sealed class SessionResponse
    {
        [JsonPropertyName("sessionToken")] public string SessionToken { get; set; } = "";
        [JsonPropertyName("account")]      public string Account { get; set; } = "";
    }

    /// <summary>What a sign-in or token request produced, or why not.</summary>
    public readonly record struct TokenResult(bool Ok, string Account, string Token, string Error);

    private sealed class WhoAmI
    {
        [JsonPropertyName("account")] public string Account { get; set; } = "";
    }

    /// <summary>Asks the server for a token to launch the game with.</summary>
    public async Task<TokenResult> RequestLaunchTokenAsync(CancellationToken token = default)
    {
        if (SessionToken is null)
            return new TokenResult(false, "", "", "Not signed in.");
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "v1/launch-token");
            request.Headers.Add("Authorization", $"Bearer {SessionToken}");
            var response = await _http.SendAsync(request, token);
            if (!response.IsSuccessStatusCode)
            {
                // A dead session says so plainly rather than looking like the
                // account was mistyped, which is what the default wording reads as.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // A rejected session is dropped, so later calls return "Not signed in."
                    // without contacting the server.
                    SessionToken = null;
                    return new TokenResult(false, "", "", "Your session has expired.");
                }
                return new TokenResult(false, "", "", Describe(response));
            }
            var body = await response.Content.ReadFromJsonAsync<LaunchTokenResponse>(token);
            return body is null
                ? new TokenResult(false, "", "", "The server sent a reply we could not read.")
                : new TokenResult(true, body.Account, body.Token, "");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new TokenResult(false, "", "", DescribeTransport(ex));
        }
        catch (System.Text.Json.JsonException)
        {
            return new TokenResult(false, "", "", "The server sent a reply we could not read.");
        }
    }

    // --- distribution --------------------------------------------------------

    /// <summary>What the server has published for a game.</summary>
    public sealed class GameManifest
    {
        [JsonPropertyName("game")]        public string Game { get; set; } = "";
        [JsonPropertyName("version")]     public string Version { get; set; } = "";
        [JsonPropertyName("sha256")]      public string Sha256 { get; set; } = "";
        [JsonPropertyName("size")]        public long Size { get; set; }
        [JsonPropertyName("root")]        public string Root { get; set; } = "";
        [JsonPropertyName("executable")]  public string Executable { get; set; } = "";
        // The address the game joins.
        [JsonPropertyName("gameAddress")] public string GameAddress { get; set; } = "";
    }

    /// <summary>
    /// The games the server has packaged. Once signed in only, so it goes
    /// through the same session token everything else does.
    /// </summary>
    public async Task<List<GameManifest>> GetGamesAsync(CancellationToken token = default)
    {
        if (SessionToken is null)
            return [];
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "v1/games");
            request.Headers.Add("Authorization", $"Bearer {SessionToken}");
            var response = await _http.SendAsync(request, token);
            if (!response.IsSuccessStatusCode)
                return [];
            // A JSON null body gives an empty list, the same as every failure path.
            return await response.Content.ReadFromJsonAsync<List<GameManifest>>(token) ?? [];
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Downloads a game's archive to <paramref name="destination"/>, reporting how
    /// much has arrived. The bytes are not verified here.
    /// </summary>
    public async Task<(bool Ok, string Error)> DownloadArchiveAsync(string game, string destination,
        Action<long>? onProgress, CancellationToken token = default)
    {
        if (SessionToken is null)
            return (false, "Not signed in.");
        try
        {
            // Escaping keeps the name in one path segment. For example, "my game" becomes
            // "my%20game", and a "/" cannot add segments.
            using var request = new HttpRequestMessage(HttpMethod.Get,
                "v1/games/" + Uri.EscapeDataString(game) + "/archive");
            request.Headers.Add("Authorization", $"Bearer {SessionToken}");
            // ResponseHeadersRead returns as soon as headers arrive, so the archive is streamed to
            // disk instead of being buffered whole in memory. The response is disposed by using,
            // which also closes the stream.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            if (!response.IsSuccessStatusCode)
                return (false, response.StatusCode == HttpStatusCode.Unauthorized
                    ? "Your session has expired."
                    : Describe(response));

            await using var source = await response.Content.ReadAsStreamAsync(token);
            // File.Create overwrites any existing file at destination. If the download fails
            // partway, the bytes written so far remain.
            await using var file = File.Create(destination);
            // The buffer is 128 * 1024 = 131072 bytes per read.
            var buffer = new byte[128 * 1024];
            long total = 0;
            while (true)
            {
                var read = await source.ReadAsync(buffer, token);
                if (read == 0) break;
                await file.WriteAsync(buffer.AsMemory(0, read), token);
                total += read;
                // The callback receives the running total, not the size of each chunk. It is
                // called after every write, so it runs once per read.
                onProgress?.Invoke(total);
            }
            return (true, "");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return (false, DescribeTransport(ex));
        }
    }

    /// <summary>
    /// Disposing the client also disposes the handler created in the constructor.
    /// </summary>
    public void Dispose() => _http.Dispose();
}

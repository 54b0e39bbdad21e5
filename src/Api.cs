using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
// HTTP answers (auth, news, files), with retries on dead connections. The files live on a second
// server; if that server refuses the game takes them from here too, and the launcher stops asking the other
// one.

namespace SpaceMMO.Launcher;

/// <summary>The list of game files itself cannot be trusted (wrong key, not signed, older than the last
/// seen): nothing is downloaded and nothing is played.</summary>
public sealed class ManifestRefusedException : Exception
{
    public ManifestRefusedException(string message) : base(message) { }
}
public sealed class Api : IDisposable
{
    // What the launcher uses when it cannot ask.
    public static readonly SignupInfo DefaultSignup = new(true, 1,
        "https://starfall.example/terms", "https://starfall.example/privacy", 16);
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Both clients get a 30-minute timeout so that large game files are not cut off mid-download;
    /// a stalled request can therefore hang that long.
    /// </summary>
    private readonly HttpClient _http = new() { BaseAddress = new Uri(Paths.Server + "/"), Timeout = TimeSpan.FromMinutes(30) };
    private readonly HttpClient _files = new() { BaseAddress = new Uri(Paths.Files + "/"), Timeout = TimeSpan.FromMinutes(30) };
    private bool _filesFailed;

    /// <summary>
    /// The User-Agent is set on the main server's client only; requests to the file server go
    /// without it.
    /// </summary>
    public Api() => _http.DefaultRequestHeaders.UserAgent.ParseAdd("SpaceMMO-Launcher/" + Updater.LauncherVersion);

    public async Task<AuthResponse> LoginAsync(string username, string password) =>
        await PostAuthAsync("auth/login", new { username, password });
    public async Task<AuthResponse> RegisterAsync(string invite, string username, string password,
        string? email = null, bool acceptTerms = false) =>
        await PostAuthAsync("auth/register", new { invite, username, password, email, acceptTerms });

    /// <summary>What the register screen has to show: the invite may be asked for, the texts agreed to, how
    /// long a password has to be. If the server cannot be asked it keeps what it always had.</summary>
    public async Task<SignupInfo> SignupAsync()
    {
        // A null body and every exception alike fall back to DefaultSignup, so the register screen
        // never fails to open.
        try { return await _http.GetFromJsonAsync<SignupInfo>("auth/signup", Json) ?? DefaultSignup; }
        catch { return DefaultSignup; }
    }

    public async Task LogoutAsync(string token)
    {
        // Logout is best effort: every failure is swallowed, so the caller can drop the token
        // either way.
        try { await _http.PostAsJsonAsync("auth/logout", new { token }); } catch { }
    }

    /// <summary>The account's own invites. Null when the server cannot be asked (check the session).</summary>
    public async Task<InvitesResponse?> InvitesAsync(string token)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "account/invites");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await _http.SendAsync(request);
            return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<InvitesResponse>(Json) : null;
        }
        catch { return null; }
    }

    /// <summary>Returns the code, or the words under the error.</summary>
    public async Task<(string? code, string? error)> CreateInviteAsync(string token, string note)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "account/invites")
            { Content = JsonContent.Create(new { note }) };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await _http.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            // An empty body is parsed as "{}", so a bare status code still yields the "Refused
            // (n)" text instead of a JSON exception.
            using var json = JsonDocument.Parse(body.Length > 0 ? body : "{}");
            // A success without a "code" field is treated as a refusal.
            if (response.IsSuccessStatusCode && json.RootElement.TryGetProperty("code", out var code)) return (code.GetString(), null);
            return (null, json.RootElement.TryGetProperty("error", out var err) ? err.GetString() : $"Refused ({(int)response.StatusCode})");
        }
        catch (Exception e) { return (null, Unreachable(e)); }
    }

    /// <summary>null when the server cannot be asked (check the session).</summary>
    public async Task<EmailState?> EmailStateAsync(string token)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "account/email");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await _http.SendAsync(request);
            return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<EmailState>(Json) : null;
        }
        catch { return null; }
    }

    public Task<EmailResult> SetEmailAsync(string token, string email) =>
        PostEmailAsync("account/email", new { email }, token);
    public Task<EmailResult> VerifyEmailAsync(string token, string code) =>
        PostEmailAsync("account/email/verify", new { code }, token);
    public Task<EmailResult> SetNewsAsync(string token, bool on) =>
        PostEmailAsync("account/email/news", new { on }, token);
    public Task<EmailResult> EmailLaterAsync(string token) =>
        PostEmailAsync("account/email/later", new { }, token);
    public Task<EmailResult> ForgotAsync(string email) =>
        PostEmailAsync("auth/forgot", new { email }, null);
    public Task<EmailResult> InviteByEmailAsync(string token, string email, string code) =>
        PostEmailAsync("account/invites/email", new { email, code }, token);
    public async Task<AuthResponse> ResetAsync(string email, string code, string password) =>
        await PostAuthAsync("auth/reset", new { email, code, password });

    private async Task<EmailResult> PostEmailAsync(string path, object body, string? token)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
            if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await _http.SendAsync(request);
            // Too many tries and a dead session are said here, the same for every call; a dead session
            // asks for the login again instead of repeating the same refusal.
            if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                return new(false, "Too many attempts. Wait a minute and try again.", null);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                return new(false, "Your login has expired. Log out and in again.", null);
            var text = await response.Content.ReadAsStringAsync();
            // An empty body with a success status counts as success with no message; a body is
            // trusted for its own success flag regardless of status.
            return text.Length > 0
                ? JsonSerializer.Deserialize<EmailResult>(text, Json) ?? new(false, "Empty answer", null)
                : new EmailResult(response.IsSuccessStatusCode, response.IsSuccessStatusCode ? null : $"Refused ({(int)response.StatusCode})", null);
        }
        catch (Exception e) { return new(false, Unreachable(e), null); }
    }

    public async Task<string> NewsAsync()
    {
        try { return await _http.GetStringAsync("launcher/news"); } catch { return ""; }
    }

    /// <summary>The first attempt asks the file server. If that server refuses, the main server is asked
    /// and the other one is not visited again. The list of files always comes with its signature from
    /// the same server (see <see cref="SignedManifestAsync"/>).</summary>
    public async Task<Manifest> ManifestAsync()
    {
        ManifestRefusedException? refused = null;
        // After the file server has failed once, every later call goes straight to the main server
        // for the life of this object.
        if (!_filesFailed)
        {
            try { return await SignedManifestAsync(_files, ""); }
            catch (Exception e) { _filesFailed = true; refused = e as ManifestRefusedException; }
        }
        try { return await SignedManifestAsync(_http, "files/"); }
        catch (Exception e) when (refused is not null && e is not ManifestRefusedException) { throw refused; }
    }

    /// <summary>manifest.json and its accompanying signature from the same server, with the signature
    /// checked: the list of file names is what gets executed, so on a wrong or missing signature nothing is
    /// downloaded and nothing is played. And what is signed has to be at least what was seen before, so an
    /// old list that happens to carry a valid signature is not installed either. After the check it is
    /// parsed.</summary>
    private static async Task<Manifest> SignedManifestAsync(HttpClient from, string prefix)
    {
        // The tick count makes every request a new URL, so a cache between here and the server
        // cannot hand back an older list.
        var bytes = await from.GetByteArrayAsync(prefix + "manifest.json?t=" + DateTime.UtcNow.Ticks);
        string sig;
        // Only a missing signature (an HTTP error) becomes a refusal here; a timeout or other
        // failure propagates as it is and lets ManifestAsync fall back.
        try { sig = await from.GetStringAsync(prefix + Signing.SigPath(bytes)); }
        catch (HttpRequestException) { throw new ManifestRefusedException("The list of game files is not signed, so nothing was downloaded. Try again later; if it goes on, tell support@starfall.example"); }
        if (!Signing.Verify(bytes, sig))
            throw new ManifestRefusedException("The list of game files is not signed by Starfall, so nothing was downloaded. Tell support@starfall.example");
        // Parsing comes only after Verify, so unsigned bytes are never turned into a Manifest.
        var manifest = JsonSerializer.Deserialize<Manifest>(bytes, Json) ?? throw new InvalidOperationException("Empty manifest");
        var seen = "";
        try { if (File.Exists(Paths.SeenVersion)) seen = File.ReadAllText(Paths.SeenVersion).Trim(); } catch (IOException) { }
        // Versions are compared as ordinal strings, not as numbers, so "10" sorts before "9"; the
        // scheme has to keep that order. An empty seen file lets any version through.
        if (string.CompareOrdinal(manifest.Version, seen) < 0)
            throw new ManifestRefusedException($"The list of game files on offer ({manifest.Version}) is older than the one already installed ({seen}), so nothing was downloaded. Try again later");
        // The stored version only moves forward: a lower one has already thrown, so this line
        // writes only on a newer or first-seen list. A write that fails leaves the old value, and
        // the check stays as strict as before.
        if (manifest.Version != seen) // one well-formed line, if the disk lets it through
        {
            try { Directory.CreateDirectory(Path.GetDirectoryName(Paths.SeenVersion)!); File.WriteAllText(Paths.SeenVersion, manifest.Version); } catch (IOException) { }
        }
        return manifest;
    }

    /// <summary>Files are matched by name against the manifest, so the URL goes by parts, not as an
    /// already escaped path.</summary>
    public async Task DownloadAsync(string relativeUrl, string destination, Action<long> progress, string? version = null)
    {
        // One try among several, with a pause: a file can still be missing or empty for a moment, and a
        // dropped connection must not end the whole download. What a failed try counted is taken back.
        var path = string.Join('/', relativeUrl.Split('/').Select(Uri.EscapeDataString))
                 + (string.IsNullOrEmpty(version) ? "" : "?v=" + version[..Math.Min(16, version.Length)]);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        var error = "";
        for (var attempt = 0; attempt < 5; attempt++)
        {
            // Pauses grow as 4, 8, 16, then 20 seconds (2^(attempt+1), capped at 20), about 48
            // seconds over five tries.
            if (attempt > 0) await Task.Delay(TimeSpan.FromSeconds(Math.Min(20, 1 << (attempt + 1))));
            // The file server when it is not in trouble (see ManifestAsync), the main server from the third
            // try on.
            var backup = _filesFailed || attempt >= 2;
            var written = 0L;
            try
            {
                using var response = backup
                    ? await _http.GetAsync("files/" + path, HttpCompletionOption.ResponseHeadersRead)
                    : await _files.GetAsync(path, HttpCompletionOption.ResponseHeadersRead);
                // A non-success status consumes a try without touching the destination file or the
                // progress count.
                if (!response.IsSuccessStatusCode) { error = $"{(int)response.StatusCode} {response.ReasonPhrase}"; continue; }
                using var source = await response.Content.ReadAsStreamAsync();
                // File.Create truncates, so a retry starts the file over instead of appending to
                // what a dropped try left behind.
                using var target = File.Create(destination);
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read));
                    written += read;
                    progress(read);
                }
                return;
            }
            catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException)
            {
                error = e.Message;
            }
            // The progress callback takes deltas; the negative sum undoes what this failed try
            // reported, so the total bar does not count a file twice.
            if (written > 0) progress(-written);
        }
        throw new HttpRequestException($"{relativeUrl} could not be downloaded ({error})");
    }

    /// <summary>Over the same ladder as the files: the file server first and the main server after it.
    /// If both refuse at the moment, that is said rather than leaving the box blank.</summary>
    public async Task<byte[]> DownloadBytesAsync(string relativeUrl)
    {
        var error = "";
        var first = "";
        for (var attempt = 0; attempt < 5; attempt++)
        {
            // The error is saved at the start of the second try, so it holds what the first try
            // said, normally from the file server.
            if (attempt == 1) first = error; // what the first attempt said, for the eventual thrown text
            if (attempt > 0) await Task.Delay(TimeSpan.FromSeconds(Math.Min(20, 1 << (attempt + 1))));
            var backup = _filesFailed || attempt >= 2;
            try
            {
                // Unlike DownloadAsync, relativeUrl is sent unescaped here, and the whole body is
                // read into memory.
                using var response = backup ? await _http.GetAsync("files/" + relativeUrl) : await _files.GetAsync(relativeUrl);
                if (response.IsSuccessStatusCode) return await response.Content.ReadAsByteArrayAsync();
                error = $"{(int)response.StatusCode} {response.ReasonPhrase}";
            }
            catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException)
            {
                error = e.Message;
            }
        }
        throw new HttpRequestException($"{relativeUrl} could not be downloaded ({first}; then {error})");
    }

    private async Task<AuthResponse> PostAuthAsync(string path, object body)
    {
        try
        {
            var response = await _http.PostAsJsonAsync(path, body);
            // These early returns leave the response undisposed, as does the path that reads the
            // JSON.
            if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                return new(null, null, "Too many attempts. Wait a minute and try again.");
            // Gateway errors while the server is restarting: that case is said plainly.
            if (response.StatusCode is System.Net.HttpStatusCode.BadGateway or
                System.Net.HttpStatusCode.ServiceUnavailable or System.Net.HttpStatusCode.GatewayTimeout)
                return new(null, null, "The server is restarting for an update. Try again in a minute.");
            // A non-success status with a JSON body is read as an AuthResponse, so the server's
            // own error text reaches the user. A non-JSON error page throws and ends up in
            // Unreachable.
            return await response.Content.ReadFromJsonAsync<AuthResponse>(Json)
                ?? new(null, null, "The server gave an empty answer");
        }
        catch (Exception e)
        {
            return new(null, null, Unreachable(e));
        }
    }

    /// <summary>
    /// The text is the same for every exception, so a bad body is also reported as the server not
    /// answering.
    /// </summary>
    private static string Unreachable(Exception e) =>
        "The server is not answering. It may be restarting for an update: try again in a minute. (" + e.Message + ")";

    public void Dispose()
    {
        _http.Dispose();
        _files.Dispose();
    }
}

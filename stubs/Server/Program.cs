// Stand-in for the game's server and its file server, which cannot be had here. It answers every
// call the launcher makes (accounts, email, invites, news) and publishes a folder of game files as
// a manifest, whole files, packed chunks and, when PRINOZA_SIGNING_KEY holds a key, a signature.
// It binds 127.0.0.1 only. Mail that it "sends" goes to its console and to a mail log.
//
//   dotnet Server.dll --port 5080 [--news FILE] [--game DIR] [--launcher FILE] [--version V]
//                     [--closed] [--admin NAME] [--data FILE] [--mail FILE]
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SpaceMMO.Launcher;

// Each "--name value" pair sets an option, and a "--name" followed by nothing or by another flag
// is set to "true"; for "--closed --admin boss", closed is "true" and admin is "boss". A repeated
// flag keeps its last value, and a value that itself starts with "--" cannot be given.
var options = new Dictionary<string, string>();
for (var i = 0; i < args.Length; i++)
    if (args[i].StartsWith("--"))
        options[args[i][2..]] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "true";
string Option(string name, string fallback) => options.TryGetValue(name, out var value) ? value : fallback;

var port = Option("port", "5080");
// Only the presence of --closed matters, not its value, so open sign-up is the default; the terms
// URL is built from the port, and Route derives the privacy URL from it.
var server = new StubServer(
    open: !options.ContainsKey("closed"),
    admin: Option("admin", "admin"),
    news: Option("news", ""),
    dataFile: Option("data", ""),
    mailLog: Option("mail", "mail.log"),
    terms: $"http://127.0.0.1:{port}/terms");
// Everything is published before the listener starts, so every file is in the store before the
// first request can ask for it.
server.Publish(Option("game", ""), Option("launcher", ""), Option("version", "1.0.0"));

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"listening on http://127.0.0.1:{port}/");
while (true)
{
    var context = await listener.GetContextAsync();
    // Requests are not awaited, so several can run at once; Handle catches its own errors, and its
    // lock keeps their state changes one at a time.
    _ = Task.Run(() => server.Handle(context));
}

/// <summary>
/// Pending holds an address still waiting for confirmation and Code its six-digit code; Active
/// starts false for open sign-ups and turns true once an address is confirmed; Later records that
/// the player put the email question off.
/// </summary>
sealed class Account
{
    public string Name { get; set; } = "";
    public string Password { get; set; } = "";
    public string? Email { get; set; }
    public string? Pending { get; set; }
    public string? Code { get; set; }
    public bool News { get; set; }
    public bool Later { get; set; }
    public bool Active { get; set; } = true;
}

/// <summary>
/// UsedBy stays null until a registration takes the invite, which makes it unusable for any later
/// one; Owner is the name of the account that made it.
/// </summary>
sealed class Invite
{
    public string Code { get; set; } = "";
    public string Note { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public string? UsedBy { get; set; }
    public string Owner { get; set; } = "";
}

/// <summary>
/// The whole state that is written to the data file: Tokens maps each login token to an account
/// name, and ResetCodes maps a lower-cased email address to its pending reset code.
/// </summary>
sealed class State
{
    public List<Account> Accounts { get; set; } = [];
    public List<Invite> Invites { get; set; } = [];
    public Dictionary<string, string> Tokens { get; set; } = [];
    public Dictionary<string, string> ResetCodes { get; set; } = [];
}

sealed class StubServer(bool open, string admin, string news, string dataFile, string mailLog, string terms)
{
    /// <summary>
    /// Web defaults give camelCase property names in the JSON that is written and case-insensitive
    /// names in the JSON that is read.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// State is read once, at construction; with no data file (the empty default path does not
    /// exist) the server starts with no accounts, invites or tokens.
    /// </summary>
    readonly State _state = File.Exists(dataFile) ? JsonSerializer.Deserialize<State>(File.ReadAllText(dataFile), Json)! : new();
    /// <summary>
    /// Served bytes keyed by their path under the files root: the manifest, its signature, each
    /// game file under "game/", packed chunks under their store paths, and the launcher file.
    /// </summary>
    readonly Dictionary<string, byte[]> _files = [];

    /// <summary>Builds the manifest of a folder of game files, with the chunk list of each file
    /// larger than one chunk can be, and the store of packed chunks.</summary>
    public void Publish(string game, string launcher, string version)
    {
        var manifest = new Manifest { Version = version };
        if (game.Length > 0)
            foreach (var path in Directory.EnumerateFiles(game, "*", SearchOption.AllDirectories).Order())
            {
                var bytes = File.ReadAllBytes(path);
                // The path relative to the game folder, with backslashes turned into slashes, e.g.
                // "maps\a.bin" becomes "maps/a.bin".
                var name = Path.GetRelativePath(game, path).Replace('\\', '/');
                var file = new ManifestFile { Path = name, Sha256 = Signing.HashOf(bytes), Size = bytes.Length };
                // Only files larger than Chunking.Max get a chunk list; smaller ones have no
                // Chunks and are fetched whole. Every file is also stored whole, whether or not it
                // was chunked.
                if (bytes.Length > Chunking.Max)
                {
                    file.Chunks = [];
                    Chunking.Split(new MemoryStream(bytes), (chunk, data) =>
                    {
                        file.Chunks.Add(new ManifestChunk { N = chunk.Length, H = chunk.Hash });
                        // Chunks are keyed by their hash, so equal chunks in different files share
                        // one store entry, the later write replacing the earlier one.
                        _files[Chunking.StorePath(chunk.Hash)] = Chunking.Pack(data.Span);
                    });
                }
                _files["game/" + name] = bytes;
                manifest.Game.Add(file);
            }
        if (launcher.Length > 0)
        {
            var bytes = File.ReadAllBytes(launcher);
            manifest.Launcher = new ManifestFile { Path = "launcher/" + Path.GetFileName(launcher), Sha256 = Signing.HashOf(bytes), Size = bytes.Length };
            _files[manifest.Launcher.Path] = bytes;
        }
        // The manifest is serialized once and these exact bytes are both served and signed, so the
        // signature matches what clients download.
        var list = JsonSerializer.SerializeToUtf8Bytes(manifest, Json);
        _files["manifest.json"] = list;
        // No signature is published when the key variable is unset or empty.
        if (Environment.GetEnvironmentVariable(Signing.KeyVariable) is { Length: > 0 } key)
            _files[Signing.SigPath(list)] = Encoding.UTF8.GetBytes(Signing.Sign(list, key));
    }

    public async Task Handle(HttpListenerContext context)
    {
        var request = context.Request;
        // The path is decoded and its leading slashes are dropped, e.g. "/files/game/a%20b.txt"
        // becomes "files/game/a b.txt".
        var path = Uri.UnescapeDataString(request.Url!.AbsolutePath.TrimStart('/'));
        Console.WriteLine($"{request.HttpMethod} /{path}");
        try
        {
            JsonObject body = [];
            if (request.HasEntityBody)
                body = JsonNode.Parse(await new StreamReader(request.InputStream).ReadToEndAsync()) as JsonObject ?? [];
            int status;
            object? answer;
            // The lock puts routing and saving in one step; every POST rewrites the whole data
            // file when one is set, failed ones included, while GETs do not save.
            lock (_state)
            {
                (status, answer) = Route(request.HttpMethod, path, body, request.Headers["Authorization"]);
                if (request.HttpMethod == "POST" && dataFile.Length > 0)
                    File.WriteAllText(dataFile, JsonSerializer.Serialize(_state, Json));
            }
            context.Response.StatusCode = status;
            // Bytes and strings go out raw with no content type, null gives an empty body, and
            // anything else is serialized as JSON.
            var bytes = answer switch
            {
                byte[] raw => raw,
                string text => Encoding.UTF8.GetBytes(text),
                null => [],
                _ => JsonSerializer.SerializeToUtf8Bytes(answer, Json),
            };
            if (answer is not (byte[] or string)) context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
            // Any failure gives a 500 with no body; the response is closed in every case after
            // this.
            context.Response.StatusCode = 500;
        }
        context.Response.Close();
    }

    (int, object?) Route(string method, string path, JsonObject body, string? authorization)
    {
        // A missing field gives ""; a field that is not a string throws in GetValue and ends as a
        // 500.
        string Text(string name) => body[name]?.GetValue<string>()?.Trim() ?? "";
        if (method == "GET")
        {
            if (path == "auth/signup") return (200, new { open, termsVersion = 1, terms, privacy = terms.Replace("terms", "privacy"), minimumAge = 16 });
            if (path == "launcher/news") return (200, news.Length > 0 && File.Exists(news) ? File.ReadAllText(news) : "");
            // The "files/" prefix is optional, so "files/manifest.json" and "manifest.json" find
            // the same entry.
            var file = path.StartsWith("files/") ? path[6..] : path;
            if (_files.TryGetValue(file, out var bytes)) return (200, bytes);
        }
        if (path == "auth/login")
        {
            // The name is found case-insensitively by Find, while the password must match exactly.
            var account = Find(Text("username"));
            return account is not null && account.Password == Text("password")
                ? (200, LogIn(account))
                : (401, new { error = "Wrong name or password." });
        }
        if (path == "auth/register") return Register(Text("invite"), Text("username"), Text("password"), Text("email"), body["acceptTerms"]?.GetValue<bool>() == true);
        if (path == "auth/logout")
        {
            // The token comes from the body, not the Authorization header, and an unknown token
            // still gets ok.
            _state.Tokens.Remove(Text("token"));
            return (200, new { ok = true });
        }
        if (path == "auth/forgot")
        {
            // The answer is the same whether or not the address belongs to an account. The code is
            // stored under the lower-cased address, so a second request replaces the first code.
            if (_state.Accounts.FirstOrDefault(a => string.Equals(a.Email, Text("email"), StringComparison.OrdinalIgnoreCase)) is { } account)
                Mail(account.Email!, "Your code to set a new password: " + (_state.ResetCodes[account.Email!.ToLowerInvariant()] = NewCode()));
            return (200, new { ok = true, message = "If that address belongs to an account, a code is on its way. It works for 15 minutes." });
        }
        if (path == "auth/reset")
        {
            var email = Text("email").ToLowerInvariant();
            // The code is checked before the password length, and it is removed only on success,
            // so after a refused short password the same code still works.
            if (!_state.ResetCodes.TryGetValue(email, out var code) || code != Text("code")) return (400, new { error = "That code is not right." });
            if (Text("password").Length < 8) return (400, new { error = "The password needs at least 8 characters." });
            _state.ResetCodes.Remove(email);
            var account = _state.Accounts.First(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));
            account.Password = Text("password");
            return (200, LogIn(account));
        }
        // Any other path outside "account/" is not found, whatever the method.
        if (!path.StartsWith("account/")) return (404, new { error = "Not found" });

        // With no "Bearer " header the token is "", which matches no entry, so the request gets
        // 401; a token whose account cannot be found also gets 401.
        var token = authorization?.StartsWith("Bearer ") == true ? authorization[7..] : "";
        if (!_state.Tokens.TryGetValue(token, out var name) || Find(name) is not { } me)
            return (401, new { error = "Your login has expired." });
        // Admin rights come only from the name given by --admin, compared case-insensitively;
        // accounts store no role.
        var isAdmin = string.Equals(me.Name, admin, StringComparison.OrdinalIgnoreCase);
        switch (method, path)
        {
            case ("GET", "account/invites"):
                return (200, new { isAdmin, invites = _state.Invites.Where(i => i.Owner == me.Name).Select(i => new { i.Code, i.Note, i.CreatedAt, i.UsedBy }) });
            case ("POST", "account/invites"):
                return isAdmin ? (200, new { code = NewInvite(me, Text("note")).Code }) : (403, new { error = "Only admins can make invites." });
            case ("POST", "account/invites/email"):
                // With a code, it must be one of the caller's own unused invites; without one, an
                // admin gets a new invite with the address as its note, and a player gets none.
                var invite = Text("code").Length > 0
                    ? _state.Invites.FirstOrDefault(i => i.Owner == me.Name && i.Code == Text("code") && i.UsedBy is null)
                    : isAdmin ? NewInvite(me, Text("email")) : null;
                // These refusals are sent with status 200 and ok set to false, not with an error
                // status.
                if (invite is null) return (200, new { ok = false, error = "Pick one of your unused invites." });
                if (!Text("email").Contains('@')) return (200, new { ok = false, error = "That is not an email address." });
                Mail(Text("email"), $"{me.Name} invites you to Mercy's Wake. Your invite code: {invite.Code}");
                return (200, new { ok = true, message = $"Invite sent to {Text("email")}." });
            case ("GET", "account/email"):
                // bounced is always false here; ask is true only while no address is confirmed and
                // the player has not chosen to confirm later.
                return (200, new { email = me.Email, pending = me.Pending, news = me.News, bounced = false, ask = me.Email is null && !me.Later, active = me.Active });
            case ("POST", "account/email"):
                if (!Text("email").Contains('@')) return (200, new { ok = false, error = "That is not an email address." });
                // SendCode replaces any address still pending, and its code, with the new ones.
                SendCode(me, Text("email"));
                return (200, new { ok = true, message = $"We sent a code to {me.Pending}." });
            case ("POST", "account/email/verify"):
                // Only the code for the pending address counts; confirming it makes that address
                // the account's email and activates the account, which is how an open sign-up
                // becomes active.
                if (me.Pending is null || me.Code != Text("code")) return (200, new { ok = false, error = "That code is not right." });
                (me.Email, me.Pending, me.Code, me.Active) = (me.Pending, null, null, true);
                return (200, new { ok = true, message = "Confirmed." });
            case ("POST", "account/email/news"):
                if (me.Email is null) return (200, new { ok = false, error = "Confirm an address first." });
                // A missing or false "on" turns news off.
                me.News = body["on"]?.GetValue<bool>() == true;
                return (200, new { ok = true, message = me.News ? "News by email is on." : "News by email is off." });
            case ("POST", "account/email/later"):
                me.Later = true;
                return (200, new { ok = true });
        }
        return (404, new { error = "Not found" });
    }

    (int, object?) Register(string code, string name, string password, string email, bool acceptTerms)
    {
        // The checks run in this order: name, password length, then a name clash, compared
        // case-insensitively, so "Ash" is refused once "ash" exists.
        if (name.Length == 0) return (400, new { error = "Choose a name." });
        if (password.Length < 8) return (400, new { error = "The password needs at least 8 characters." });
        if (Find(name) is not null) return (409, new { error = "That name is taken." });
        var account = new Account { Name = name, Password = password };
        // Open sign-up needs an address and accepted terms and leaves the account inactive until
        // its code is confirmed; closed sign-up ignores both and needs an unused invite, matched
        // case-insensitively, and its account is active at once.
        if (open)
        {
            if (!email.Contains('@')) return (400, new { error = "Put in your email address." });
            if (!acceptTerms) return (400, new { error = "Accept the Terms and Privacy Policy to sign up." });
            account.Active = false;
            SendCode(account, email);
        }
        else
        {
            var invite = _state.Invites.FirstOrDefault(i => string.Equals(i.Code, code, StringComparison.OrdinalIgnoreCase) && i.UsedBy is null);
            if (invite is null) return (400, new { error = "That invite code is not valid." });
            invite.UsedBy = name;
        }
        _state.Accounts.Add(account);
        // Both kinds of sign-up log in at once and return a token, even for an account that is
        // still inactive.
        return (200, LogIn(account));
    }

    Account? Find(string name) => _state.Accounts.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));

    object LogIn(Account account)
    {
        // 16 random bytes give a 32-character lower-case hex token; each login adds a new token,
        // so an account can hold several.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        _state.Tokens[token] = account.Name;
        return new { token, username = account.Name };
    }

    Invite NewInvite(Account owner, string note)
    {
        // 4 random bytes give an 8-character upper-case hex code.
        var invite = new Invite { Code = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)), Note = note, CreatedAt = DateTime.UtcNow, Owner = owner.Name };
        _state.Invites.Add(invite);
        return invite;
    }

    void SendCode(Account account, string email)
    {
        (account.Pending, account.Code) = (email, NewCode());
        Mail(email, "Your code to confirm this address: " + account.Code);
    }

    /// <summary>
    /// Six digits with leading zeros, e.g. 4217 becomes "004217".
    /// </summary>
    static string NewCode() => RandomNumberGenerator.GetInt32(1000000).ToString("D6");

    void Mail(string to, string text)
    {
        // Nothing is sent; each line goes to the console and is appended to the mail log.
        var line = $"mail to {to}: {text}";
        Console.WriteLine(line);
        File.AppendAllText(mailLog, line + Environment.NewLine);
    }
}

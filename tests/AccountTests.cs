using System.Reflection;
using System.Windows.Forms;

public sealed class OpenServer : IDisposable
{
    /// <summary>
    /// ClosedSignUpTakesAnUnusedInviteOnce starts a second server on this same data file, so it
    /// loads the invites this one has saved.
    /// </summary>
    public readonly string Data = Path.Combine(Support.Scratch("server"), "server.json");
    public readonly string News = Path.Combine(Support.Scratch("news"), "news.txt");
    public readonly StandInServer Server;

    public OpenServer()
    {
        // Written before the server starts; NewsIsTheNewsFilesText expects exactly this text back.
        File.WriteAllText(News, "13 December: news\n- A line of news.\n");
        Server = new StandInServer($"--admin admin --data \"{Data}\" --news \"{News}\"");
    }

    public void Dispose() => Server.Dispose();
}

public class AccountTests(OpenServer fixture) : IClassFixture<OpenServer>
{
    readonly StandInServer _server = fixture.Server;

    Api Connect()
    {
        // Points the launcher's settings at this server before the Api is made.
        Support.UseServer(_server.Url);
        return new Api();
    }

    /// <summary>An account made by open sign-up, its address confirmed.</summary>
    async Task<(Api Api, string Token, string Email)> ConfirmedAsync(string name)
    {
        var api = Connect();
        var email = name + "@example.com";
        // The invite is null because open sign-up never reads it.
        var made = await api.RegisterAsync(null!, name, "password1", email, acceptTerms: true);
        Assert.NotNull(made.Token);
        Assert.True((await api.VerifyEmailAsync(made.Token!, _server.CodeFor(email))).Ok);
        return (api, made.Token!, email);
    }

    /// <summary>
    /// "admin" is the name the server was started with as --admin, so whichever account holds it is
    /// an admin.
    /// </summary>
    async Task<string> AdminAsync(Api api) =>
        (await api.LoginAsync("admin", "password1")).Token ?? (await ConfirmedAsync("admin")).Token;

    [Fact]
    public async Task LogInWithTheRightPasswordOnly()
    {
        await ConfirmedAsync("rowan");
        using var api = Connect();
        // The name matches case-insensitively, but the stored spelling comes back.
        var right = await api.LoginAsync("ROWAN", "password1");
        Assert.Equal("rowan", right.Username);
        Assert.NotNull(right.Token);
        var wrong = await api.LoginAsync("rowan", "password2");
        Assert.Null(wrong.Token);
        Assert.Equal("Wrong name or password.", wrong.Error);
    }

    [Fact]
    public async Task OpenSignUpNeedsTheTermsAndLeavesTheAccountInactiveUntilConfirmed()
    {
        using var api = Connect();
        Assert.True((await api.SignupAsync()).Open);
        var refused = await api.RegisterAsync(null!, "ash", "password1", "ash@example.com", acceptTerms: false);
        Assert.Null(refused.Token);
        Assert.Contains("Terms", refused.Error);
        var made = await api.RegisterAsync(null!, "ash", "password1", "ash@example.com", acceptTerms: true);
        var state = await api.EmailStateAsync(made.Token!);
        Assert.False(state!.Active);
        Assert.Equal("ash@example.com", state.Pending);
        Assert.Null(state.Email);
        // Refused because names compare case-insensitively with "ash".
        Assert.Null((await api.RegisterAsync(null!, "Ash", "password1", "b@example.com", true)).Token);
    }

    [Fact]
    public async Task SetThenVerifyAnAddressAndTurnNewsOn()
    {
        var (api, token, _) = await ConfirmedAsync("wren");
        Assert.True((await api.SetNewsAsync(token, true)).Ok);
        Assert.True((await api.SetEmailAsync(token, "wren2@example.com")).Ok);
        Assert.False((await api.VerifyEmailAsync(token, "000000x")).Ok);
        Assert.True((await api.VerifyEmailAsync(token, _server.CodeFor("wren2@example.com"))).Ok);
        var state = await api.EmailStateAsync(token);
        Assert.Equal("wren2@example.com", state!.Email);
        Assert.Null(state.Pending);
        // Confirming the new address leaves News as it was and clears ask, since an address is now
        // confirmed.
        Assert.True(state.Active && state.News && !state.Ask);
        api.Dispose();
    }

    [Fact]
    public async Task ForgotThenResetThenLogInWithTheNewPassword()
    {
        var (api, _, email) = await ConfirmedAsync("moss");
        Assert.True((await api.ForgotAsync(email)).Ok);
        var code = _server.CodeFor(email);
        // The right code with a short password is refused but keeps the code valid for the call
        // after next; a wrong code is refused too.
        Assert.Null((await api.ResetAsync(email, code, "short")).Token);
        Assert.Null((await api.ResetAsync(email, "999999x", "password2")).Token);
        var reset = await api.ResetAsync(email, code, "password2");
        Assert.Equal("moss", reset.Username);
        Assert.NotNull((await api.LoginAsync("moss", "password2")).Token);
        Assert.Null((await api.LoginAsync("moss", "password1")).Token);
        api.Dispose();
    }

    [Fact]
    public async Task AdminsMakeAndListInvitesAndPlayersAreRefused()
    {
        var api = Connect();
        var admin = await AdminAsync(api);
        // Counted first, since other tests may already have made invites for the same admin.
        var before = (await api.InvitesAsync(admin))!.Invites!.Count;
        var (code, error) = await api.CreateInviteAsync(admin, "for a friend");
        Assert.Null(error);
        var list = await api.InvitesAsync(admin);
        Assert.True(list!.IsAdmin);
        Assert.Contains(list.Invites!, i => i.Code == code && i.Note == "for a friend" && i.UsedBy is null);
        Assert.True((await api.InviteByEmailAsync(admin, "friend@example.com", code!)).Ok);
        Assert.Equal(code, _server.CodeFor("friend@example.com"));
        // With no code the admin gets a fresh invite, so the list grows by two in all.
        Assert.True((await api.InviteByEmailAsync(admin, "other@example.com", null!)).Ok);
        Assert.Equal(before + 2, (await api.InvitesAsync(admin))!.Invites!.Count);

        var (_, player, _) = await ConfirmedAsync("fern");
        Assert.False((await api.InvitesAsync(player))!.IsAdmin);
        var refused = await api.CreateInviteAsync(player, "");
        Assert.Null(refused.code);
        Assert.Equal("Only admins can make invites.", refused.error);
        // A player with no code gets no invite, so nothing is sent.
        Assert.False((await api.InviteByEmailAsync(player, "friend@example.com", null!)).Ok);
    }

    [Fact]
    public async Task ClosedSignUpTakesAnUnusedInviteOnce()
    {
        using var api = Connect();
        var admin = await AdminAsync(api);
        var (code, _) = await api.CreateInviteAsync(admin, "closed");
        // A closed-mode server on the same data file, which holds the invite the admin just made.
        using var closed = new StandInServer($"--closed --admin admin --data \"{fixture.Data}\"");
        using var other = new Api();
        Assert.False((await other.SignupAsync()).Open);
        Assert.Null((await other.RegisterAsync("NOPE1234", "birch", "password1")).Token);
        var made = await other.RegisterAsync(code!, "birch", "password1");
        Assert.Equal("birch", made.Username);
        Assert.True((await other.EmailStateAsync(made.Token!))!.Active);
        // The invite was used by birch, so a second sign-up with it is refused.
        Assert.Null((await other.RegisterAsync(code!, "alder", "password1")).Token);
    }

    [Fact]
    public async Task LogoutMakesTheTokenUnknown()
    {
        var (api, token, _) = await ConfirmedAsync("sloe");
        await api.LogoutAsync(token);
        // An unknown token gives no email state.
        Assert.Null(await api.EmailStateAsync(token));
        Assert.Equal("Your login has expired. Log out and in again.", (await api.SetNewsAsync(token, true)).Error);
        api.Dispose();
    }

    [Fact]
    public async Task AfterALogOutInTheGameTheNextAccountGetsItsOwnEmailCheck()
    {
        await ConfirmedAsync("rue");
        using var api = Connect();
        var inactive = await api.RegisterAsync(null!, "tansy", "password1", "tansy@example.com", acceptTerms: true);
        // tansy stays inactive and has put the email question off, so only the launcher's own
        // check can stop it.
        await api.EmailLaterAsync(inactive.Token!);
        // The launcher's window on a thread of its own with a message loop, as the program runs it.
        string? status = null;
        // LauncherForm's private fields and methods are reached by reflection, on an STA thread
        // that runs a message loop.
        var ui = new Thread(() =>
        {
            using var form = new LauncherForm();
            T Member<T>(string name) => (T)typeof(LauncherForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form);
            Task Call(string name, params object[] arguments) =>
                typeof(LauncherForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, arguments) as Task ?? Task.CompletedTask;
            async Task LogInAsync(string name)
            {
                (Member<TextBox>("_username").Text, Member<TextBox>("_password").Text) = (name, "password1");
                await Call("SubmitAsync");
            }
            // Queued to run once Application.Run starts the loop; ExitThread in finally ends the
            // loop even when a step fails, so Join returns.
            form.BeginInvoke(async () =>
            {
                try
                {
                    await LogInAsync("rue");
                    // Behaves as if the game had exited with its log-out code after rue's login.
                    await Call("OnGameExited", Updater.LoggedOutExitCode);
                    await LogInAsync("tansy");
                    status = Member<Label>("_status").Text;
                }
                finally { Application.ExitThread(); }
            });
            Application.Run();
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(ui.Join(60000));
        // tansy must still be asked to confirm an address, even though rue's account was
        // confirmed.
        Assert.StartsWith("Confirm your email address to play", status);
    }

    [Fact]
    public async Task NewsIsTheNewsFilesText()
    {
        using var api = Connect();
        Assert.Equal(File.ReadAllText(fixture.News), await api.NewsAsync());
    }
}

public class LocalStateTests
{
    [Fact]
    public void SessionStoreSavesLoadsAndClears()
    {
        // A save followed by a load returns the same pair, and the session file lies under the
        // test home.
        SessionStore.Save("rowan", "token-1");
        Assert.Equal(("rowan", "token-1"), SessionStore.Load());
        Assert.StartsWith(Support.Home, Paths.Session);
        SessionStore.Clear();
        Assert.Null(SessionStore.Load());
    }

    [Fact]
    public void PathsComeFromLauncherJson()
    {
        // The trailing slash is dropped, the files URL is the server plus "/files", and the
        // WebSocket URL swaps http for ws, or https for wss, and adds "/ws"; a second argument
        // gives a separate files URL.
        Support.UseServer("http://play.test:81/");
        Assert.Equal("http://play.test:81", Paths.Server);
        Assert.Equal("http://play.test:81/files", Paths.Files);
        Assert.Equal("ws://play.test:81/ws", Paths.WebSocket);
        Support.UseServer("https://play.test", "https://files.test/");
        Assert.Equal("https://files.test", Paths.Files);
        Assert.Equal("wss://play.test/ws", Paths.WebSocket);
    }
}

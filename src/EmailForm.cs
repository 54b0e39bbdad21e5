/*
 * Two dialogs on PixelDialog drive account email through Api calls. EmailForm loads an EmailState
 * when shown, and Present rebuilds the intro, the prefilled address, the code row and the news box
 * from it. Sending and confirming each report their EmailResult through Status, then reload the
 * state and present it again on success. ForgotForm starts with only the address row; a successful
 * ForgotAsync reveals the code and password rows, and a reset that returns a token is kept in
 * Result and closes with OK. With a null Api both forms show a fixed sample state, and every
 * action handler returns before calling anything.
 */
namespace SpaceMMO.Launcher;

/// <summary>An address goes in and a code comes back to prove it got there. Changing one means
/// confirming the new address before it takes over. Also carries the news by email setting.</summary>
public sealed class EmailForm : PixelDialog
{
    private readonly Api? _api;
    private readonly string _token;
    private readonly bool _prompted;
    private readonly Label _intro, _addressLabel, _codeLabel, _newsText, _status;
    private readonly TextBox _address;
    private readonly TextBox _code;
    private readonly CheckBox _news;
    private readonly PixelButton _send, _confirm, _done;
    /// <summary>
    /// The last state given to Present. It is null until Shown loads it, and null again if loading
    /// failed; FormClosing and the focus choice in Shown both read it.
    /// </summary>
    private EmailState? _state;
    /// <summary>
    /// Raised while Present sets the checkbox, so the CheckedChanged handler's NewsAsync returns
    /// instead of sending the value just loaded back to the server.
    /// </summary>
    private bool _settingNews;

    public EmailForm(Api? api, string token, bool prompted, int ui = 2, Font? body = null, Font? bold = null)
        : base("Email and news", 560, 500, ui, body, bold)
    {
        _api = api;
        _token = token;
        _prompted = prompted;
        var i = Inner;

        int y = i.Top;
        _intro = AddText("", i.Left, y, i.Width, Theme.Parchment, false);
        y += U(92);

        _addressLabel = AddText("Email address", i.Left, y, i.Width, Theme.Candle, bold: true);
        _address = AddBox(i.Left, y + U(22), i.Width - U(150), "you@example.com");
        _send = AddButton("Send code", i.Left + i.Width - U(140), y + U(22), U(140));
        _send.Click += async (_, _) => await SendAsync();
        _address.KeyDown += async (_, e) =>
        {
            // Suppressing the key press keeps Enter out of the text box. The Enabled check in
            // SendAsync stops a repeat while a request is still out.
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await SendAsync(); }
        };
        y += U(66);

        _codeLabel = AddText("Code from the email", i.Left, y, i.Width, Theme.Candle, bold: true);
        _code = AddBox(i.Left, y + U(22), U(170), "6 digits");
        _code.MaxLength = 6;
        _confirm = AddButton("Confirm", i.Left + U(180), y + U(22), U(130), primary: true);
        _confirm.Click += async (_, _) => await ConfirmAsync();
        _code.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await ConfirmAsync(); }
        };
        y += U(66);

        _news = AddCheck("", i.Left, y + U(2), U(24));
        _news.AccessibleName = "News by email";
        _news.CheckedChanged += async (_, _) => await NewsAsync();
        _newsText = AddText("", i.Left + U(28), y, i.Width - U(28), Theme.Parchment);
        // Clicking the text toggles the box only while it is enabled, which Present allows only
        // once an address is confirmed.
        _newsText.Click += (_, _) => { if (_news.Enabled) _news.Checked = !_news.Checked; };
        y += U(76);

        _status = AddText("", i.Left, y, i.Width, Theme.Muted);

        _done = AddButton(prompted ? "Later" : "Close", i.Right - U(130), i.Bottom - U(30), U(130));
        _done.BringToFront();
        _done.Click += (_, _) => Close();
        // The handler is async, so the close goes ahead without waiting for EmailLaterAsync to
        // finish.
        FormClosing += async (_, _) =>
        {
            // Closing a prompt without an address counts as 'Later', except on an inactive account.
            if (_prompted && _api is not null && _state?.Email is null && _state?.Active != false)
                await _api.EmailLaterAsync(_token);
        };
        Shown += async (_, _) =>
        {
            // The design capture (no api) shows a typical account that has a pending address.
            if (_api is null)
            {
                Present(new EmailState(null, "wanderer@example.com", false, false, true, true));
                _status.Text = "We sent a code to wanderer@example.com. Check your spam folder if it has not come in a few minutes.";
                return;
            }
            // Focus goes to the code box when a code is pending, otherwise to the address box.
            Present(await _api.EmailStateAsync(_token));
            (_state?.Pending is not null ? _code : _address).Focus();
        };
    }

    /// <summary>
    /// The first matching case sets the intro: inactive account, then confirmed address, then no
    /// address. A pending address fills the box only when it is empty, so text the user typed
    /// survives a reload.
    /// </summary>
    private void Present(EmailState? state)
    {
        _state = state;
        // A failed load leaves every other control as it was.
        if (state is null)
        {
            _intro.Text = "Could not load your email settings. Try logging out and in again.";
            return;
        }
        if (!state.Active)
        {
            _intro.Text = "Confirm your email address to start playing: enter the code we sent"
                + (state.Pending is not null ? " to " + state.Pending + "." : ". No code? Put your address below and press Send code.");
            _intro.ForeColor = Theme.Candle;
            if (state.Pending is not null && _address.Text.Length == 0)
                _address.Text = state.Pending;
        }
        else if (state.Email is not null)
        {
            _intro.Text = "Your address is " + state.Email + ". If you forget your password, a code sent there lets you set a new one."
                + (state.Bounced ? " Mail to it bounced last time: put in an address that works." : "");
            _intro.ForeColor = state.Bounced ? Theme.Bad : Theme.Parchment;
            _addressLabel.Text = "Change it to";
            _address.PlaceholderText = "a new address";
        }
        else
        {
            _intro.Text = _prompted
                ? "Add an email address so you can get back in if you forget your password. Only you see it, and it is never shared."
                : "Add an email address to reset your password if you forget it. Only you see it, and it is never shared.";
            _intro.ForeColor = Theme.Parchment;
            if (state.Pending is not null && _address.Text.Length == 0)
                _address.Text = state.Pending;
        }
        bool pending = state.Pending is not null;
        // The code row shows only while some address is waiting for its code.
        _codeLabel.Visible = _code.Visible = _confirm.Visible = pending;

        _settingNews = true;
        _news.Checked = state.News;
        // The saved news choice is still shown, but it can only be changed once an address is
        // confirmed.
        _news.Enabled = state.Email is not null;
        _settingNews = false;
        _newsText.Text = state.Email is null
            ? "News by email, once your address is confirmed: new zones, big events, and a note when your home's upkeep runs low."
            : "News by email: new zones, big events, and a note when your home's upkeep runs low. A few a month at most.";
        _newsText.ForeColor = state.Email is null ? Theme.Muted : Theme.Parchment;
        // This matches the FormClosing rule, so the button reads Later exactly when closing will
        // send Later for a loaded state.
        _done.Text = _prompted && state.Email is null && state.Active ? "Later" : "Close";
        Invalidate();
    }

    private void Status(EmailResult result)
    {
        _status.Text = result.Text;
        _status.ForeColor = result.Ok ? Theme.Parchment : Theme.Bad;
    }

    private async Task SendAsync()
    {
        // Returns when there is no Api, or when the button is already disabled because a send is
        // in flight.
        if (_api is null || !_send.Enabled) return;
        _send.Enabled = false;
        var result = await _api.SetEmailAsync(_token, _address.Text.Trim());
        // Re-enabled before the result is checked, so a failed send can be tried again.
        _send.Enabled = true;
        Status(result);
        if (!result.Ok) return;
        // Reloading after a good send brings up the code row for the new pending address.
        Present(await _api.EmailStateAsync(_token));
        _code.Clear();
        _code.Focus();
    }

    private async Task ConfirmAsync()
    {
        if (_api is null || !_confirm.Enabled) return;
        _confirm.Enabled = false;
        var result = await _api.VerifyEmailAsync(_token, _code.Text.Trim());
        _confirm.Enabled = true;
        Status(result);
        if (!result.Ok) return;
        // With the box cleared, Present refills it only if an address is still pending, and
        // otherwise leaves it empty.
        _address.Text = "";
        _code.Clear();
        Present(await _api.EmailStateAsync(_token));
        // This replaces the text that Status set but keeps its success colour.
        _status.Text = "Confirmed. Tick News by email below if you would like it.";
    }

    private async Task NewsAsync()
    {
        if (_api is null || _settingNews) return;
        // Each tick or untick is sent at once, and the reply goes to the status line.
        Status(await _api.SetNewsAsync(_token, _news.Checked));
    }
}

/// <summary>Sends a code to a confirmed address, then sets a new password with that code.</summary>
public sealed class ForgotForm : PixelDialog
{
    private readonly Api? _api;
    private readonly TextBox _address, _password;
    private readonly Label _status;
    private readonly TextBox _code;
    private readonly Label _codeLabel, _passwordLabel;
    private readonly PixelButton _send, _reset;
    /// <summary>
    /// Set only when ResetAsync gets a token, just before the dialog closes with OK, so callers
    /// read it after that result.
    /// </summary>
    public AuthResponse? Result { get; private set; }

    public ForgotForm(Api? api, int ui = 2, Font? body = null, Font? bold = null) : base("Forgot password", 560, 440, ui, body, bold)
    {
        _api = api;
        var i = Inner;

        int y = i.Top;
        AddText("Enter the email address you confirmed on your account. We will send a code that lets you choose a new password.",
            i.Left, y, i.Width, Theme.Parchment, false);
        y += U(70);
        AddText("Email address", i.Left, y, i.Width, Theme.Candle, bold: true);
        _address = AddBox(i.Left, y + U(22), i.Width - U(150), "you@example.com");
        _send = AddButton("Send code", i.Left + i.Width - U(140), y + U(22), U(140));
        _send.Click += async (_, _) => await SendAsync();
        _address.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await SendAsync(); }
        };
        y += U(66);
        _codeLabel = AddText("Code from the email", i.Left, y, i.Width, Theme.Candle, bold: true);
        _code = AddBox(i.Left, y + U(22), U(170), "6 digits");
        _code.MaxLength = 6;
        y += U(66);
        _passwordLabel = AddText("New password (at least 8 characters)", i.Left, y, i.Width, Theme.Candle, bold: true);
        _password = AddBox(i.Left, y + U(22), i.Width - U(150), "", password: true);
        _reset = AddButton("Reset", i.Left + i.Width - U(140), y + U(22), U(140), primary: true);
        _reset.Click += async (_, _) => await ResetAsync();
        _password.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await ResetAsync(); }
        };
        y += U(62);
        _status = AddText("", i.Left, y, i.Width, Theme.Muted);
        // The form opens with only the address row; the rest waits for a successful send.
        ShowCodeStep(false);

        Shown += (_, _) =>
        {
            if (_api is null)
            {
                // The design capture shows a typical mid-flow state instead of an empty form.
                _address.Text = "wanderer@example.com";
                ShowCodeStep(true);
                _status.Text = "If that address belongs to an account, a code is on its way. It works for 15 minutes.";
            }
            _address.Focus();
        };
    }

    private void ShowCodeStep(bool show)
    {
        // The address box and Send button are not in this list, so they stay visible in both
        // steps.
        foreach (Control c in new Control[] { _codeLabel, _code, _passwordLabel, _password, _reset })
            c.Visible = show;
        Invalidate();
    }

    private async Task SendAsync()
    {
        if (_api is null || !_send.Enabled) return;
        _send.Enabled = false;
        // The request carries only the address, since the user is not logged in here.
        var result = await _api.ForgotAsync(_address.Text.Trim());
        _send.Enabled = true;
        _status.Text = result.Text;
        _status.ForeColor = result.Ok ? Theme.Parchment : Theme.Bad;
        if (!result.Ok) return;
        ShowCodeStep(true);
        _code.Focus();
    }

    private async Task ResetAsync()
    {
        if (_api is null || !_reset.Enabled) return;
        _reset.Enabled = false;
        // The address and code are trimmed, but the password is sent exactly as typed.
        var r = await _api.ResetAsync(_address.Text.Trim(), _code.Text.Trim(), _password.Text);
        _reset.Enabled = true;
        // Success is judged by a returned token rather than an Ok flag. Without one, the server's
        // error is shown, or fallback text if there is none.
        if (r.Token is null)
        {
            _status.Text = r.Error ?? "That did not work";
            _status.ForeColor = Theme.Bad;
            return;
        }
        // The password box is emptied before Result is set and the dialog closes.
        _password.Text = "";
        Result = r;
        DialogResult = DialogResult.OK;
        Close();
    }
}

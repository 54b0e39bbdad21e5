/*
 * Runs a borderless launcher window that scales itself from the screen DPI and lays out a news
 * panel, an account panel, a progress bar and a Play button over animated key art. When the window
 * is shown, it does one of three things: stages a preview, hands over to or offers an install, or
 * runs StartAsync. StartAsync loads the stored session, the sign-up rules and the news, then
 * updates the launcher and the game files. Login, registration, password reset and logout each
 * change _session and then call ShowLoggedIn, which re-lays out the account controls and
 * recomputes Play through UpdatePlay. The install panel covers both windows and hides their
 * controls while it is shown.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using Font = System.Drawing.Font;
using Label = System.Windows.Forms.Label;
using MouseEventArgs = System.Windows.Forms.MouseEventArgs;
using PointF = System.Drawing.PointF;

namespace SpaceMMO.Launcher;

/// <summary>
/// Implements IMessageFilter so PreFilterMessage can see mouse-wheel messages for the whole
/// application before any control receives them.
/// </summary>
public sealed class LauncherForm : Form, IMessageFilter
{
    // The news text scrolls with a pixel-art bar beside it.
    private PixelScrollBar _newsScroll;

    /// <summary>
    /// One client is shared by the updater and by every dialog opened from this form.
    /// </summary>
    readonly Api _api = new();
    /// <summary>
    /// Created in the constructor so it can be given the same _api instance.
    /// </summary>
    readonly Updater _updater;
    readonly Panel _newsClip = new();
    readonly RichTextBox _news = new();
    readonly TextBox _username = new(), _password = new(), _invite = new();
    readonly Label _usernameLabel = new(), _passwordLabel = new(), _inviteLabel = new();
    readonly PixelButton _login = new();
    /// <summary>
    /// Links made through Theme.Link get their text there; the others get text in BuildLoginPanel
    /// or SetRegistering.
    /// </summary>
    readonly LinkLabel _toggleInvite = new(), _logout = new(), _invites = Theme.Link("Invite friends"), _emailLink = Theme.Link("Email and news"), _forgot = Theme.Link("Forgot password?");
    readonly Label _loggedIn = new();
    readonly Label _status = new();
    readonly PixelButton _play = new(), _close = new(), _minimise = new();
    readonly Panel _installPanel = new();
    readonly TextBox _installDir = new();
    readonly CheckBox _desktopShortcut = new() { Text = "Desktop shortcut", Checked = true, AutoSize = true };
    readonly CheckBox _startShortcut = new() { Text = "Start menu shortcut", Checked = true, AutoSize = true };
    readonly CheckBox _terms = new();
    readonly PixelButton _back = new();
    readonly LinkLabel _termsText = new();
    /// <summary>
    /// Holds Api.DefaultSignup until StartAsync fetches the server's rules; SetTermsText,
    /// SetRegistering and SubmitAsync all read it.
    /// </summary>
    SignupInfo _signup = Api.DefaultSignup;
    /// <summary>
    /// False only after an email state reports an inactive account, which keeps Play disabled;
    /// logout and in-game logout reset it to true.
    /// </summary>
    bool _active = true;
    readonly LinkLabel _uninstall = Theme.Link("Uninstall");
    /// <summary>
    /// Stays empty until an update run succeeds, and is passed to Updater.StartGame.
    /// </summary>
    string _gameVersion = "";

    /// <summary>
    /// _art is the client pixels per key-art pixel, and _ui is the scale for pixel fonts and
    /// frames; both are fixed in the constructor.
    /// </summary>
    readonly int _art, _ui;
    readonly Font _body, _bold, _big, _title;
    /// <summary>
    /// Client-pixel rectangles built with U, which OnPaint draws and the panels lay out inside.
    /// </summary>
    Rectangle _newsWindow, _accountWindow, _progressBar;
    /// <summary>
    /// A fraction from 0 to 1 for the progress bar; OnPaint clamps it, so out-of-range values only
    /// draw as empty or full.
    /// </summary>
    float _progress;
    /// <summary>
    /// Chooses between the log-in layout and the create-account layout in SetRegistering and
    /// SubmitAsync.
    /// </summary>
    bool _registering;
    /// <summary>
    /// Set from whether the game executable exists after an update attempt; one of the three
    /// conditions in UpdatePlay.
    /// </summary>
    bool _filesReady;
    (string Username, string Token)? _session;
    /// <summary>
    /// Non-null only through the preview constructor; it is set after the parameterless constructor
    /// has run, but before Shown can fire, so the Shown handler sees it.
    /// </summary>
    readonly PreviewOptions? _preview;
    /// <summary>
    /// Install shows the install panel, ShotPath asks for a screenshot and a close, LoggedOut drops
    /// the fake session, and Dialog picks a dialog to open.
    /// </summary>
    public sealed record PreviewOptions(bool Install, string? ShotPath, bool LoggedOut = false, string? Dialog = null);

    /// <summary>
    /// The non-client left-button-down message and the caption hit-test code, used by Drag to start
    /// a window move.
    /// </summary>
    const int WmNcLButtonDown = 0xA1, HtCaption = 2;

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);

    /// <summary>
    /// Runs the full parameterless constructor first, so the layout is identical to a normal start.
    /// </summary>
    public LauncherForm(PreviewOptions preview) : this()
    {
        _preview = preview;
    }

    /// <summary>
    /// Converts layout units, written for a scale of 3, to client pixels: U(24) is 24 at _art 3 and
    /// 32 at _art 4.
    /// </summary>
    private int U(float x) => (int)Math.Round(x * _art / 3f);

    /// <summary>
    /// Builds every control in code and sizes all of them from _art and _ui.
    /// </summary>
    public LauncherForm()
    {
        _updater = new Updater(_api);
        Text = "Mercy's Wake";
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        // Scaling is done by hand through _art and _ui, so WinForms auto-scaling is switched off
        // to avoid scaling twice.
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        DoubleBuffered = true;
        BackColor = Theme.Soot;
        ForeColor = Theme.Parchment;

        // The ratio of the screen DPI to the 96 DPI baseline.
        float dpi = CreateGraphics().DpiX / 96f;

        // For example, at 96 DPI, 3f × 1.0 rounds to 3, giving _ui 2 and a 960×540 client. At 120
        // DPI, 3.75 rounds to 4, giving _ui round(2.67) = 3 and a 1280×720 client; the clamp keeps
        // _art between 3 and 6.
        _art = Math.Clamp((int)Math.Round(3f * dpi), 3, 6);
        _ui = Math.Max(2, (int)Math.Round(2f * _art / 3f));
        ClientSize = new Size(320 * _art, 180 * _art);
        _body = Pixel.Font(8 * _ui);
        _bold = Pixel.Font(8 * _ui, bold: true);
        _big = Pixel.Font(12 * _ui, bold: true);
        _title = Pixel.Font(16 * _ui, bold: true);
        Font = _body;

        _accountWindow = new Rectangle(U(24), U(84), U(320), U(338));
        _newsWindow = new Rectangle(U(364), U(222), U(572), U(200));
        _progressBar = new Rectangle(U(24), U(468), U(640), U(20));
        // Pressing on the bare form background drags the window, because the form has no title
        // bar.
        MouseDown += (_, e) => Drag(e);

        SetButton(_close, "x", false);
        // The window buttons are placed from the right edge, so they follow the width that _art
        // sets.
        _close.SetBounds(ClientSize.Width - U(34), U(10), U(24), U(22));
        _close.Click += (_, _) => Close();
        SetButton(_minimise, "-", false);
        _minimise.SetBounds(ClientSize.Width - U(62), U(10), U(24), U(22));
        _minimise.Click += (_, _) => WindowState = FormWindowState.Minimized;
        Controls.Add(_close);
        Controls.Add(_minimise);

        // The news text fills the titled window's interior, minus a margin and the width of the
        // pixel scroll bar.
        var newsInner = Inner(_newsWindow, titled: true);
        int newsBar = U(12);
        _newsClip.SetBounds(newsInner.Left + U(6), newsInner.Top + U(4), newsInner.Width - U(18) - newsBar, newsInner.Height - U(8));
        _newsClip.BackColor = Theme.Soot;
        _newsClip.Controls.Add(_news);
        // The box is wider than its clip panel by the system scroll-bar width plus 2, so its own
        // scroll bar falls outside the panel and is clipped away.
        _news.SetBounds(0, 0, _newsClip.Width + SystemInformation.VerticalScrollBarWidth + 2, _newsClip.Height);
        _news.ReadOnly = true;
        _news.BorderStyle = BorderStyle.None;
        // The vertical bar is forced on, so it always takes up the width that the line above
        // pushes out of view.
        _news.ScrollBars = RichTextBoxScrollBars.ForcedVertical;
        _news.BackColor = Theme.Soot;
        _news.ForeColor = Theme.Parchment;
        _news.Font = _body;
        _news.Text = "Loading news...";
        _news.TabStop = false;
        Controls.Add(_newsClip);

        // The custom bar gets the news box and the UI scale, and sits U(4) to the right of the
        // clip panel.
        _newsScroll = new PixelScrollBar(_news) { PixelScale = _ui };
        _newsScroll.SetBounds(_newsClip.Right + U(4), _newsClip.Top, newsBar, _newsClip.Height);
        Controls.Add(_newsScroll);
        // People scroll while the pointer is over the news window, not only over the text, so wheel
        // messages aimed at it are handed to the news box.
        Application.AddMessageFilter(this);
        // The filter is registered application-wide, so it is removed on close, which stops the
        // loop from calling into a closed form.
        FormClosed += (_, _) => Application.RemoveMessageFilter(this);

        // Builds the login panel before the install panel, so the install panel's BringToFront
        // puts it above the account controls.
        BuildLoginPanel();
        BuildInstallPanel();

        StartLife();

        _uninstall.Location = new Point(U(24), U(508));
        _uninstall.Font = _body;
        _uninstall.LinkColor = Theme.Muted;
        _uninstall.BackColor = Color.Transparent;
        _uninstall.LinkClicked += (_, _) => Uninstall();
        Controls.Add(_uninstall);

        _status.SetBounds(U(24), U(440), U(640), U(24));
        _status.Font = _body;
        _status.ForeColor = Theme.Parchment;
        _status.BackColor = Color.Transparent;
        _status.TextAlign = ContentAlignment.MiddleLeft;
        _status.AutoEllipsis = true;
        Controls.Add(_status);

        SetButton(_play, "Play", true);
        _play.Font = _big;
        _play.SetBounds(U(700), U(436), U(236), U(62));
        // Stays disabled until UpdatePlay finds a session, ready files and an active account.
        _play.Enabled = false;
        _play.Click += (_, _) => Play();
        Controls.Add(_play);

        // With preview options, only the staged state is shown. Otherwise, if NeedsInstall returns
        // true, this copy has either handed over and closed or is showing the install panel, and
        // Install starts StartAsync later.
        Shown += async (_, _) =>
        {
            if (_preview is { } preview)
            {
                await PreviewAsync(preview);
                return;
            }
            if (NeedsInstall())
            {
                return;
            }
            await StartAsync();
        };
    }

    /// Stages a state for the designers and screenshots, and for no one else.
    private async Task PreviewAsync(PreviewOptions preview)
    {
        // Kept on top, so the screen capture below takes the launcher rather than whatever covers
        // it.
        TopMost = true;
        if (preview.Install)
        {
            ShowInstall(true);
            SetStatus("Choose an install folder to begin.");
        }
        else
        {
            SetNews(string.Join(Environment.NewLine,
                "25 September: clans",
                "- Found a clan for 500 scrip (L): pick a name and a tag of 2 to 4 letters.",
                "- Officers invite and remove members and set the message of the day.",
                "",
                "25 September: groups",
                "- Team up: /invite NAME, up to five. Kills near your group count for everyone.",
                "- A group panel shows health and whereabouts.",
                "",
                "25 September: friends",
                "- A friends list (F): see who is online and where, whisper them with one click.",
                "- An ignore list: their chat, whispers and trade invites never reach you.",
                "",
                "25 September: chat",
                "- Press Enter to talk. Local chat shows over your head; /t town, /g global, /w NAME whispers."));
            SetStatus("Downloading SpaceMMO_Data/resources.assets (38 MB of 120 MB)");
            SetProgress(0.32f);
            // The preview fakes ready files and, unless LoggedOut is set, a session, so Play shows
            // as enabled.
            _filesReady = true;
            _session = preview.LoggedOut ? null : ("Rowan", "preview");
            ShowLoggedIn();
            // "register" opens the sign-up layout, "forgot" opens the reset dialog, and any other
            // non-null value opens the email prompt.
            if (preview.Dialog == "register") SetRegistering(true);
            else if (preview.Dialog != null)
            {
                // These dialogs get null in place of _api.
                Form form = preview.Dialog == "forgot"
                    ? new ForgotForm(null, _ui, _body, _bold)
                    : new EmailForm(null, "", prompted: true, _ui, _body, _bold);
                form.StartPosition = FormStartPosition.Manual;
                // Centres the dialog over the launcher so it appears inside the captured area.
                form.Location = new Point(Left + (Width - form.Width) / 2, Top + (Height - form.Height) / 2);
                form.TopMost = true;
                form.Show(this);
            }
        }
        if (preview.ShotPath == null)
        {
            return;
        }
        // Waits so the dialog and the animation have painted before the capture.
        await Task.Delay(1500);
        // Copies the screen, not the form's own drawing, so dialogs over the client area appear in
        // the shot too.
        var bounds = RectangleToScreen(ClientRectangle);
        using var shot = new Bitmap(bounds.Width, bounds.Height);
        using (var g = Graphics.FromImage(shot))
        {
            g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
        }
        shot.Save(preview.ShotPath);
        Close();
    }

    /// <summary>
    /// Returning true consumes the message; returning false lets it go on to its target as usual.
    /// </summary>
    public bool PreFilterMessage(ref Message m)
    {
        // Wheel messages over the news area, scroll bar included, go to the news box.
        if (m.Msg != 0x20A || !_newsClip.Visible || _news.IsDisposed)
        {
            return false;
        }
        // The area covers the clip panel, the U(4) gap, the U(12) bar and a little beyond it,
        // measured in screen coordinates to match Cursor.Position.
        var over = new Rectangle(_newsClip.PointToScreen(Point.Empty), new Size(_newsClip.Width + _newsScroll.Width + U(8), _newsClip.Height));
        // Wheel messages already sent to the news box reach it on their own, so only messages
        // aimed at other windows under the pointer are redirected.
        if (!over.Contains(Cursor.Position) || m.HWnd == _news.Handle)
        {
            return false;
        }
        // Forwards the original wheel delta and pointer position unchanged.
        SendMessage(_news.Handle, 0x20A, m.WParam, m.LParam);
        return true;
    }

    /// <summary>
    /// Takes off the pixel frame: 7 UI pixels left and top, 6 right and bottom, plus an 18-pixel
    /// title bar. At _ui 2, a titled window loses 50 pixels at the top.
    /// </summary>
    Rectangle Inner(Rectangle window, bool titled)
    {
        return Rectangle.FromLTRB(window.Left + 7 * _ui, window.Top + 7 * _ui + (titled ? 18 * _ui : 0), window.Right - 6 * _ui, window.Bottom - 6 * _ui);
    }

    /// <summary>
    /// The drawing order sets the layering: key art, glows and motes, a dark strip behind the
    /// bottom controls, the title, the window frames, then the progress bar.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Pixel.Crisp(g);

        // Without the key-art image, only BackColor shows behind the lamps and motes.
        if (Pixel.Get("keyart") is { } art)
        {
            g.DrawImage(art, new Rectangle(0, 0, 320 * _art, 180 * _art));
        }

        PaintLife(g);
        using (var frost = new SolidBrush(Color.FromArgb(160, Theme.Void)))
        {
            // A translucent band from U(430) down darkens the art behind the status line, progress
            // bar and Play button.
            g.FillRectangle(frost, 0, U(430), ClientSize.Width, ClientSize.Height - U(430));
        }

        Pixel.Text(g, "MERCY'S WAKE", _title, Theme.Candle, new Rectangle(U(24), U(14), U(600), U(44)), _ui);
        Pixel.Text(g, "TALES OF THE AFTERCRASH   LAUNCHER " + Updater.LauncherVersion, _body, Theme.DullBrass,
            new Rectangle(U(28), U(58), U(700), U(20)), Math.Max(1, _ui / 2));

        // While the install panel is visible it covers both windows, which are then not drawn.
        if (!_installPanel.Visible)
        {
            Pixel.Window(g, _newsWindow, "News", _ui, _bold);
            Pixel.Window(g, _accountWindow, "Account", _ui, _bold);
            foreach (var box in new Control[] { _username, _password, _invite })
            {
                if (box.Visible)
                {
                    // The inset frame is drawn only around visible fields, so the hidden invite
                    // field leaves no empty frame.
                    Pixel.Nine(g, "inset", Rectangle.Inflate(box.Bounds, U(4), U(4)), _ui);
                }
            }
        }

        Pixel.Nine(g, "bar", _progressBar, _ui);
        // Fills the bar's interior by the clamped fraction: a 640-wide bar at _ui 2 with _progress
        // 0.32 fills (640 − 4) × 0.32 = 203 pixels.
        int fill = (int)((_progressBar.Width - 2 * _ui) * Math.Clamp(_progress, 0f, 1f));
        if (fill > 0)
        {
            var bar = new Rectangle(_progressBar.Left + _ui, _progressBar.Top + _ui, fill, _progressBar.Height - 2 * _ui);
            using var body = new SolidBrush(Theme.Brass);
            using var top = new SolidBrush(Theme.Candle);
            using var bottom = new SolidBrush(Theme.DullBrass);
            g.FillRectangle(body, bar);
            // One UI pixel of highlight on top and one of shade at the bottom give the fill a
            // bevel.
            g.FillRectangle(top, bar.Left, bar.Top, bar.Width, _ui);
            g.FillRectangle(bottom, bar.Left, bar.Bottom - _ui, bar.Width, _ui);
        }
    }

    // Flickering lamp glows over the key art, in art pixels: centre and radius.
    static readonly (PointF At, float Radius)[] Lamps =
    {
        (new PointF(172, 86), 26), (new PointF(283, 35), 18), (new PointF(230, 53), 30), (new PointF(200, 66), 20),
    };

    /// <summary>
    /// The time base for both the lamp flicker and the mote drift.
    /// </summary>
    readonly Stopwatch _lifeClock = Stopwatch.StartNew();
    /// <summary>
    /// Ticks about 15 times a second on the UI thread.
    /// </summary>
    readonly System.Windows.Forms.Timer _lifeTimer = new() { Interval = 66 };
    /// <summary>
    /// Each mote has a position in key-art pixels, a fall speed, a sideways sway amplitude, a sway
    /// phase, a size of 1 or 2, and a colour.
    /// </summary>
    readonly List<(PointF At, float Rise, float Sway, float Phase, int Px, Color Colour)> _motes = new();
    readonly Random _lifeRandom = new();
    /// <summary>
    /// The clock time of the previous tick, used to work out the step length.
    /// </summary>
    double _lastLife;

    /// <summary>
    /// Seeds 50 motes at random points in the 320×180 art. Fall speed is 4 to 14 art pixels a
    /// second, sway is 1 to 4, and about 30% of them are size 2.
    /// </summary>
    void StartLife()
    {
        for (int i = 0; i < 50; i++)
        {
            _motes.Add((
                new PointF((float)_lifeRandom.NextDouble() * 320f, (float)_lifeRandom.NextDouble() * 180f),
                4 + (float)_lifeRandom.NextDouble() * 10, 1 + (float)_lifeRandom.NextDouble() * 3, (float)(_lifeRandom.NextDouble() * 6.28),
                _lifeRandom.NextDouble() < 0.3 ? 2 : 1,
                Color.FromArgb(90 + _lifeRandom.Next(90), _lifeRandom.NextDouble() < 0.5 ? ColorTranslator.FromHtml("#44493f") : Theme.Muted)));
        }
        _lifeTimer.Tick += OnLife;
        _lifeTimer.Start();
        // The timer is disposed when the form closes, so ticks stop with it.
        FormClosed += (_, _) => _lifeTimer.Dispose();
    }

    void OnLife(object? _, EventArgs __)
    {
        // Nothing moves while the form is minimised; _lastLife is not updated, so the step after
        // restoring is capped below.
        if (WindowState == FormWindowState.Minimized)
        {
            return;
        }
        double t = _lifeClock.Elapsed.TotalSeconds;
        // Caps the step at 0.2 s, so after a long pause the motes move at most 0.2 s worth instead
        // of jumping.
        float dt = (float)Math.Min(0.2, t - _lastLife);
        _lastLife = t;
        for (int i = 0; i < _motes.Count; i++)
        {
            var m = _motes[i];
            // Motes drift left at 1.2 art pixels a second, plus a sine sway scaled by Sway.
            float x = m.At.X + ((float)Math.Sin(t * 0.7 + m.Phase) * m.Sway - 1.2f) * dt;
            float y = m.At.Y + m.Rise * dt;
            // Past the bottom edge, a mote respawns just above the top at a random x up to 340,
            // slightly beyond the art, since motes drift left.
            if (y > 182f)
            {
                x = (float)_lifeRandom.NextDouble() * 340f;
                y = -2;
            }
            // Off the left edge, a mote wraps round to the right side.
            if (x < -2)
            {
                x += 324f;
            }
            // The list holds value tuples, so the moved copy has to be written back.
            _motes[i] = m with { At = new PointF(x, y) };
        }
        // Repaints only the area above the dark band, and false leaves child controls alone.
        Invalidate(new Rectangle(0, 0, ClientSize.Width, U(430)), false);
    }

    /// <summary>
    /// Works from the current clock reading alone, so any repaint shows the lamps at the right
    /// point in their flicker.
    /// </summary>
    void PaintLife(Graphics g)
    {
        double t = _lifeClock.Elapsed.TotalSeconds;
        for (int i = 0; i < Lamps.Length; i++)
        {
            var (at, radius) = Lamps[i];
            // A base of 0.45, a slow product wave of ±0.30 and a fast ±0.10 flicker keep the value
            // between 0.05 and 0.85. The alpha is that times 150; at 0.45 it is 67.
            double flame = 0.45 + 0.30 * Math.Sin(t * 2.3 + i * 1.7) * Math.Sin(t * 0.9 + i) + 0.10 * Math.Sin(t * 11 + i * 3);
            // The glow's diameter is the lamp radius times _art: radius 26 at _art 3 gives a
            // 78-pixel glow.
            float r = radius * _art / 2f;
            var p = new PointF(at.X * _art, at.Y * _art);
            using var path = new GraphicsPath();
            path.AddEllipse(p.X - r, p.Y - r, r * 2, r * 2);
            // The radial brush fades from the candle colour at the centre to fully transparent at
            // the edge.
            using var b = new PathGradientBrush(path) { CenterColor = Color.FromArgb((int)(Math.Clamp(flame, 0, 1) * 150), Theme.Candle), SurroundColors = new[] { Color.FromArgb(0, Theme.Candle) } };
            g.FillEllipse(b, p.X - r, p.Y - r, r * 2, r * 2);
        }
        foreach (var m in _motes)
        {
            using var b = new SolidBrush(m.Colour);
            // At _art 3, a size-1 mote is 3/2 + 1 = 2 pixels square and a size-2 mote is 4.
            g.FillRectangle(b, (int)(m.At.X * _art), (int)(m.At.Y * _art), m.Px * _art / 2 + 1, m.Px * _art / 2 + 1);
        }
    }

    /// <summary>
    /// Only the left button starts a drag. Releasing capture and posting a caption click hands the
    /// move over to Windows' own title-bar dragging.
    /// </summary>
    void Drag(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
        {
            return;
        }
        ReleaseCapture();
        SendMessage(Handle, WmNcLButtonDown, HtCaption, IntPtr.Zero);
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.Style |= 0x20000; // minimise box still works on a borderless window
            cp.ClassStyle |= 0x20000; // CS_DROPSHADOW: a shadow around the borderless window
            return cp;
        }
    }

    #region The account panel

    /// <summary>
    /// Stacks the account controls down one column, with AddField advancing y. The positions given
    /// here to _login, _back, _toggleInvite and _forgot are placeholders that SetRegistering
    /// replaces.
    /// </summary>
    private void BuildLoginPanel()
    {
        var inner = Inner(_accountWindow, titled: true);
        int x = inner.Left + U(10), width = inner.Width - U(20);
        int y = inner.Top + U(10);

        _loggedIn.SetBounds(x, y, width, U(52));
        _loggedIn.Font = _bold;
        _loggedIn.ForeColor = Theme.Candle;
        _loggedIn.BackColor = Theme.Soot;
        Controls.Add(_loggedIn);

        _usernameLabel.Text = "Name";
        AddField(_usernameLabel, _username, x, width, ref y);
        _passwordLabel.Text = "Password";
        AddField(_passwordLabel, _password, x, width, ref y);
        _password.UseSystemPasswordChar = true;
        _inviteLabel.Text = "Email address";   // open sign-up: an invite code when signups close
        AddField(_inviteLabel, _invite, x, width, ref y);

        // The checkbox sits in the space left after the three fields, raised U(8) to line up with
        // the first line of its text.
        _terms.SetBounds(x, y - U(8), U(20), U(20));
        _terms.BackColor = Theme.Soot;
        _terms.FlatStyle = FlatStyle.Flat;
        _terms.FlatAppearance.BorderColor = Theme.DullBrass;
        _terms.FlatAppearance.CheckedBackColor = Theme.Iron;
        _terms.AccessibleName = "I am 16 or older and accept the Terms and Privacy Policy";
        Controls.Add(_terms);
        StyleLink(_termsText);
        _termsText.AutoSize = false;
        _termsText.SetBounds(x + U(24), y - U(10), width - U(24), U(56));
        _termsText.LinkColor = Theme.Candle;
        _termsText.ForeColor = Theme.Parchment;
        _termsText.LinkClicked += (_, e) =>
        {
            // Links whose data is a string open in the default browser. A link without a string
            // URL toggles the checkbox instead, like clicking its label.
            if (e.Link?.LinkData is string url)
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            else
            {
                _terms.Checked = !_terms.Checked;
            }
        };
        Controls.Add(_termsText);
        SetTermsText();

        SetButton(_login, "Log in", false);
        _login.Font = _bold;
        _login.SetBounds(x, y + U(4), width, U(34));
        // The fields submit on Enter themselves, so the form has no default button.
        _login.Click += async (_, _) => await SubmitAsync();
        Controls.Add(_login);

        SetButton(_back, "Back", false);
        _back.SetBounds(x + width - U(84), y + U(4), U(84), U(34));
        _back.Click += (_, _) => SetRegistering(false);
        Controls.Add(_back);

        StyleLink(_toggleInvite);
        _toggleInvite.Location = new Point(x, y + U(48));
        _toggleInvite.LinkClicked += (_, _) => SetRegistering(!_registering);
        Controls.Add(_toggleInvite);

        _logout.Text = "Log out";
        StyleLink(_logout);
        // The logged-in links sit at fixed offsets below the "Logged in as" label, which takes the
        // place of the username and password fields.
        _logout.Location = new Point(x, inner.Top + U(80));
        _logout.LinkClicked += async (_, _) => await LogoutAsync();
        Controls.Add(_logout);

        StyleLink(_invites);
        _invites.Location = new Point(x, inner.Top + U(110));
        _invites.LinkClicked += (_, _) =>
        {
            // Without a session the link does nothing; it is hidden then anyway.
            if (_session is { } s)
            {
                using (var form = new InvitesForm(_api, s.Token, _ui, _body, _bold))
                    form.ShowDialog(this);
            }
        };
        Controls.Add(_invites);

        StyleLink(_emailLink);
        _emailLink.Location = new Point(x, inner.Top + U(140));
        _emailLink.LinkClicked += (_, _) =>
        {
            if (_session is not { } s)
            {
                return;
            }
            using (var form = new EmailForm(_api, s.Token, false, _ui, _body, _bold))
                form.ShowDialog(this);
            // Refresh whether play is allowed once the dialog has closed.
            BeginInvoke(async () =>
            {
                // Re-reads the email state after the dialog, since confirming a code there can
                // change whether Play is allowed; a null state leaves _active as it was.
                var state = await _api.EmailStateAsync(s.Token);
                if (state != null)
                {
                    ShowActive(state);
                }
            });
        };
        Controls.Add(_emailLink);

        StyleLink(_forgot);
        _forgot.LinkColor = Theme.Muted;   // low-key: not everyone has hit trouble
        _forgot.LinkClicked += (_, _) => Forgot();
        Controls.Add(_forgot);

        // Applies the log-in layout, which positions and shows the mode-dependent controls.
        SetRegistering(false);
    }

    void StyleLink(LinkLabel link)
    {
        link.Font = _body;
        link.AutoSize = true;
        link.LinkColor = Theme.Candle;
        link.ActiveLinkColor = Theme.Parchment;
        link.BackColor = Theme.Soot;
        link.LinkBehavior = LinkBehavior.HoverUnderline;   // these are buttons wearing a link's clothes
    }

    /// <summary>
    /// Each field takes U(52) of height: the label at y and the box U(24) below it.
    /// </summary>
    private void AddField(Label label, TextBox box, int x, int width, ref int y)
    {
        label.Location = new Point(x, y);
        label.AutoSize = true;
        label.Font = _body;
        label.ForeColor = Theme.Muted;
        label.BackColor = Theme.Soot;
        Controls.Add(label);

        // The box sits inside the recessed rectangle that OnPaint draws around it, with a few pixels
        // of dark showing either side.
        box.SetBounds(x + U(4), y + U(24), width - U(8), U(20));
        box.BackColor = Theme.Field;
        box.ForeColor = Theme.Parchment;
        box.BorderStyle = BorderStyle.None;
        box.Font = _body;
        box.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Stops the key from reaching the box; SubmitAsync guards against repeated
                // submissions.
                e.SuppressKeyPress = true;
                await SubmitAsync();
            }
        };
        Controls.Add(box);
        y += U(52);
    }

    void SetButton(PixelButton button, string text, bool primary)
    {
        button.Text = text;
        button.Primary = primary;
        button.PixelScale = _ui;
        button.Font = _bold;
    }

    /// <summary>
    /// The panel covers the union of the news and account windows, so its children are positioned
    /// relative to that area.
    /// </summary>
    private void BuildInstallPanel()
    {
        var area = Rectangle.Union(_newsWindow, _accountWindow);
        _installPanel.Bounds = area;
        _installPanel.Visible = false;
        _installPanel.Paint += (_, e) =>
        {
            Pixel.Crisp(e.Graphics);
            var b = new Rectangle(Point.Empty, _installPanel.Size);
            Pixel.Window(e.Graphics, b, "Install", _ui, _bold);
            Pixel.Nine(e.Graphics, "inset", Rectangle.Inflate(_installDir.Bounds, U(4), U(4)), _ui);
        };
        // DoubleBuffered is protected on Panel, so it is set through reflection to stop the
        // custom-painted frame from flickering.
        typeof(Panel).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .SetValue(_installPanel, true);
        Controls.Add(_installPanel);
        // Brought to the front, so it sits above the account and news controls when visible.
        _installPanel.BringToFront();

        int x = U(28), y = U(60);
        var title = new Label { Text = "Where should Mercy's Wake be installed?", Font = _bold, ForeColor = Theme.Candle, BackColor = Theme.Soot, AutoSize = true, Location = new Point(x, y) };
        var blurb = new Label { Text = "About 3.5 GB, in a MercysWake folder inside the one you pick.", Font = _body, ForeColor = Theme.Muted, BackColor = Theme.Soot, AutoSize = true, Location = new Point(x, y + U(30)) };
        _installDir.SetBounds(x + U(4), y + U(76), U(600), U(20));
        _installDir.BackColor = Theme.Field;
        _installDir.ForeColor = Theme.Parchment;
        _installDir.BorderStyle = BorderStyle.None;
        _installDir.Font = _body;
        _installDir.Text = Installer.DefaultDir;
        var browse = new PixelButton();
        SetButton(browse, "Browse", false);
        browse.SetBounds(x + U(624), y + U(68), U(140), U(36));
        browse.Click += (_, _) =>
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "Choose where to install Mercy's Wake",
                UseDescriptionForTitle = true,
                SelectedPath = Path.GetDirectoryName(_installDir.Text) ?? "",
            };
            // Only a confirmed choice changes the folder; cancelling keeps the typed path.
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                _installDir.Text = Installer.Normalise(dialog.SelectedPath);
            }
        };
        foreach (var box in new[] { _desktopShortcut, _startShortcut })
        {
            box.Font = _body;
            box.ForeColor = Theme.Parchment;
            box.BackColor = Theme.Soot;
            box.FlatStyle = FlatStyle.Flat;
            box.FlatAppearance.BorderColor = Theme.DullBrass;
            box.FlatAppearance.CheckedBackColor = Theme.Iron;
        }
        _desktopShortcut.Location = new Point(x, y + U(128));
        _startShortcut.Location = new Point(x + U(300), y + U(128));
        var install = new PixelButton();
        SetButton(install, "Install", true);
        install.Font = _big;
        install.SetBounds(x, y + U(180), U(220), U(52));
        install.Click += (_, _) => Install();
        // These controls belong to the panel, so they show and hide with it.
        _installPanel.Controls.AddRange(new Control[] { title, blurb, _installDir, browse, _desktopShortcut, _startShortcut, install });
    }

    /// <summary>
    /// Showing the panel only ever hides the other controls. Hiding it restores _news directly and
    /// leaves the others to ShowLoggedIn and SetRegistering, which recompute each control's
    /// visibility from the session and the mode.
    /// </summary>
    private void ShowInstall(bool show)
    {
        _installPanel.Visible = show;
        // The clip panel and the scroll bar are switched explicitly, because the wheel filter and
        // the layout both check the clip panel's visibility.
        _newsClip.Visible = _newsScroll.Visible = !show;
        var rest = new Control[] { _news, _loggedIn, _username, _password, _invite, _usernameLabel, _passwordLabel, _inviteLabel,
            _login, _toggleInvite, _logout, _invites, _emailLink, _forgot, _terms, _termsText, _back };
        foreach (var control in rest)
        {
            control.Visible = !show && control.Visible;
        }
        // _installPanel.Visible is already false here, so SetRegistering, run through
        // ShowLoggedIn, can show the toggle and forgot links again.
        if (!show)
        {
            _news.Visible = true;
            ShowLoggedIn();
        }
        Invalidate();
    }

    /// <summary>
    /// Installs to the chosen folder. If the resulting exe is a different file from this one, it
    /// starts that copy and closes; otherwise it carries on in place with StartAsync.
    /// </summary>
    private void Install()
    {
        try
        {
            string exe = Installer.Install(_installDir.Text, _desktopShortcut.Checked, _startShortcut.Checked);
            if (!Path.GetFullPath(exe).Equals(Path.GetFullPath(Environment.ProcessPath!), StringComparison.OrdinalIgnoreCase))
            {
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false });
                Close();
                return;
            }
            ShowInstall(false);
            // Fire-and-forget: StartAsync reports its own failures in the status line.
            _ = StartAsync();
        }
        catch (Exception e)
        {
            // Any install failure is shown in the status line, and the panel stays open for
            // another attempt.
            SetStatus(e.Message, error: true);
        }
    }

    /// <summary>
    /// Asks for confirmation first; on success the launcher closes, and on failure the message asks
    /// the player to close the game.
    /// </summary>
    private void Uninstall()
    {
        if (MessageBox.Show(this, "Remove Mercy's Wake from this PC? This deletes the game, the shortcuts and your saved login. Your characters are kept on the server.",
            "Uninstall Mercy's Wake", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }
        try
        {
            Installer.Uninstall();
            Close();
        }
        catch (Exception e)
        {
            SetStatus($"Could not uninstall: {e.Message}. Close the game and try again.", error: true);
        }
    }
    #endregion

    /// <summary>
    /// The link ranges come from where the words fall in the built text: with MinimumAge 16,
    /// "Terms" starts at index 32 and covers 5 characters. It must be rerun whenever _signup
    /// changes.
    /// </summary>
    void SetTermsText()
    {
        var text = $"I am {_signup.MinimumAge} or older and accept the Terms and Privacy Policy";
        _termsText.Text = text;
        _termsText.Links.Clear();
        _termsText.Links.Add(text.IndexOf("Terms", StringComparison.Ordinal), "Terms".Length, _signup.Terms);
        _termsText.Links.Add(text.IndexOf("Privacy Policy", StringComparison.Ordinal), "Privacy Policy".Length, _signup.Privacy);
    }

    /// <summary>
    /// Recomputes the visibility, text and position of every mode-dependent control from
    /// _registering, _session, _signup and the install panel. The sign-up fields never show while a
    /// session exists.
    /// </summary>
    void SetRegistering(bool registering)
    {
        _registering = registering;
        bool show = registering && _session == null;
        _inviteLabel.Visible = _invite.Visible = show;   // never shown while already signed in
        _inviteLabel.Text = _signup.Open ? "Email address" : "Invite code";
        _invite.CharacterCasing = _signup.Open ? CharacterCasing.Normal : CharacterCasing.Upper;
        _terms.Visible = _termsText.Visible = show && _signup.Open;
        _login.Text = registering ? "Create account" : "Log in";
        _toggleInvite.Text = registering ? "I already have an account" : (_signup.Open ? "Create an account" : "I have an invite code");
        // Open sign-up puts the button below the terms text, invite-only sign-up puts it below the
        // invite field, and logging in puts it below the password field, each with a U(14) gap.
        _login.Top = (registering ? _signup.Open ? _termsText.Bottom : _invite.Bottom : _password.Bottom) + U(14);
        var inner = Inner(_accountWindow, titled: true);
        int x = inner.Left + U(10), width = inner.Width - U(20);
        // In sign-up mode the button narrows by U(92), leaving room for the U(84) Back button plus
        // a gap.
        _login.Width = registering ? width - U(92) : width;
        _back.Top = _login.Top;
        _back.Left = x + width - _back.Width;
        _back.Visible = show;
        // The toggle and forgot links show only when logging in, with no session, and outside the
        // install panel.
        _toggleInvite.Visible = !registering && _session == null && !_installPanel.Visible;
        _toggleInvite.Top = _login.Bottom + U(12);
        _forgot.Top = _toggleInvite.Bottom + U(8);
        _forgot.Left = _toggleInvite.Left;
        _forgot.Visible = !registering && _session == null && !_installPanel.Visible;
        Invalidate();
    }

    /// <summary>
    /// Switches between the credential fields and the logged-in links. SetRegistering then rechecks
    /// the mode-dependent controls, and UpdatePlay the Play button.
    /// </summary>
    private void ShowLoggedIn()
    {
        bool loggedIn = _session != null;
        foreach (var c in new Control[] { _username, _password, _usernameLabel, _passwordLabel, _login, _toggleInvite })
        {
            c.Visible = !loggedIn;
        }
        _loggedIn.Visible = _logout.Visible = _invites.Visible = _emailLink.Visible = loggedIn;
        if (loggedIn)
        {
            _loggedIn.Text = "Logged in as" + Environment.NewLine + _session!.Value.Username;
        }
        // Keeps the current mode but re-lays it out, so sign-up fields disappear once a session
        // exists.
        SetRegistering(_registering);
        UpdatePlay();
    }

    /// <summary>
    /// Play needs all three: a session, game files that exist, and an account that is not blocked
    /// on email confirmation.
    /// </summary>
    void UpdatePlay() => _play.Enabled = _session != null && _filesReady && _active;

    private void SetStatus(string text, bool error = false)
    {
        _status.Text = text;
        _status.ForeColor = error ? Theme.Bad : Theme.Parchment;
    }

    /// <summary>
    /// Repaints just the bar plus a 2-pixel margin, not the whole window.
    /// </summary>
    private void SetProgress(float fraction)
    {
        _progress = fraction;
        Invalidate(Rectangle.Inflate(_progressBar, 2, 2));
    }

    // Download progress may arrive off the UI thread.
    private void ReportProgress(string text, double fraction)
    {
        void Show()
        {
            SetStatus(text, false);
            SetProgress((float)fraction);
        }

        // From another thread, the update is queued onto the UI thread and this call returns at
        // once; the local function keeps text and fraction.
        if (InvokeRequired)
        {
            BeginInvoke(Show);
            return;
        }
        Show();
    }

    // The news is appended as plain text, one line at a time: lines that do not start with "-" are
    // headings and are drawn bold.
    private void SetNews(string news)
    {
        // Carriage returns are dropped so CRLF text splits cleanly. Blank lines and lines starting
        // with "-" are body text, and any other line is a bold heading.
        _news.Clear();
        foreach (var line in news.Replace("\r", "").Split('\n'))
        {
            bool heading = line.TrimEnd().Length > 0 && !line.TrimEnd().StartsWith("-");
            // Setting the selection at the end before appending makes the chosen font and colour
            // apply to the new text.
            _news.SelectionStart = _news.TextLength;
            _news.SelectionFont = heading ? _bold : _body;
            _news.SelectionColor = heading ? Theme.Candle : Theme.Parchment;
            _news.AppendText(line.TrimEnd() + Environment.NewLine);
        }
        // Leaves the news scrolled to the top after filling it.
        _news.SelectionStart = 0;
        _news.ScrollToCaret();
    }

    // A launcher that is not where the player installed it hands over to the installed copy, or
    // offers to install itself.
    private bool NeedsInstall()
    {
        // Three cases. If Installer reports that this copy runs from an install folder, the saved
        // folder is corrected to match and the launch proceeds. If the saved folder holds an
        // installed exe that is this file, the marker is written and the launch proceeds; if it
        // holds a different exe, that exe is started and this copy closes. With no installed exe,
        // the install panel is shown.
        string self = Path.GetFullPath(Environment.ProcessPath!);
        var settings = Settings.Load();
        string? runningIn = Installer.RunningInstallDir();
        if (runningIn != null)
        {
            if (!string.Equals(settings.InstallDir, runningIn, StringComparison.OrdinalIgnoreCase))
            {
                settings.InstallDir = runningIn;
                settings.Save();
            }
            return false;
        }
        string? dir = settings.InstallDir;
        if (dir != null && File.Exists(Installer.InstalledExe(dir)))
        {
            if (string.Equals(self, Path.GetFullPath(Installer.InstalledExe(dir)), StringComparison.OrdinalIgnoreCase))
            {
                Installer.WriteMarker(dir);
                return false;
            }
            Process.Start(new ProcessStartInfo(Installer.InstalledExe(dir)) { UseShellExecute = false });
            Close();
            return true;
        }
        ShowInstall(true);
        // Uninstall is hidden until something is installed; StartAsync shows it again.
        _uninstall.Visible = false;
        SetStatus("Choose an install folder to begin.");
        return true;
    }

    /// <summary>
    /// Loads the session and the sign-up rules before ShowLoggedIn, so the first layout reflects
    /// both, then fetches the news and runs the update. Play is re-evaluated at the end whether the
    /// update succeeded or not.
    /// </summary>
    private async Task StartAsync()
    {
        _uninstall.Visible = true;
        _session = SessionStore.Load();
        _signup = await _api.SignupAsync();
        SetTermsText();
        ShowLoggedIn();
        if (_session is not null)
        {
            // Queued with BeginInvoke so the window paints before any email prompt appears.
            BeginInvoke(async () => await CheckEmailAsync(false));   // let the window paint before asking
        }
        var news = await _api.NewsAsync();
        SetNews(string.IsNullOrEmpty(news) ? "No news yet." : news);

        try
        {
            SetStatus("Checking for updates...", false);
            var manifest = await _api.ManifestAsync();
            // When the launcher updates itself, this copy closes and does not touch the game
            // files.
            if (await _updater.UpdateSelfAsync(manifest))
            {
                Close();
                return;
            }
            try
            {
                await _updater.UpdateGameAsync(manifest, ReportProgress);
            }
            catch (FileMismatchException)
            {
                // A release landed mid-check: take the new list once.
                manifest = await _api.ManifestAsync();
                // The retry happens once; a second mismatch goes to the outer catch.
                await _updater.UpdateGameAsync(manifest, ReportProgress);
            }
            SetProgress(1f);
            _gameVersion = manifest.Version;
            // Readiness is judged by the game exe being present, so an update that finished but
            // left files missing still keeps Play disabled.
            _filesReady = File.Exists(Paths.GameExe);
            SetStatus(_filesReady ? "Game version " + manifest.Version + " is ready" : "The game files are incomplete", !_filesReady);
        }
        catch (Exception e)
        {
            SetStatus("Update failed: " + e.Message, error: true);
            // Even after a failed update, existing game files allow play.
            _filesReady = File.Exists(Paths.GameExe);
        }
        UpdatePlay();
    }

    /// <summary>
    /// Handles both the Log in button and Enter in any field. A session, or a disabled button while
    /// a request is in flight, makes it return at once.
    /// </summary>
    private async Task SubmitAsync()
    {
        if (_session != null || !_login.Enabled)
        {
            return;
        }
        _login.Enabled = false;
        SetStatus(_registering ? "Creating your account..." : "Logging in...", false);
        AuthResponse result;
        if (_registering)
        {
            // Open sign-up sends the email address and the terms box; invite-only sign-up sends
            // the invite code as the first argument, with no email and terms false.
            result = _signup.Open
                ? await _api.RegisterAsync(null, _username.Text, _password.Text, _invite.Text.Trim(), _terms.Checked)
                : await _api.RegisterAsync(_invite.Text, _username.Text, _password.Text, null, false);
        }
        else
        {
            result = await _api.LoginAsync(_username.Text, _password.Text);
        }
        // Re-enabled before the result is checked, so a failed attempt can be retried.
        _login.Enabled = true;
        // A missing token means failure; the server's error is shown, or a generic message when
        // none is given.
        if (result.Token == null)
        {
            SetStatus(result.Error ?? "That did not work", error: true);
            return;
        }
        _password.Text = "";
        _invite.Text = "";
        _terms.Checked = false;
        // Prefers the username the server returns, and falls back to the typed name.
        _session = (result.Username ?? _username.Text, result.Token);
        SessionStore.Save(_session.Value.Username, _session.Value.Token);
        // Captured before the status and layout updates, and passed on so a new account is checked
        // for a missing email address.
        bool wasRegistering = _registering;
        SetStatus(wasRegistering ? "Welcome to the Ground." : "Logged in.", false);
        ShowLoggedIn();
        // Ask for an email address now if the server wants one.
        await CheckEmailAsync(wasRegistering);
    }

    /// <summary>
    /// Set by CheckEmailAsync and cleared on logout, so the automatic check runs once per session.
    /// </summary>
    private bool _emailChecked;

    /// Asks once per session for an email address when the server wants one, and right after
    /// registering when none was given.
    private async Task CheckEmailAsync(bool registered)
    {
        // A fresh registration bypasses the once-per-session flag.
        if (_session is not { } session || (_emailChecked && !registered))
        {
            return;
        }
        _emailChecked = true;
        var state = await _api.EmailStateAsync(session.Token);
        // The form may have closed while the request was awaited; a null state leaves things
        // unchanged.
        if (state == null || IsDisposed)
        {
            return;
        }
        if (state.Bounced)
        {
            // The server reports that mail to the address came back.
            SetStatus("Mail to your email address bounced. Put in one that works: Email and news.", error: true);
        }
        if (state.Ask || (registered && state.Email == null))
        {
            using (var form = new EmailForm(_api, session.Token, prompted: true, _ui, _body, _bold))
                form.ShowDialog(this);
            // If the re-fetch returns null, the state from before the dialog is used.
            state = await _api.EmailStateAsync(session.Token) ?? state;
        }
        ShowActive(state);
    }

    /// <summary>
    /// An inactive account blocks Play with a prompt. Becoming active replaces only that prompt,
    /// leaving any other status text in place.
    /// </summary>
    private void ShowActive(EmailState state)
    {
        _active = state.Active;
        if (!_active)
        {
            SetStatus("Confirm your email address to play: open Email and news and enter the code we sent.", error: true);
        }
        else if (_status.Text.StartsWith("Confirm your email", StringComparison.Ordinal))
        {
            SetStatus("Your address is confirmed. Welcome to the Ground.", false);
        }
        UpdatePlay();
    }

    /// <summary>
    /// Logs in only when the dialog returns OK with a result carrying a token, saving the session
    /// as SubmitAsync does but without the email check.
    /// </summary>
    private void Forgot()
    {
        using var form = new ForgotForm(_api, _ui, _body, _bold);
        if (form.ShowDialog(this) is not DialogResult.OK || form.Result is not { Token: { } token } result)
        {
            return;
        }
        _session = (result.Username ?? _username.Text, token);
        SessionStore.Save(_session.Value.Username, token);
        _password.Text = "";
        SetStatus("Password changed. You are logged in.", false);
        ShowLoggedIn();
    }

    /// <summary>
    /// Tells the server only when there is a session, but always clears the stored and in-memory
    /// state, including the email flags, so the next account starts fresh.
    /// </summary>
    private async Task LogoutAsync()
    {
        if (_session is { } s)
        {
            await _api.LogoutAsync(s.Token);
        }
        SessionStore.Clear();
        _session = null;
        _active = true;
        _emailChecked = false;
        ShowLoggedIn();
        SetStatus("Logged out.", false);
    }

    // Exit code 10 means the player logged out in the game. Either way the launcher window comes back.
    private void OnGameExited(int exitCode)
    {
        // The game can exit after the launcher has closed.
        if (IsDisposed)
        {
            return;
        }
        // Only the logged-out exit code clears the session, in the same way LogoutAsync does.
        if (exitCode == Updater.LoggedOutExitCode)
        {
            SessionStore.Clear();
            _session = null;
            _active = true;
            _emailChecked = false;
            ShowLoggedIn();
            SetStatus("Logged out.", false);
        }
        // Restores and focuses the launcher, which Play minimised.
        WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Needs a session; a failure to start is shown in the status line.
    /// </summary>
    private void Play()
    {
        if (_session is not { } session)
        {
            return;
        }
        try
        {
            var game = Updater.StartGame(session.Token, _gameVersion);
            WindowState = FormWindowState.Minimized;
            if (game != null)
            {
                // Exited fires only with EnableRaisingEvents set. It fires off the UI thread, so
                // the handler is queued back with BeginInvoke.
                game.EnableRaisingEvents = true;
                game.Exited += (_, _) => BeginInvoke(() => OnGameExited(game.ExitCode));
            }
        }
        catch (Exception e)
        {
            SetStatus("Could not start the game: " + e.Message, error: true);
        }
    }
}

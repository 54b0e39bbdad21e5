/*
 * Shows the player's invite codes in a list, lets admins make new ones, copies a code or a
 * ready-made invitation to the clipboard, and emails an invite, all through the given Api and
 * token. The constructor lays the controls out from top to bottom with a running y cursor, with
 * every size passed through U. Once the window is shown, LoadAsync fills the list and records
 * whether the player is an admin. CreateAsync and SendEmailAsync call LoadAsync again after they
 * succeed. UpdateButtons runs after each selection change and enables the copy buttons only while
 * one unused invite is selected.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SpaceMMO.Launcher;

/// <summary>Lists the player's invite codes and creates new ones.</summary>
public sealed class InvitesForm : Form
{
    /// <summary>
    /// Drag uses ReleaseCapture and SendMessage to move this borderless window.
    /// </summary>
    [DllImport("user32.dll")]
    static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);

    readonly Api _api;
    readonly string _token;
    readonly int _ui;
    readonly Font _body;
    readonly Font _bold;
    /// <summary>
    /// Sizes are written for scale 2 and scaled to _ui, rounded. With _ui 2, U(600) is 600; with
    /// _ui 3 it is 900; with _ui 1, U(24) is 12.
    /// </summary>
    int U(float x) => (int)Math.Round(x * _ui / 2f);

    readonly ListView _list = new();
    readonly TextBox _note = new();
    readonly PixelButton _create = new();
    readonly PixelButton _copyCode = new();
    readonly PixelButton _copyMessage = new();
    readonly PixelButton _close = new();
    readonly Label _status = new();
    readonly Label _noteLabel = new();
    readonly Label _emailLabel = new();
    readonly TextBox _email = new();
    readonly PixelButton _sendEmail = new();

    /// <summary>
    /// Only LoadAsync sets this. Until a load succeeds it stays false, so SendEmailAsync asks every
    /// player to select an invite first.
    /// </summary>
    bool _isAdmin;

    public InvitesForm(Api api, string token, int ui = 2, Font? body = null, Font? bold = null)
    {
        _api = api;
        _token = token;
        _ui = ui;
        // Without supplied fonts, the text is 8 pixels per scale step.
        _body = body ?? Pixel.Font(8 * ui);
        _bold = bold ?? Pixel.Font(8 * ui, true);

        Text = "Invite friends";
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        DoubleBuffered = true;
        ClientSize = new Size(U(600), U(476));
        BackColor = Theme.Soot;
        ForeColor = Theme.Parchment;
        Font = _body;
        MouseDown += (_, e) => Drag(e);

        // The content area is inset 7*_ui at the left and top and 6*_ui at the right and bottom,
        // with a further 18*_ui at the top for the window title. The controls sit U(12) inside it.
        var box = Rectangle.FromLTRB(7 * _ui, 7 * _ui + 18 * _ui,
            ClientSize.Width - 6 * _ui, ClientSize.Height - 6 * _ui);
        int left = box.Left + U(12), width = box.Width - U(24);
        int y = box.Top + U(12);

        Button(_close, "x", false);
        _close.SetBounds(ClientSize.Width - U(40), 7 * _ui + U(3), U(24), U(22));
        _close.Click += (_, _) => Close();
        Controls.Add(_close);

        // The last column takes what is left of the width, less room for
        // the scroll bar.
        _list.View = View.Details;
        _list.FullRowSelect = true;
        _list.MultiSelect = false;
        _list.HideSelection = false;
        _list.BackColor = Theme.Field;
        _list.ForeColor = Theme.Parchment;
        _list.BorderStyle = BorderStyle.None;
        _list.Font = _body;
        _list.SetBounds(left + U(4), y + U(4), width - U(8), U(200));
        _list.Columns.Add("Code", U(150));
        _list.Columns.Add("For", U(190));
        // Worked at scale 2: box runs from 14 to 588, so it is 574 wide and width is 550. The
        // Status column then gets 550-8-150-190-24 = 178.
        _list.Columns.Add("Status", width - U(8) - U(150) - U(190) - U(24));
        _list.SelectedIndexChanged += (_, _) => UpdateButtons();
        Controls.Add(_list);
        // Each row moves the cursor down by the height of the row above plus a gap.
        y = _list.Bottom + U(14);

        Button(_copyCode, "Copy code", false);
        _copyCode.SetBounds(left, y, U(130), U(30));
        _copyCode.Click += (_, _) => Copy(false);
        Controls.Add(_copyCode);
        Button(_copyMessage, "Copy message", true);
        _copyMessage.SetBounds(_copyCode.Right + U(8), y, U(160), U(30));
        _copyMessage.Click += (_, _) => Copy(true);
        Controls.Add(_copyMessage);
        y += U(44);

        _noteLabel.Text = "New invite for:";
        _noteLabel.ForeColor = Theme.Muted;
        _noteLabel.BackColor = Color.Transparent;
        _noteLabel.Font = _body;
        _noteLabel.AutoSize = true;
        _noteLabel.Location = new Point(left, y + U(6));
        Controls.Add(_noteLabel);
        _note.SetBounds(left + U(130), y + U(4), U(260), U(24));
        _note.BackColor = Theme.Field;
        _note.ForeColor = Theme.Parchment;
        _note.BorderStyle = BorderStyle.None;
        _note.Font = _body;
        _note.PlaceholderText = "their name (optional)";
        Controls.Add(_note);
        Button(_create, "New invite", false);
        _create.SetBounds(box.Right - U(12) - U(130), y, U(130), U(30));
        _create.Click += async (_, _) => await CreateAsync();
        Controls.Add(_create);
        y += U(44);

        _emailLabel.Text = "Email it to:";
        _emailLabel.ForeColor = Theme.Muted;
        _emailLabel.BackColor = Color.Transparent;
        _emailLabel.Font = _body;
        _emailLabel.AutoSize = true;
        _emailLabel.Location = new Point(left, y + U(6));
        Controls.Add(_emailLabel);
        _email.SetBounds(left + U(130), y + U(4), U(260), U(24));
        _email.BackColor = Theme.Field;
        _email.ForeColor = Theme.Parchment;
        _email.BorderStyle = BorderStyle.None;
        _email.Font = _body;
        _email.PlaceholderText = "friend@example.com";
        Controls.Add(_email);
        Button(_sendEmail, "Send", true);
        _sendEmail.SetBounds(box.Right - U(12) - U(130), y, U(130), U(30));
        _sendEmail.Click += async (_, _) => await SendEmailAsync();
        Controls.Add(_sendEmail);
        y += U(44);

        _status.SetBounds(left, y, width, U(24));
        _status.ForeColor = Theme.Muted;
        _status.BackColor = Color.Transparent;
        _status.Font = _body;
        Controls.Add(_status);

        // Loading starts on Shown, so the window is already visible with "Loading..." in the
        // status line while the request runs.
        Shown += async (_, _) => await LoadAsync();
        // Nothing is selected yet, so this starts the copy buttons disabled.
        UpdateButtons();
    }

    void Button(PixelButton button, string text, bool primary)
    {
        button.Text = text;
        button.Primary = primary;
        button.PixelScale = _ui;
        button.Font = _bold;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Pixel.Crisp(g);
        Pixel.Window(g, ClientRectangle, "Invite friends", _ui, _bold);
        // Each field was placed U(4) inside its slot, so inflating it by U(4) draws the inset
        // frame over the whole slot.
        Pixel.Nine(g, "inset", Rectangle.Inflate(_list.Bounds, U(4), U(4)), _ui);
        Pixel.Nine(g, "inset", Rectangle.Inflate(_note.Bounds, U(4), U(4)), _ui);
        Pixel.Nine(g, "inset", Rectangle.Inflate(_email.Bounds, U(4), U(4)), _ui);
    }

    void Drag(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        ReleaseCapture();
        // This sends WM_NCLBUTTONDOWN with HTCAPTION, so Windows treats the click as a press on a
        // title bar and starts its normal window drag.
        SendMessage(Handle, 0xA1, 2, nint.Zero);
    }

    protected override CreateParams CreateParams
    {
        // CS_DROPSHADOW gives the borderless window a shadow.
        get { var cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; }
    }

    async Task LoadAsync()
    {
        _status.Text = "Loading...";
        var response = await _api.InvitesAsync(_token);
        // The list is cleared before the null check, so a failed load leaves it empty.
        _list.Items.Clear();
        if (response is null)
        {
            _status.Text = "Could not load invites. Try logging out and in again.";
            return;
        }
        foreach (InviteInfo invite in response.Invites)
        {
            var item = new ListViewItem(invite.Code) { Tag = invite };
            item.SubItems.Add(invite.Note);
            item.SubItems.Add(invite.UsedBy is null ? "not used yet" : "used by " + invite.UsedBy);
            item.ForeColor = invite.UsedBy is null ? Theme.Parchment : Theme.Muted;
            _list.Items.Add(item);
        }
        _note.Enabled = _create.Enabled = response.IsAdmin; // making codes is admin-only
        _isAdmin = response.IsAdmin;
        // The admin message counts the invites whose UsedBy is null.
        _status.Text = response.IsAdmin
            ? $"{response.Invites.Count(i => i.UsedBy is null)} unused. Select one, then copy the message and send it to a friend."
            : "Anyone can sign up now: send friends to playtest.example. Or email them one of your invites below.";
        UpdateButtons();
    }

    async Task CreateAsync()
    {
        _create.Enabled = false;
        // The button stays disabled during the request so a second click cannot send another
        // create. It is enabled again whether or not the request succeeds.
        var (code, error) = await _api.CreateInviteAsync(_token, _note.Text);
        _create.Enabled = true;
        if (code is null)
        {
            _status.Text = error ?? "Could not make an invite";
            return;
        }
        _note.Text = "";
        // After reloading, the new code is selected by matching item text. The selection change
        // fires UpdateButtons, which enables copying for the new invite.
        await LoadAsync();
        foreach (ListViewItem item in _list.Items)
            item.Selected = item.Text == code;
    }

    async Task SendEmailAsync()
    {
        // Admins may send an email without picking an invite. Anyone else
        // must pick an unused invite, and that invite's code is what the
        // friend creates the character with.
        string? code = _list.SelectedItems.Count == 1
                       && (InviteInfo)_list.SelectedItems[0].Tag is { UsedBy: null }
            ? _list.SelectedItems[0].Text : null;
        if (code is null && !_isAdmin)
        {
            _status.Text = "Select one of your unused invites first.";
            return;
        }
        _sendEmail.Enabled = false;
        // The address is trimmed before sending, and code may be null only for admins.
        var result = await _api.InviteByEmailAsync(_token, _email.Text.Trim(), code);
        _sendEmail.Enabled = true;
        _status.Text = result.Text;
        if (!result.Ok) return;
        _email.Text = "";
        // The list is reloaded only after a send without a selected code. After a send with a
        // selected code, the list keeps its earlier contents.
        if (code is null) await LoadAsync();
    }

    void UpdateButtons()
    {
        // This uses the same test as SendEmailAsync: exactly one selected invite with no UsedBy.
        bool canCopy = _list.SelectedItems.Count == 1 && (InviteInfo)_list.SelectedItems[0].Tag is { UsedBy: null };
        _copyCode.Enabled = _copyMessage.Enabled = canCopy;
    }

    void Copy(bool message)
    {
        // UsedBy is not checked again here, because the buttons that call this method are disabled
        // for used invites.
        if (_list.SelectedItems.Count != 1) return;
        string code = _list.SelectedItems[0].Text;
        Clipboard.SetText(message ? Message(code) : code);
        _status.Text = message
            ? "Invitation copied. Paste it into a message to your friend."
            : "Code copied.";
    }

    /// <summary>
    /// The lines end in \r\n for pasting on Windows. The download link is built from Paths.Files
    /// and Installer.ExeName, so renaming the exe changes the link sent to friends.
    /// </summary>
    static string Message(string code) =>
        "You're invited to the Mercy's Wake friends test!\r\n\r\n" +
        $"1. Download the launcher: {Paths.Files}/launcher/{Installer.ExeName}\r\n" +
        "2. Windows may warn that it doesn't recognise the app. Click \"More info\" (or \"Keep\"), then \"Run anyway\".\r\n" +
        "3. Choose where to install it.\r\n" +
        "4. Click \"I have an invite code\" and enter: " + code + "\r\n" +
        "   Your name becomes your character's name. The code works once.\r\n";
}

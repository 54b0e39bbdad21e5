/*
 * A borderless form that paints itself as a framed pixel-art window with a title bar and a close
 * button. Layout is given in design units that U scales by the ui factor. The Add helpers create
 * controls with matching fonts and colours, and text boxes are also recorded so OnPaint can draw
 * an inset frame around each one. Dragging the form's background moves the window, and Escape or
 * the close button closes it.
 */
using System.Runtime.InteropServices;

namespace SpaceMMO.Launcher;

/// A Form drawn as one of the game's bordered windows: undecorated, with its
/// own title bar, drawn in pixel art at the given scale, and
/// draggable by mouse. Inheritors add controls inside Inner.
public abstract class PixelDialog : Form
{
    readonly List<Control> _sunk = [];
    readonly string _title;
    readonly PixelButton _close = new();
    protected readonly int _ui;
    protected readonly Font _body;
    protected readonly Font _bold;

    [DllImport("user32.dll")]
    static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);

    /// <summary>
    /// Design units are 1:1 at ui 2; at ui 3, U(12) is 18 pixels.
    /// </summary>
    protected int U(float x) => (int)Math.Round(x * _ui / 2f);
    /// <summary>
    /// Mirrors the frame insets and 18-unit title bar used by Pixel.Window, plus 12 design units of
    /// padding on every side.
    /// </summary>
    protected Rectangle Inner => Rectangle.FromLTRB(
        7 * _ui + U(12), 7 * _ui + 18 * _ui + U(12),
        ClientSize.Width - 6 * _ui - U(12), ClientSize.Height - 6 * _ui - U(12));

    protected PixelDialog(string title, int width, int height, int ui, Font? body, Font? bold)
    {
        _title = title;
        _ui = ui;
        _body = body ?? Pixel.Font(8 * ui);
        _bold = bold ?? Pixel.Font(8 * ui, true);
        Text = title;
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        DoubleBuffered = true;
        ClientSize = new Size(U(width), U(height));
        BackColor = Theme.Soot;
        ForeColor = Theme.Parchment;
        Font = _body;
        KeyPreview = true;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        MouseDown += (_, e) => Drag(e);

        Button(_close, "x", false);
        // Puts the close button 16 units in from the right edge, just inside the title bar.
        _close.SetBounds(ClientSize.Width - U(24 + 16), 7 * _ui + U(3), U(24), U(22));
        _close.TabStop = false;
        _close.Click += (_, _) => Close();
        Controls.Add(_close);
    }

    protected void Button(PixelButton button, string text, bool primary)
    {
        button.Text = text;
        button.Primary = primary;
        button.PixelScale = _ui;
        button.Font = _bold;
    }

    protected PixelButton AddButton(string text, int x, int y, int width, bool primary = false)
    {
        var button = new PixelButton();
        Button(button, text, primary);
        button.SetBounds(x, y, width, U(30));
        Controls.Add(button);
        return button;
    }

    protected Label AddText(string text, int x, int y, int width, Color colour, bool bold = false)
    {
        // An opaque Soot background is used, matching the form's fill colour.
        var label = new Label
        {
            Text = text,
            Font = bold ? _bold : _body,
            ForeColor = colour,
            BackColor = Theme.Soot,
            AutoSize = true,
            MaximumSize = new Size(width, 0),
            Location = new Point(x, y),
        };
        Controls.Add(label);
        return label;
    }

    protected TextBox AddBox(int x, int y, int width, string placeholder, bool password = false)
    {
        var box = new TextBox
        {
            BackColor = Theme.Field,
            ForeColor = Theme.Parchment,
            BorderStyle = BorderStyle.None,
            Font = _body,
            PlaceholderText = placeholder,
            UseSystemPasswordChar = password,
        };
        // The box sits 4 units in and 5 down inside the given area; OnPaint inflates by the same
        // amounts, so the inset frame fills the given x, y and width with a height of about U(30).
        box.SetBounds(x + U(4), y + U(5), width - U(8), U(20));
        Controls.Add(box);
        _sunk.Add(box);
        return box;
    }

    protected CheckBox AddCheck(string text, int x, int y, int width)
    {
        var check = new CheckBox
        {
            Text = text,
            Font = _body,
            ForeColor = Theme.Parchment,
            BackColor = Theme.Soot,
            AutoSize = true,
            MaximumSize = new Size(width, 0),
            Location = new Point(x, y),
            FlatStyle = FlatStyle.Flat,
        };
        check.FlatAppearance.BorderColor = Theme.DullBrass;
        check.FlatAppearance.CheckedBackColor = Theme.Iron;
        Controls.Add(check);
        return check;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Pixel.Crisp(g);
        Pixel.Window(g, ClientRectangle, _title, _ui, _bold);
        // Hidden boxes get no frame, so hiding a box also hides its inset.
        foreach (var box in _sunk)
            if (box.Visible)
                Pixel.Nine(g, "inset", Rectangle.Inflate(box.Bounds, U(4), U(5)), _ui);
    }

    void Drag(MouseEventArgs e)
    {
        // Only a left press on the form's own surface starts a move, because child controls
        // receive their own mouse events.
        if (e.Button != MouseButtons.Left)
            return;
        ReleaseCapture();
        SendMessage(Handle, 0xA1, 0x2, nint.Zero);
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // Adds a class style bit to the window class before the handle is created.
            cp.ClassStyle |= 0x00020000;
            return cp;
        }
    }
}

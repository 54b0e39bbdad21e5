/*
 * An owner-drawn button: mouse and enabled-state events update two flags and repaint, and OnPaint
 * picks a 9-slice state image and label colour from them. Click comes from the Control base class.
 */
using System.ComponentModel;

namespace SpaceMMO.Launcher;

/// An ImageButton in one control. State images (normal/hover/pressed/disabled),
/// label centred, UPPERCASE with a dark drop shadow. Raises Click.
public sealed class PixelButton : Control
{
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Primary { get; set; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int PixelScale { get; set; } = 2;
    bool _hover;
    bool _pressed;

    public PixelButton()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        TabStop = true;
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving clears pressed too, so dragging off the button while holding it shows the normal
    /// image again.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { _hover = _pressed = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { _pressed = true; Invalidate(); } base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _pressed = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Cursor = Enabled ? Cursors.Hand : Cursors.Default; Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Pixel.Crisp(g);
        // The order of the checks sets priority: disabled, then pressed, then hover, then Primary,
        // then normal.
        var state = !Enabled ? "button_disabled" : _pressed ? "button_pressed" : _hover ? "button_hover" : Primary ? "button_selected" : "button_normal";
        Pixel.Nine(g, state, ClientRectangle, PixelScale);
        var colour = !Enabled ? Theme.Stone2 : Primary ? Theme.FlameCore : Theme.Candle;
        var bounds = ClientRectangle;
        // The label drops by one art pixel while pressed, so it moves with the pressed image.
        if (_pressed && Enabled)
            bounds.Offset(0, PixelScale);
        Pixel.Text(g, Text.ToUpperInvariant(), Font, colour, bounds, PixelScale, StringAlignment.Center);
    }
}

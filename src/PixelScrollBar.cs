/*
 * A custom vertical scrollbar attached to one RichTextBox. It reads the box's scroll range, page
 * and position through GetScrollInfo and repaints whenever the box scrolls, changes text or
 * resizes. Thumb maps those values to a thumb rectangle, and ScrollTo maps a thumb top back to a
 * position and sends it to the box as a scroll message. Mouse down, move and up drive a drag
 * through those two methods.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace SpaceMMO.Launcher;

/// A pixel-art vertical scrollbar for a RichTextBox: it reads the box's
/// scroll state and scrolls it by message, so it matches the rest of the
/// launcher's look.
public sealed class PixelScrollBar : Control
{
    /// <summary>
    /// Field order and sizes must match the native structure, and Size has to be set before each
    /// call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct ScrollInfo
    {
        public uint Size, Mask;
        public int Min, Max;
        public uint Page;
        public int Pos, TrackPos;
    }

    const int SbVert = 1;
    const int WmVScroll = 0x0115;
    const int SbThumbPosition = 4;
    const uint SifAll = 0x17;

    [DllImport("user32.dll")]
    static extern bool GetScrollInfo(nint window, int bar, ref ScrollInfo info);

    [DllImport("user32.dll")]
    static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);

    readonly RichTextBox _target;
    bool _dragging;
    int _grab;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int PixelScale { get; set; } = 2;

    public PixelScrollBar(RichTextBox target)
    {
        _target = target;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        target.VScroll += (_, _) => Invalidate();
        target.TextChanged += (_, _) => Invalidate();
        target.Resize += (_, _) => Invalidate();
    }

    ScrollInfo Info()
    {
        var info = new ScrollInfo { Size = (uint)Marshal.SizeOf<ScrollInfo>(), Mask = SifAll };
        // Returns a zeroed struct when the box has no handle or the call fails, which Thumb treats
        // as nothing to scroll.
        return _target.IsHandleCreated && GetScrollInfo(_target.Handle, SbVert, ref info) ? info : new ScrollInfo();
    }

    Rectangle Thumb(ScrollInfo info)
    {
        var range = info.Max - info.Min + 1;
        // An empty rectangle means the content fits, so there is no thumb and the mouse is
        // ignored.
        if (info.Page == 0 || range <= info.Page)
            return Rectangle.Empty;
        var track = Height;
        // The thumb is proportional to page over range, but at least twice the bar's width. For
        // example, range 1000, page 100, height 200 and width 10 give a 20-pixel thumb, 180 pixels
        // of travel and a span of 900, so position 450 puts its top at 90.
        var thumb = Math.Max(Width * 2, (int)(track * info.Page / range));
        var travel = track - thumb;
        var span = range - (int)info.Page;
        var top = span > 0 ? (int)((long)travel * (info.Pos - info.Min) / span) : 0;
        return new Rectangle(0, top, Width, thumb);
    }

    void ScrollTo(int thumbTop)
    {
        var info = Info();
        var thumb = Thumb(info);
        if (thumb.IsEmpty)
            return;
        var travel = Height - thumb.Height;
        var span = info.Max - info.Min + 1 - (int)info.Page;
        // This is the inverse of Thumb, with the top clamped to the track: 90 × 900 / 180 gives
        // 450. The long cast keeps the product from overflowing.
        var position = info.Min + (travel > 0 ? (int)((long)Math.Clamp(thumbTop, 0, travel) * span / travel) : 0);
        // The position goes in the high word of wParam, above the thumb-position code.
        SendMessage(_target.Handle, WmVScroll, SbThumbPosition | (position << 16), nint.Zero);
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
            return;
        var thumb = Thumb(Info());
        if (thumb.IsEmpty)
            return;
        // Grabbing the thumb keeps it under the pointer; clicking the track
        // centres the thumb on the click.
        _grab = thumb.Contains(e.Location) ? e.Y - thumb.Top : thumb.Height / 2;
        _dragging = true;
        Capture = true;
        ScrollTo(e.Y - _grab);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_dragging)
            ScrollTo(e.Y - _grab);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        _dragging = false;
        Capture = false;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Pixel.Crisp(g);
        using (var bg = new SolidBrush(Theme.Soot))
            g.FillRectangle(bg, ClientRectangle);
        var thumb = Thumb(Info());
        if (thumb.IsEmpty)
            return;
        // The track is drawn only when there is a thumb; otherwise the bar stays a plain Soot
        // fill.
        Pixel.Nine(g, "bar", ClientRectangle, PixelScale);
        Pixel.Nine(g, _dragging ? "button_hover" : "button_normal", thumb, PixelScale);
    }
}

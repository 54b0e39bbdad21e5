/*
 * Loads PNG images and the Silkscreen fonts embedded in the assembly and paints the launcher's
 * pixel-art surfaces from them. Images are cached by name on first use, and fonts are registered
 * once, lazily, on the first Font call. Nine stretches an image as a 9-slice using the border
 * sizes in Slices, Tile repeats one across a clipped area, and Text draws shadowed single-line
 * text. Window combines all three into a framed panel with an optional title bar and returns the
 * content area, and callers are expected to set up the Graphics with Crisp first.
 */
using System.Runtime.InteropServices;

namespace SpaceMMO.Launcher;

/// Pixel-art 9-slice primitives. Every surface in the launcher is painted
/// from the same PNGs the game uses, so the chrome and the game belong
/// to one visual language.
public static class Pixel
{
    /// <summary>
    /// Only successful loads are stored here, so a missing resource returns null again on the next
    /// call rather than being cached.
    /// </summary>
    static readonly Dictionary<string, Image> Images = [];
    static readonly System.Drawing.Text.PrivateFontCollection Fonts = new();
    static bool _fontsLoaded;

    [DllImport("gdi32.dll")]
    static extern nint AddFontMemResourceEx(nint font, uint length, nint reserved, ref uint fonts);

    public static Image? Get(string name)
    {
        if (Images.TryGetValue(name, out var cached))
            return cached;
        using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream($"ui.{name}.png");
        var image = stream is null ? null : Image.FromStream(stream);
        if (image is not null)
            Images[name] = image;
        return image;
    }

    static void LoadFonts()
    {
        if (_fontsLoaded)
            return;
        // The flag is set before the loop, so registration is attempted at most once even if no
        // font resource is found.
        _fontsLoaded = true;
        foreach (var face in new[] { "Silkscreen-Regular.ttf", "Silkscreen-Bold.ttf" })
        {
            using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream($"font.{face}");
            if (stream is null)
                continue;
            // Each face is copied into unmanaged memory and registered both in the private
            // collection, which GDI+ Font objects use, and with GDI through AddFontMemResourceEx.
            var data = new byte[stream.Length];
            stream.ReadExactly(data);
            var memory = Marshal.AllocCoTaskMem(data.Length);
            Marshal.Copy(data, 0, memory, data.Length);
            Fonts.AddMemoryFont(memory, data.Length);
            uint count = 0;
            AddFontMemResourceEx(memory, (uint)data.Length, nint.Zero, ref count);
        }
    }

    public static Font Font(float pixels, bool bold = false)
    {
        LoadFonts();
        // If no Silkscreen face was loaded, Segoe UI is used at three quarters of the size, for
        // example 16 pixels becomes 12.
        var silkscreen = Fonts.Families.FirstOrDefault(f => f.Name.Contains("Silkscreen"));
        if (silkscreen is null)
            return new Font("Segoe UI", pixels * 0.75f, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        // A second Silkscreen family with a different name is taken to be the bold face and drawn
        // with regular style; without one, bold is synthesised with FontStyle.Bold.
        var boldFamily = Fonts.Families.FirstOrDefault(f => f.Name.Contains("Silkscreen") && !ReferenceEquals(f, silkscreen) && f.Name != silkscreen.Name);
        if (bold && boldFamily is not null)
            return new Font(boldFamily, pixels, FontStyle.Regular, GraphicsUnit.Pixel);
        return new Font(silkscreen, pixels, bold && boldFamily is null ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
    }

    public static void Crisp(System.Drawing.Graphics g)
    {
        // Nearest-neighbour sampling with half-pixel offset and no antialiasing keeps art scaled
        // by whole numbers sharp-edged.
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
        g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
    }

    public static void Nine(System.Drawing.Graphics g, string name, Rectangle dest, int scale)
    {
        var image = Get(name);
        if (image is null)
            return;
        var (left, top, right, bottom) = Slices.GetValueOrDefault(name);
        var width = image.Width;
        var height = image.Height;
        // Each cell's edges are cut from these arrays. For example, a 48×48 "window" image with
        // 16-pixel borders at scale 2 into a 200-wide dest gives dstX 0, 32, 168, 200: corners
        // stay 32 pixels, and the middle column stretches to 136.
        var srcX = new[] { 0, left, width - right, width };
        var srcY = new[] { 0, top, height - bottom, height };
        var dstX = new[] { dest.Left, dest.Left + left * scale, dest.Right - right * scale, dest.Right };
        var dstY = new[] { dest.Top, dest.Top + top * scale, dest.Bottom - bottom * scale, dest.Bottom };
        using var attributes = new System.Drawing.Imaging.ImageAttributes();
        // Mirrored wrapping means sampling at a slice's edge reflects pixels from inside the same
        // region instead of blending in outside ones.
        attributes.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
        for (var col = 0; col < 3; col++)
        for (var row = 0; row < 3; row++)
        {
            var sw = srcX[col + 1] - srcX[col];
            var sh = srcY[row + 1] - srcY[row];
            var dw = dstX[col + 1] - dstX[col];
            var dh = dstY[row + 1] - dstY[row];
            // Cells of zero size are skipped. That happens for a side with a zero slice, or when
            // dest is smaller than the scaled corners. A name missing from Slices gets (0,0,0,0),
            // so only the centre cell is drawn and the whole image is stretched.
            if (sw <= 0 || sh <= 0 || dw <= 0 || dh <= 0)
                continue;
            g.DrawImage(image, new Rectangle(dstX[col], dstY[row], dw, dh), srcX[col], srcY[row], sw, sh, GraphicsUnit.Pixel, attributes);
        }
    }

    /// <summary>
    /// Border widths in source-image pixels for each 9-slice image; a zero leaves that side without
    /// a fixed edge.
    /// </summary>
    static readonly Dictionary<string, (int Left, int Top, int Right, int Bottom)> Slices = new()
    {
        ["window"] = (16, 16, 16, 16),
        ["titlebar"] = (8, 0, 8, 0),
        ["button_normal"] = (4, 4, 4, 4),
        ["button_hover"] = (4, 4, 4, 4),
        ["button_pressed"] = (4, 4, 4, 4),
        ["button_disabled"] = (4, 4, 4, 4),
        ["button_selected"] = (4, 4, 4, 4),
        ["inset"] = (3, 3, 3, 3),
        ["bar"] = (2, 2, 2, 2),
        ["divider"] = (3, 0, 3, 0),
    };

    /// Tile a panel edge to edge.
    public static void Tile(System.Drawing.Graphics g, string name, Rectangle dest, int scale)
    {
        var image = Get(name);
        if (image is null)
            return;
        var state = g.Save();
        // Clipping trims the last partial row and column of tiles; Save and Restore put the
        // caller's clip back afterwards.
        g.SetClip(dest);
        var tileW = image.Width * scale;
        var tileH = image.Height * scale;
        for (var y = dest.Top; y < dest.Bottom; y += tileH)
        for (var x = dest.Left; x < dest.Right; x += tileW)
            g.DrawImage(image, new Rectangle(x, y, tileW, tileH));
        g.Restore(state);
    }

    /// Draw text with a dark drop shadow, aligned in bounds.
    public static void Text(System.Drawing.Graphics g, string text, Font font, Color colour, Rectangle bounds, int shadow, StringAlignment align = StringAlignment.Near, StringAlignment lineAlign = StringAlignment.Center)
    {
        using var format = new StringFormat
        {
            Alignment = align,
            LineAlignment = lineAlign,
            Trimming = StringTrimming.None,
        };
        format.FormatFlags |= StringFormatFlags.NoWrap;
        // The shadow copy is drawn first, offset down and right by the shadow amount, so the
        // coloured text lands on top.
        if (shadow > 0)
        {
            using var brush = new SolidBrush(Theme.Void);
            g.DrawString(text, font, brush, new Rectangle(bounds.X + shadow, bounds.Y + shadow, bounds.Width, bounds.Height), format);
        }
        using var fore = new SolidBrush(colour);
        g.DrawString(text, font, fore, bounds, format);
    }

    /// Draw the game's bordered window panel filling bounds, with an optional
    /// title bar, and return the rectangle left for content (inside border +
    /// padding, below the title bar).
    public static Rectangle Window(System.Drawing.Graphics g, Rectangle bounds, string? title, int scale, Font titleFont)
    {
        Nine(g, "window", bounds, scale);
        // The frame border is 7 units on the top and left and 6 on the right and bottom. At scale
        // 2, bounds 0,0,400,300 give inner 14,14 to 388,288, and a 36-pixel title bar leaves
        // content starting at y 50.
        var inner = Rectangle.FromLTRB(
            bounds.Left + 7 * scale,
            bounds.Top + 7 * scale,
            bounds.Right - 6 * scale,
            bounds.Bottom - 6 * scale);
        // Fill the frame's interior with the tiled panel texture.
        Tile(g, "panel", inner, scale);
        if (title is null)
            return inner;
        var titleBar = new Rectangle(inner.Left, inner.Top, inner.Width, 18 * scale);
        Nine(g, "titlebar", titleBar, scale);
        Text(g, title.ToUpperInvariant(), titleFont, Theme.Candle, new Rectangle(titleBar.Left + 9 * scale, titleBar.Top + 1 * scale, titleBar.Width, titleBar.Height), scale);
        return Rectangle.FromLTRB(inner.Left, titleBar.Bottom, inner.Right, inner.Bottom);
    }
}

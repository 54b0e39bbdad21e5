using System.Drawing;
using System.Windows.Forms;

namespace SpaceMMO.Launcher;

/// <summary>The launcher's named colours and control styling.</summary>
public static class Theme
{
    /// <summary>
    /// Colours are parsed once at startup; a malformed hex string here would fail the class's
    /// static initialisation.
    /// </summary>
    public static readonly Color Void = ColorTranslator.FromHtml("#0d0b0e");
    public static readonly Color Soot = ColorTranslator.FromHtml("#1a1618");
    public static readonly Color Field = ColorTranslator.FromHtml("#141113");
    public static readonly Color Stone2 = ColorTranslator.FromHtml("#655b5c");
    public static readonly Color DullBrass = ColorTranslator.FromHtml("#c98c52");
    public static readonly Color Brass = ColorTranslator.FromHtml("#e0b05a");
    public static readonly Color FlameCore = ColorTranslator.FromHtml("#fff4d0");
    public static readonly Color Charcoal = ColorTranslator.FromHtml("#2a2426");
    public static readonly Color Iron = ColorTranslator.FromHtml("#3b3336");
    public static readonly Color Parchment = ColorTranslator.FromHtml("#d9d0c4");
    public static readonly Color Muted = ColorTranslator.FromHtml("#857a77");
    public static readonly Color Candle = ColorTranslator.FromHtml("#f2d68a");
    public static readonly Color Blood = ColorTranslator.FromHtml("#3d0f12");
    public static readonly Color Bad = ColorTranslator.FromHtml("#d14b2a");

    /// <summary>The one button the player is meant to press is Blood with
    /// Candle type and a Candle edge; the rest are Iron, because two
    /// reds fighting for attention is worse than one carrying it alone.</summary>
    public static void Button(Button button, string text, bool primary)
    {
        // Flat style is set so that the border and back colours below take effect instead of the
        // system look.
        button.Text = text;
        button.FlatStyle = FlatStyle.Flat;
        // Primary and ordinary buttons differ in border, fill and text colour; both always use the
        // hand cursor.
        button.FlatAppearance.BorderColor = primary ? Candle : Iron;
        button.BackColor = primary ? Blood : Iron;
        button.ForeColor = primary ? Candle : Parchment;
        button.Cursor = Cursors.Hand;
    }

    /// <summary>Links stay Candle even at rest.</summary>
    public static LinkLabel Link(string text) => new()
    {
        Text = text,
        AutoSize = true,
        LinkColor = Candle,
        ActiveLinkColor = Parchment,
    };
}

/*
 * Draws one icon-font character as a square, centred, anti-aliased bitmap in the given colour. It
 * uses the first of three Segoe icon fonts the system has, falling back to the generic sans-serif
 * family if none is installed.
 */
namespace TeltaTra.Services;

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

internal static class IconFactory
{
    /* Tried in order; the first one installed on this system wins. */
    private static readonly string[] IconFontCandidates =
        [
            "Segoe Fluent Icons",
            "Segoe MDL2 Assets",
            "Segoe UI Symbol",
        ];

    /// <summary>
    /// Lazy, so the font probe runs only on the first glyph drawn, and every later bitmap reuses
    /// the chosen family.
    /// </summary>
    private static readonly Lazy<FontFamily> IconFontFamily = new(() =>
    {
        foreach (string candidate in IconFontCandidates)
        {
            try
            {
                return new FontFamily(candidate);
            }
            catch (ArgumentException)
            {
                /* Not installed on this system; try the next one. */
            }
        }
        return FontFamily.GenericSansSerif;
    });

    /// <summary>
    /// The font is 0.78 of the square, so a size of 20 gives a 15.6 px glyph centred in a 20×20
    /// bitmap. The caller owns the returned bitmap and must dispose it.
    /// </summary>
    public static Bitmap CreateGlyph(char glyph, Color color, int size)
    {
        Bitmap bitmap = new(size, size);

        using Graphics graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

        using Font font = new(IconFontFamily.Value, size * 0.78f, FontStyle.Regular, GraphicsUnit.Pixel);
        using SolidBrush brush = new(color);
        using StringFormat format = new()
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
        };

        graphics.DrawString(
            glyph.ToString(),
            font,
            brush,
            new RectangleF(0, 0, size, size),
            format);

        return bitmap;
    }
}

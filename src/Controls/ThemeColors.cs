namespace TeltaTra.Controls;

/// <summary>
/// The dark theme's window colours. The light theme uses system and near-white colours.
/// </summary>
internal static class ThemeColors
{
    /// <summary>ThemeCss's dark --bg, so the window and the page meet without a seam.</summary>
    public static readonly Color DarkDocument = Color.FromArgb(0x0d, 0x11, 0x17);

    /// <summary>The window and the tab strip.</summary>
    public static readonly Color DarkChrome = Color.FromArgb(0x16, 0x1b, 0x22);

    /// <summary>The toolbar.</summary>
    public static readonly Color DarkSurface = Color.FromArgb(0x21, 0x26, 0x2d);
}

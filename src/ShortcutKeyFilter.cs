namespace TeltaTra;

using System;

/* Intercepts keydown messages before Windows routes them to a control, so
whichever child control happens to own focus (the ▦ button, the WebView)
does not decide what Ctrl+Z / Ctrl+P / etc. do. */
sealed class ShortcutKeyFilter : IMessageFilter
{
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;

    private readonly Func<Keys, bool> handleShortcut;

    public ShortcutKeyFilter(Func<Keys, bool> handleShortcut)
    {
        this.handleShortcut = handleShortcut;
    }

    public bool PreFilterMessage(ref Message m)
    {
        // WM_SYSKEYDOWN is included because Alt combinations and F10 arrive as system keys.
        if (m.Msg != WM_KEYDOWN && m.Msg != WM_SYSKEYDOWN) return false;
        // The low 16 bits hold the virtual-key code; modifiers come from the live keyboard state,
        // so Ctrl+P becomes Keys.P | Keys.Control.
        Keys keyData = (Keys)((int)m.WParam & 0xFFFF) | Control.ModifierKeys;
        return handleShortcut(keyData);
    }
}

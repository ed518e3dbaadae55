namespace TeltaTra.Controls;

/// <summary>
/// A ToolStrip whose buttons take the click that activates an inactive window, where a plain
/// ToolStrip swallows that first click.
/// </summary>
internal sealed class ActivateAwareToolStrip : ToolStrip
{
    private const int WM_MOUSEACTIVATE = 0x0021;
    private const int MA_ACTIVATE = 1;
    private const int MA_ACTIVATEANDEAT = 2;

    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        // Activate, but let the click through to the button.
        if (m.Msg == WM_MOUSEACTIVATE && m.Result == (IntPtr)MA_ACTIVATEANDEAT)
        {
            m.Result = (IntPtr)MA_ACTIVATE;
        }
    }
}

namespace TeltaTra.Services;

using TeltaTra.Models;
using System;
using System.Drawing;
using System.Threading.Tasks;

internal sealed class FullScreenController
{
    private const int MinFullScreenContentWidthPx = 900;
    private const int MaxFullScreenContentWidthPx = 1_400;
    private const double FullScreenViewportWidthFraction = 0.92;

    private readonly Form form;
    private readonly Control toolStrip;
    private readonly Control tabStrip;

    /* Restored on exit; captured on entry, so a window that was maximized
    before entering fullscreen comes back maximized, not merely covering
    the whole screen as a normal window. `PreFullScreenBounds` keeps the
    *normal* rectangle rather than `form.Bounds`, which would return the
    maximized rectangle instead. */
    private FormBorderStyle preFullScreenBorderStyle;
    private FormWindowState preFullScreenWindowState;
    private Rectangle preFullScreenBounds;

    internal bool IsFullScreen { get; private set; }
    internal DocumentTab? ActiveTab { get; private set; }
    internal Rectangle PreFullScreenBounds => preFullScreenBounds;
    internal FormWindowState PreFullScreenWindowState => preFullScreenWindowState;

    internal int? ContentWidthPx =>
        IsFullScreen ? fullScreenContentWidthPx : null;

    private int? fullScreenContentWidthPx;

    internal FullScreenController(Form form, Control toolStrip, Control tabStrip)
    {
        this.form = form;
        this.toolStrip = toolStrip;
        this.tabStrip = tabStrip;
    }

    internal void Toggle(DocumentTab? activeTab)
    {
        if (!IsFullScreen)
        {
            if (activeTab == null) return;
            EnterFullScreen(activeTab);
        }
        else
        {
            ExitFullScreen();
        }
    }

    private void EnterFullScreen(DocumentTab tab)
    {
        preFullScreenBorderStyle = form.FormBorderStyle;
        preFullScreenWindowState = form.WindowState;
        preFullScreenBounds = form.WindowState == FormWindowState.Normal
            ? new Rectangle(form.Location, form.Size)
            : form.RestoreBounds;
        // Converts to CSS pixels using the pre-fullscreen client width: 2400 px at 144 DPI (ratio
        // 1.5), zoom 1.0, gives 2400 / 1.5 × 0.92 = 1472, clamped to 1400.
        using Graphics graphics = form.CreateGraphics();
        double devicePixelRatio = graphics.DpiX / 96.0;
        // A zero zoom factor falls back to 1.0 so the division below cannot divide by zero.
        double pageZoomFactor = tab.WebView.ZoomFactor > 0 ? tab.WebView.ZoomFactor : 1.0;
        int rawFullScreenWidthPx = (int)Math.Round(
            form.ClientSize.Width / devicePixelRatio / pageZoomFactor * FullScreenViewportWidthFraction);
        fullScreenContentWidthPx = Math.Max(
            MinFullScreenContentWidthPx,
            Math.Min(rawFullScreenWidthPx, MaxFullScreenContentWidthPx));
        ActiveTab = tab;
        // The container is reparented onto the form because the tab strip holding its page is
        // hidden.
        tab.TabPage.Controls.Remove(tab.Container);
        toolStrip.Visible = false;
        tabStrip.Visible = false;
        form.Controls.Add(tab.Container);
        tab.Container.Dock = DockStyle.Fill;
        // Brought to the front so the fill-docked container lies above the form's other children.
        tab.Container.BringToFront();
        /* Borderless, not just Maximized: a maximized WinForms window still
        gets a title bar and resize border drawn around it, which is the
        entire point of "fullscreen". */
        form.FormBorderStyle = FormBorderStyle.None;
        form.WindowState = FormWindowState.Maximized;
        IsFullScreen = true;
        tab.WebView.Focus();
        // Not awaited: fullscreen is entered before the page width changes.
        _ = SetFullScreenContentWidthAsync(tab, fullScreenContentWidthPx);
    }

    private void ExitFullScreen()
    {
        // Only reached while IsFullScreen, which is set only together with ActiveTab.
        DocumentTab tab = ActiveTab!;
        form.Controls.Remove(tab.Container);
        tab.TabPage.Controls.Add(tab.Container);
        tab.Container.Dock = DockStyle.Fill;
        // Undone in reverse order of entry: window state first, then border.
        form.WindowState = preFullScreenWindowState;
        form.FormBorderStyle = preFullScreenBorderStyle;
        toolStrip.Visible = true;
        tabStrip.Visible = true;
        IsFullScreen = false;
        ActiveTab = null;
        fullScreenContentWidthPx = null;
        // Null removes the CSS variable, returning the page to its own default width.
        _ = SetFullScreenContentWidthAsync(tab, null);
    }

    /* A no-op rather than a throw if the WebView has not finished
    initializing (CoreWebView2 does not exist yet). */
    private static async Task SetFullScreenContentWidthAsync(DocumentTab tab, int? widthPx)
    {
        if (tab.WebView.CoreWebView2 == null) return;
        string script = widthPx.HasValue
            ? $"document.documentElement.style.setProperty('--content-max-width', '{widthPx.Value}px')"
            : "document.documentElement.style.removeProperty('--content-max-width')";
        await tab.WebView.ExecuteScriptAsync(script);
    }
}

// Stand-in for the WebView2 WinForms control of Microsoft's Microsoft.Web.WebView2 package, whose
// renderer needs Edge's WebView2 runtime, which only Windows has. It loads nothing and runs no
// script: a page handed to it is shown as its HTML text in a read-only text box. Only the members
// that TeltaTra calls, with the package's signatures; the build compiles this folder in place of
// the package where the OS is not Windows.
#nullable disable
namespace Microsoft.Web.WebView2.WinForms;

using Microsoft.Web.WebView2.Core;

public class WebView2 : Control
{
    private const double ZoomStep = 0.1;

    private readonly TextBox page;
    private readonly float baseFontSize;
    private CoreWebView2 coreWebView2;
    // Private, as the package's control keeps it: WebView2ControllerAccessor finds it by its type.
    private CoreWebView2Controller coreWebView2Controller;
    private Color defaultBackgroundColor = Color.White;
    private double zoomFactor = 1.0;

    public WebView2()
    {
        page = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            BorderStyle = BorderStyle.None,
            Dock = DockStyle.Fill,
            MaxLength = 0,
        };
        baseFontSize = page.Font.Size;
        // Ctrl + wheel zooms, as it does on a real page.
        page.MouseWheel += (_, e) =>
        {
            if ((ModifierKeys & Keys.Control) == Keys.Control)
            {
                ZoomFactor = Math.Max(ZoomStep, Math.Round(ZoomFactor + Math.Sign(e.Delta) * ZoomStep, 2));
            }
        };
        Controls.Add(page);
        ApplyColors();
    }

    public event EventHandler<EventArgs> ZoomFactorChanged;

    /// <summary>Null until EnsureCoreWebView2Async has run.</summary>
    public CoreWebView2 CoreWebView2 => coreWebView2;

    public Color DefaultBackgroundColor
    {
        get => defaultBackgroundColor;
        set
        {
            defaultBackgroundColor = value;
            ApplyColors();
        }
    }

    public double ZoomFactor
    {
        get => zoomFactor;
        set
        {
            if (value == zoomFactor) return;
            zoomFactor = value;
            page.Font = new Font(page.Font.FontFamily, (float)(baseFontSize * value));
            // Mono leaves the text box one line high after its font changes.
            PerformLayout();
            ZoomFactorChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public Task EnsureCoreWebView2Async()
    {
        if (coreWebView2 == null)
        {
            coreWebView2 = new CoreWebView2(this);
            coreWebView2Controller = new CoreWebView2Controller();
        }

        return Task.CompletedTask;
    }

    public Task<string> ExecuteScriptAsync(string script) => coreWebView2.ExecuteScriptAsync(script);

    /// <summary>
    /// Shows the page's HTML, then runs <paramref name="completed"/> later on the UI thread, as a
    /// real navigation completes asynchronously.
    /// </summary>
    internal void Show(string html, Action completed)
    {
        page.Text = html;
        BeginInvoke(completed);
    }

    /// <summary>Mono leaves the text box one line high when it fills a page that was hidden.</summary>
    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        PerformLayout();
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        page.Focus();
        // Mono selects all of a text box's text as it takes the focus; a page does not.
        page.Select(0, 0);
    }

    private void ApplyColors()
    {
        page.BackColor = defaultBackgroundColor;
        page.ForeColor = defaultBackgroundColor.GetBrightness() < 0.5f ? Color.Gainsboro : Color.Black;
    }
}

namespace TeltaTra.Models;

using Microsoft.Web.WebView2.WinForms;
using TeltaTra.Controls;

/// <summary>
/// One open document: its tab page, the panel that holds its page view, find bar and drop
/// overlay, and the view and file-watching state that MainForm keeps for it.
/// </summary>
internal sealed class DocumentTab
{
    public DocumentTab(string filePath, TabPage tabPage, Panel container, WebView2 webView)
    {
        FilePath = filePath;
        TabPage = tabPage;
        Container = container;
        WebView = webView;
    }

    /// <summary>
    /// The file's full path; for dropped content, the dropped file's name.
    /// </summary>
    public string FilePath { get; }

    public TabPage TabPage { get; }

    /// <summary>
    /// Fills the tab page; FullScreenController moves it onto the form and back.
    /// </summary>
    public Panel Container { get; }

    public WebView2 WebView { get; }

    public FindBar? FindBar { get; set; }

    public ContentDropOverlay? DropOverlay { get; set; }

    /// <summary>
    /// The Markdown of a dropped file that has no path of its own; null for a file tab.
    /// </summary>
    public string? DroppedContent { get; set; }

    public double ScrollY { get; set; }

    public double ZoomFactor { get; set; } = 1.0;

    public string? ResourceHostName { get; set; }

    public bool HasPendingChange { get; set; }

    public bool ReloadPromptShowing { get; set; }

    public System.Windows.Forms.Timer? ReloadDebounceTimer { get; set; }

    public FileSystemWatcher? Watcher { get; set; }

    /// <summary>
    /// False once the WebView is disposed, and before its CoreWebView2 exists.
    /// </summary>
    public bool IsRenderable => !WebView.IsDisposed && WebView.CoreWebView2 != null;
}

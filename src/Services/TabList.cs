namespace TeltaTra.Services;

using Microsoft.Web.WebView2.WinForms;
using TeltaTra.Models;

/// <summary>
/// The open documents, kept in the tab control's own pages: each page's Tag is its
/// <see cref="DocumentTab"/>, so tab order and the selection are always the control's.
/// </summary>
internal sealed class TabList
{
    private readonly TabControl tabControl;

    public TabList(TabControl tabControl)
    {
        this.tabControl = tabControl;
    }

    public int Count => tabControl.TabPages.Count;

    /// <summary>In tab order.</summary>
    public IReadOnlyList<DocumentTab> All => tabControl.TabPages.Cast<TabPage>().Select(p => (DocumentTab)p.Tag).ToList();

    public DocumentTab? Active => tabControl.SelectedTab?.Tag as DocumentTab;

    /// <summary>Null for an index out of range.</summary>
    public DocumentTab? At(int index) =>
        index >= 0 && index < tabControl.TabPages.Count ? (DocumentTab)tabControl.TabPages[index].Tag : null;

    public bool Contains(DocumentTab tab) => tabControl.TabPages.Contains(tab.TabPage);

    /// <summary>
    /// Case-insensitive, like the stored view states. Dropped content is never found: its name is
    /// not a path.
    /// </summary>
    public DocumentTab? FindByPath(string path) =>
        All.FirstOrDefault(t => t.DroppedContent == null && string.Equals(t.FilePath, path, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Adds a page at the end holding a panel and a WebView, both filling it, and selects it.
    /// </summary>
    public DocumentTab Add(string path, string title, Color backColor)
    {
        TabPage page = new(title) { ToolTipText = path, BackColor = backColor };
        Panel container = new() { Dock = DockStyle.Fill, BackColor = backColor };
        WebView2 webView = new() { Dock = DockStyle.Fill };
        container.Controls.Add(webView);
        page.Controls.Add(container);

        DocumentTab tab = new(path, page, container, webView);
        page.Tag = tab;
        tabControl.TabPages.Add(page);
        tabControl.SelectedTab = page;
        return tab;
    }

    public void Select(DocumentTab tab) => tabControl.SelectedTab = tab.TabPage;

    /// <summary>
    /// Removes the tab's page and releases what the tab holds, so no watcher event or debounce
    /// tick arrives for it afterwards.
    /// </summary>
    public void Remove(DocumentTab tab)
    {
        // A closed active tab hands the selection to its right-hand neighbour, or the left-hand one
        // at the end, before it goes: Mono leaves the page it selects itself hidden.
        int index = tabControl.TabPages.IndexOf(tab.TabPage);
        if (index == tabControl.SelectedIndex && Count > 1)
        {
            tabControl.SelectedIndex = index == Count - 1 ? index - 1 : index + 1;
        }

        tabControl.TabPages.Remove(tab.TabPage);
        if (tab.Watcher != null)
        {
            tab.Watcher.EnableRaisingEvents = false;
            tab.Watcher.Dispose();
        }

        tab.ReloadDebounceTimer?.Dispose();
        tab.WebView.Dispose();
        tab.TabPage.Dispose();
    }

    /// <summary>Moves the tab at <paramref name="source"/> to <paramref name="target"/>, keeping it selected.</summary>
    public void Move(int source, int target)
    {
        TabPage page = tabControl.TabPages[source];
        tabControl.TabPages.Remove(page);
        tabControl.TabPages.Insert(target, page);
        tabControl.SelectedTab = page;
    }
}

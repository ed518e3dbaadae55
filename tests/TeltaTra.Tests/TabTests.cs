/*
 * Exercises tab handling in two ways. Through the main window it covers the shortcuts that cycle
 * or pick tabs by number, closing and reopening tabs, and a finished header drag. TabList is also
 * tested on its own, over a bare TabControl in a plain form: its case-insensitive lookup skips
 * dropped content, At checks its range, and Move keeps the moved tab selected.
 */
namespace TeltaTra.Tests;

using TeltaTra.Controls;
using TeltaTra.Models;
using TeltaTra.Services;

public class TabTests
{
    /// <summary>
    /// Gives the TabControl a parent form, so TabList can be tested without a MainForm.
    /// </summary>
    private static TabList TabListIn(Form host)
    {
        TabControl tabControl = new();
        host.Controls.Add(tabControl);
        return new TabList(tabControl);
    }

    private static string ActiveName(MainForm form) => Path.GetFileName(Ui.Tabs(form).Active!.FilePath);

    [Fact]
    public void ShortcutsSwitchTabsWrappingAroundAndByNumber()
    {
        using MainForm form = Ui.Start(Ui.MarkdownFiles("a.md", "b.md", "c.md"));
        // The last file opened is the active one.
        Assert.Equal("c.md", ActiveName(form));

        // Ctrl+PageDown on the last tab wraps to the first, and Ctrl+PageUp on the first wraps
        // back to the last.
        Assert.True(Ui.Shortcut(form, Keys.Control | Keys.PageDown));
        Assert.Equal("a.md", ActiveName(form));
        Assert.True(Ui.Shortcut(form, Keys.Control | Keys.PageUp));
        Assert.Equal("c.md", ActiveName(form));
        // The number keys count from 1, so Ctrl+2 selects b.md.
        Assert.True(Ui.Shortcut(form, Keys.Control | Keys.D2));
        Assert.Equal("b.md", ActiveName(form));
        // Ctrl+7 with three tabs is taken but changes nothing; Ctrl+Shift+1 is not a shortcut.
        Assert.True(Ui.Shortcut(form, Keys.Control | Keys.D7));
        Assert.False(Ui.Shortcut(form, Keys.Control | Keys.Shift | Keys.D1));
        Assert.Equal("b.md", ActiveName(form));
        form.Close();
    }

    [Fact]
    public void ClosedTabsReopenNewestFirstAndTheNeighbourShows()
    {
        using MainForm form = Ui.Start(Ui.MarkdownFiles("a.md", "b.md", "c.md"));
        Ui.Shortcut(form, Keys.Control | Keys.D2);

        // Closing the active middle tab hands the selection to its right-hand neighbour before the
        // page goes, as TabList.Remove does; the visibility check covers the Mono case of a page
        // left hidden.
        Assert.True(Ui.Shortcut(form, Keys.Control | Keys.W));
        Assert.Equal(new[] { "a.md", "c.md" }, Ui.Tabs(form).All.Select(t => Path.GetFileName(t.FilePath)));
        Assert.Equal("c.md", ActiveName(form));
        Assert.True(Ui.Tabs(form).Active!.TabPage.Visible);

        // The context menu's Close Others, on a.md.
        Ui.SetField(form, "contextMenuTargetTab", Ui.Tabs(form).At(0)!);
        // Close Others on a.md leaves it as the single, active tab.
        Ui.Field<ToolStripMenuItem>(form, "menuCloseOthers").PerformClick();
        Assert.Equal("a.md", ActiveName(form));
        Assert.Single(Ui.Tabs(form).All);

        // Each Ctrl+Shift+T reopens the newest closed tab at the end: first c.md, closed by Close
        // Others, then b.md.
        Assert.True(Ui.Shortcut(form, Keys.Control | Keys.Shift | Keys.T));
        Assert.True(Ui.Shortcut(form, Keys.Control | Keys.Shift | Keys.T));
        Assert.Equal(new[] { "a.md", "c.md", "b.md" }, Ui.Tabs(form).All.Select(t => Path.GetFileName(t.FilePath)));
        form.Close();
    }

    [Fact]
    public void DraggingAHeaderOntoAnotherMovesIt()
    {
        using MainForm form = Ui.Start(Ui.MarkdownFiles("a.md", "b.md", "c.md"));
        TabStripController tabStrip = Ui.Field<TabStripController>(form, "tabStrip");

        // Calls the strip's private DragFinished delegate with indexes 0 and 2.
        Ui.Field<Action<int, int>>(tabStrip, "DragFinished")(0, 2);

        // a.md is removed from index 0 and inserted at 2, giving b, c, a, and it stays active.
        Assert.Equal(new[] { "b.md", "c.md", "a.md" }, Ui.Tabs(form).All.Select(t => Path.GetFileName(t.FilePath)));
        Assert.Equal("a.md", ActiveName(form));
        form.Close();
    }

    [Fact]
    public void TabListFindsFilesIgnoringCaseButNeverDroppedContent()
    {
        using Form host = new();
        TabList tabs = TabListIn(host);
        DocumentTab file = tabs.Add("/docs/Notes.md", "Notes.md", Color.White);
        DocumentTab dropped = tabs.Add("dropped.md", "dropped.md", Color.White);
        // Setting DroppedContent makes FindByPath skip the tab, even though its FilePath matches.
        dropped.DroppedContent = "# dropped";

        // Folder, name and extension all differ in case, yet the ordinal case-insensitive
        // comparison matches.
        Assert.Same(file, tabs.FindByPath("/DOCS/notes.MD"));
        Assert.Null(tabs.FindByPath("dropped.md"));
        Assert.Same(dropped, tabs.At(1));
        // Index 2 is past two tabs and -1 is negative; both give null instead of throwing.
        Assert.Null(tabs.At(2));
        Assert.Null(tabs.At(-1));
    }

    [Fact]
    public void TabListMoveKeepsTheMovedTabActive()
    {
        using Form host = new();
        TabList tabs = TabListIn(host);
        DocumentTab a = tabs.Add("a.md", "a.md", Color.White);
        DocumentTab b = tabs.Add("b.md", "b.md", Color.White);
        DocumentTab c = tabs.Add("c.md", "c.md", Color.White);

        // c is taken from the end and inserted first, so a, b, c becomes c, a, b. Add had already
        // selected c, and Move selects it again.
        tabs.Move(2, 0);

        Assert.Equal(new[] { c, a, b }, tabs.All);
        Assert.Same(c, tabs.Active);
    }
}

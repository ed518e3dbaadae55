/*
 * Checks F11 full screen. The toolstrip and the tab control hide, the tab's container moves onto
 * the form, the border goes, and a reload renders with a pinned content width. Escape closes the
 * find bar first; a second Escape restores the container, the border and the window state, and a
 * reload renders without the width.
 */
namespace TeltaTra.Tests;

using TeltaTra.Models;

public class FullScreenTests
{
    [Fact]
    public void F11ShowsThePageAloneAtAPinnedWidthAndEscRestoresTheWindowAfterTheFindBar()
    {
        using MainForm form = Ui.Start(Ui.MarkdownFiles("a.md"));
        DocumentTab tab = Ui.Tabs(form).Active!;
        Control toolStrip = Ui.Field<Control>(form, "toolStrip");
        Control tabControl = Ui.Field<Control>(form, "tabControl");
        (FormBorderStyle border, FormWindowState state) = (form.FormBorderStyle, form.WindowState);

        Assert.True(Ui.Shortcut(form, Keys.F11));
        Assert.False(toolStrip.Visible);
        Assert.False(tabControl.Visible);
        Assert.Same(form, tab.Container.Parent);
        Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
        Ui.Shortcut(form, Keys.F5);
        // The width reaches the page only through a new render, hence F5 and the wait for the
        // style attribute.
        Ui.PumpUntil(() => Ui.PageText(tab).Contains("<html style=\"--content-max-width: "));

        Ui.Shortcut(form, Keys.Control | Keys.F);
        // The open find bar takes this Escape, so full screen stays on.
        Assert.True(Ui.Shortcut(form, Keys.Escape));
        Assert.False(tab.FindBar!.Visible);
        Assert.Same(form, tab.Container.Parent);

        Assert.True(Ui.Shortcut(form, Keys.Escape));
        Assert.True(toolStrip.Visible);
        Assert.True(tabControl.Visible);
        Assert.Same(tab.TabPage, tab.Container.Parent);
        Assert.Equal((border, state), (form.FormBorderStyle, form.WindowState));
        Ui.Shortcut(form, Keys.F5);
        Ui.PumpUntil(() => Ui.PageText(tab).Contains("<html>"));
        form.Close();
    }
}

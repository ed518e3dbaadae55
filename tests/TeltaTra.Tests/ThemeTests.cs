/*
 * Checks that clicking the toolbar's dark-mode button themes the window and its tab dark, and that
 * a second click restores system light colors, with the page re-rendered each time.
 */
namespace TeltaTra.Tests;

using TeltaTra.Controls;
using TeltaTra.Models;

public class ThemeTests
{
    [Fact]
    public void DarkModeButtonThemesTheWindowAndRerendersThePages()
    {
        using MainForm form = Ui.Start(Ui.MarkdownFiles("a.md"));
        DocumentTab tab = Ui.Tabs(form).Active!;
        ToolStripButton button = Ui.Field<ToolStripButton>(form, "btnDarkMode");

        button.PerformClick();
        // Pumps messages until the page HTML carries the dark theme attribute before checking
        // colors.
        Ui.PumpUntil(() => Ui.PageText(tab).Contains("<html data-theme=\"dark\">"));
        Assert.Equal(ThemeColors.DarkDocument, tab.TabPage.BackColor);
        Assert.Equal(ThemeColors.DarkDocument, tab.WebView.DefaultBackgroundColor);
        Assert.Equal(ThemeColors.DarkSurface, Ui.Field<ActivateAwareToolStrip>(form, "toolStrip").BackColor);
        // The button label names the mode the next click switches to.
        Assert.Equal("Light Mode", button.Text);

        button.PerformClick();
        Ui.PumpUntil(() => Ui.PageText(tab).Contains("<html>"));
        Assert.Equal(SystemColors.Control, tab.TabPage.BackColor);
        Assert.Equal("Dark Mode", button.Text);
        form.Close();
    }
}

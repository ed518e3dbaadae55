/*
 * Drives the find bar of a started main window through its keyboard shortcuts, and checks how the
 * find script's answer is read. The first test checks that F3 is not taken before Ctrl+F, that
 * Ctrl+F shows the bar with its text box focused, that typing searches at once, that F3 and
 * Ctrl+Shift+G are taken while the bar shows, and that Escape hides it. The second test checks
 * that F5 searches again only while the bar is visible.
 */
namespace TeltaTra.Tests;

using TeltaTra.Controls;
using TeltaTra.Models;
using TeltaTra.Services;

public class FindTests
{
    [Fact]
    public void CtrlFShowsTheBarThatSearchesAsYouTypeAndEscHidesIt()
    {
        using MainForm form = Ui.Start(Ui.MarkdownFiles("a.md"));
        DocumentTab tab = Ui.Tabs(form).Active!;
        // F3 is not taken before the bar has been opened.
        Assert.False(Ui.Shortcut(form, Keys.F3));

        Assert.True(Ui.Shortcut(form, Keys.Control | Keys.F));
        FindBar bar = tab.FindBar!;
        Assert.True(bar.Visible);
        Assert.True(bar.Controls.OfType<TextBox>().Single().Focused);

        bar.Controls.OfType<TextBox>().Single().Text = "a";
        // The stand-in runs no script and answers "null".
        Assert.Equal("No results", bar.Controls.OfType<Label>().Single().Text);
        Assert.True(Ui.Shortcut(form, Keys.F3));
        Assert.True(Ui.Shortcut(form, Keys.Control | Keys.Shift | Keys.G));

        Assert.True(Ui.Shortcut(form, Keys.Escape));
        Assert.False(bar.Visible);
        // A second Escape has nothing left to close, so it is not taken.
        Assert.False(Ui.Shortcut(form, Keys.Escape));
        form.Close();
    }

    [Fact]
    public void AReloadSearchesAgainOnlyWhileTheBarIsVisible()
    {
        using MainForm form = Ui.Start(Ui.MarkdownFiles("a.md"));
        Ui.Shortcut(form, Keys.Control | Keys.F);
        FindBar bar = Ui.Tabs(form).Active!.FindBar!;
        bar.Controls.OfType<TextBox>().Single().Text = "a";
        Label count = bar.Controls.OfType<Label>().Single();

        // A marker text that only a fresh search can replace; the reload answers later, hence the
        // pumping until "No results" comes back.
        count.Text = "stale";
        Ui.Shortcut(form, Keys.F5);
        Ui.PumpUntil(() => count.Text == "No results");

        Ui.Shortcut(form, Keys.Escape);
        // With the bar hidden, the same reload must leave the marker; 500 ms of pumping gives any
        // search time to arrive.
        count.Text = "stale";
        Ui.Shortcut(form, Keys.F5);
        Ui.Pump(500);
        Assert.Equal("stale", count.Text);
        form.Close();
    }

    [Fact]
    public void TheScriptsAnswerReadsAsCountAndCurrentAndNullAsNoHits()
    {
        Assert.Equal((12, 3), FindBarController.ParseResult("{\"count\":12,\"current\":3}"));
        Assert.Equal((0, 0), FindBarController.ParseResult("null"));
        // The answer reads as (count, current); "null" and an object without current both give (0,
        // 0), so {"count":2} is not read as (2, 0).
        Assert.Equal((0, 0), FindBarController.ParseResult("{\"count\":2}"));
    }
}

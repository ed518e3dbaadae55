/*
 * Checks start-up with file arguments: one file opens one tab whose page shows a heading, and a
 * path given twice opens a single tab, which ends selected.
 */
namespace TeltaTra.Tests;

public class StartupTests
{
    [Fact]
    public void StartWithAFileOpensOneTabShowingItsHeading()
    {
        string[] files = Ui.MarkdownFiles("notes.md");
        using MainForm form = Ui.Start(files);

        Models.DocumentTab tab = Assert.Single(Ui.Tabs(form).All);
        Assert.Equal(files[0], tab.FilePath);
        Assert.Contains(">notes.md</h1>", Ui.PageText(tab));
        form.Close();
    }

    [Fact]
    public void AFileAlreadyOpenIsSelectedNotOpenedTwice()
    {
        string[] files = Ui.MarkdownFiles("a.md", "b.md");
        using MainForm form = Ui.Start(new[] { files[0], files[1], files[0] });

        Assert.Equal(files, Ui.Tabs(form).All.Select(t => t.FilePath));
        // The third argument repeats a.md, so it selects the existing tab rather than adding one.
        Assert.Equal(files[0], Ui.Tabs(form).Active!.FilePath);
        form.Close();
    }
}

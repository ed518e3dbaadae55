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
}

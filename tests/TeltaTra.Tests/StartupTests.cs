namespace TeltaTra.Tests;

public class StartupTests
{
    [Fact]
    public void StartWithAFileOpensOneTabShowingItsHeading()
    {
        string folder = Ui.MarkdownFolder("notes.md");
        using MainForm form = Ui.Start(new[] { Path.Combine(folder, "notes.md") });

        Models.DocumentTab tab = Assert.Single(Ui.Tabs(form).All);
        Assert.Equal(Path.Combine(folder, "notes.md"), tab.FilePath);
        Assert.Contains(">notes.md</h1>", Ui.PageText(tab));
        form.Close();
    }
}

namespace TeltaTra.Tests;

using TeltaTra.Models;
using TeltaTra.Services;

public class ReloadTests
{
    private static string LogText()
    {
        using FileStream stream = new(Path.Combine(FileWatchLog.DefaultFolder, "filewatch.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(stream).ReadToEnd();
    }

    [Fact]
    public void AFileChangedInABackgroundTabIsMarkedAndF5RendersTheActiveFileAgain()
    {
        // A name of its own, so that only this test's header trace matches in the log.
        string name = $"{Guid.NewGuid():N}.md";
        string[] files = Ui.MarkdownFiles(name, "b.md");
        using MainForm form = Ui.Start(files);
        DocumentTab background = Ui.Tabs(form).At(0)!;
        DocumentTab active = Ui.Tabs(form).Active!;

        File.WriteAllText(files[0], "# changed\n");
        Ui.PumpUntil(() => background.HasPendingChange);
        Ui.PumpUntil(() => LogText().Contains($"5 {name} header painted (pending mark shown)"));
        Assert.DoesNotContain(">changed</h1>", Ui.PageText(background));

        // The active tab's own watcher would prompt, in a modal dialog.
        active.Watcher!.EnableRaisingEvents = false;
        File.WriteAllText(files[1], "# edited\n");
        Assert.True(Ui.Shortcut(form, Keys.F5));
        Ui.PumpUntil(() => Ui.PageText(active).Contains(">edited</h1>"));
        form.Close();
    }
}

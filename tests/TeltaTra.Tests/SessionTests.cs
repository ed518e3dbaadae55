/*
 * Checks that a session comes back in the next window started with keepSession: open files, the
 * active tab, dark mode, location, size and zoom per tab. Also checks that a second SingleInstance
 * hands its files to a listening first copy as full paths, that a lone copy sends nothing, and
 * that SessionStore loads a missing or corrupt file as a default state.
 */
namespace TeltaTra.Tests;

using System.Threading;
using TeltaTra.Models;
using TeltaTra.Services;

public class SessionTests
{
    [Fact]
    public void ASessionSavedOnClosingIsRestoredByTheNextWindow()
    {
        string[] files = Ui.MarkdownFiles("a.md", "b.md");
        using (MainForm first = Ui.Start(files))
        {
            Ui.Field<ToolStripButton>(first, "btnDarkMode").PerformClick();
            first.Location = new Point(40, 30);
            first.Size = new Size(700, 500);
            // Zoom goes on the first tab, which is not the active one: b.md, opened last, is
            // selected.
            Ui.Tabs(first).At(0)!.WebView.ZoomFactor = 1.5;
            Ui.Pump();
            first.Close();
        }

        using MainForm second = Ui.Start(Array.Empty<string>(), keepSession: true);

        Assert.Equal(files, Ui.Tabs(second).All.Select(t => t.FilePath));
        Assert.Equal(files[1], Ui.Tabs(second).Active!.FilePath);
        Assert.True(Ui.Field<bool>(second, "darkMode"));
        Assert.Equal(new Point(40, 30), second.Location);
        Assert.Equal(new Size(700, 500), second.Size);
        Assert.Equal(1.5, Ui.Tabs(second).At(0)!.WebView.ZoomFactor);
        second.Close();
    }

    [Fact]
    public void ASecondCopyHandsItsFilesToTheFirst()
    {
        List<string>? received = null;
        using (SingleInstance first = SingleInstance.Acquire())
        {
            Assert.True(first.IsPrimary);
            // TrySendFilesToPrimary returns true only after the acknowledgement, which the
            // listener writes once onFiles has returned, so received is set before the assert
            // reads it.
            first.StartListening(paths => received = paths.ToList());

            using SingleInstance second = SingleInstance.Acquire();
            Assert.False(second.IsPrimary);
            Assert.True(second.TrySendFilesToPrimary(new[] { "notes.md" }));
        }

        // The sender resolves "notes.md" against this process's working folder.
        Assert.Equal(new[] { Path.GetFullPath("notes.md") }, received);
    }

    [Fact]
    public void WithNoFirstCopyTheFilesAreNotSent()
    {
        using SingleInstance only = SingleInstance.Acquire();

        Assert.True(only.IsPrimary);
        // With no listener, Acquire makes this copy primary, and a primary has no pipe to send on.
        Assert.False(only.TrySendFilesToPrimary(new[] { "notes.md" }));
    }

    [Fact]
    public void AMissingOrCorruptSessionLoadsAsAFirstStart()
    {
        string folder = Ui.MarkdownFolder();
        // The "more" folder does not exist yet: Load falls back to defaults, and Save creates the
        // folder.
        SessionStore store = new(Path.Combine(folder, "more", "session.json"));
        SessionState missing = store.Load();
        Assert.Empty(missing.OpenFilePaths);
        Assert.Equal((-1, -1), (missing.WindowX, missing.WindowY));
        Assert.Equal(FormWindowState.Normal, missing.WindowState);

        store.Save(new SessionState { ActiveFilePath = "a.md", WindowX = 5 });
        // A field left unset, such as WindowY, keeps its default of -1 through a save and a load.
        Assert.Equal(("a.md", 5, -1), (store.Load().ActiveFilePath, store.Load().WindowX, store.Load().WindowY));

        File.WriteAllText(Path.Combine(folder, "more", "session.json"), "{ not json");
        // Invalid JSON makes deserializing throw, and Load returns a new state.
        Assert.Null(store.Load().ActiveFilePath);
    }
}

/*
 * Checks the HTML document that Markdown becomes. A file reaches its tab as one document holding
 * the rendered heading, table, task list, code block and relative image, a base tag for the tab's
 * resource host, and the stylesheet and scripts inlined. RenderToHtmlDocument adds the width style
 * and the base tag only when they are given. Files dropped on the overlay open in tabs only when
 * they are Markdown.
 */
namespace TeltaTra.Tests;

using TeltaTra.Controls;
using TeltaTra.Models;
using TeltaTra.Services;

public class RenderingTests
{
    [Fact]
    public void AFileReachesItsTabAsOneHtmlDocument()
    {
        string folder = Ui.MarkdownFolder();
        string path = Path.Combine(folder, "doc.md");
        // One construct for each feature the asserts look for: a heading, a pipe table, a checked
        // task item, a fenced cs block and an image with a relative path.
        File.WriteAllText(path, "# Title\n\n| a | b |\n|---|---|\n| 1 | 2 |\n\n- [x] done\n\n```cs\nvar x = 1;\n```\n\n![pic](images/pic.png)\n");
        using MainForm form = Ui.Start(new[] { path });
        DocumentTab tab = Ui.Tabs(form).Active!;
        string html = Ui.PageText(tab);

        Assert.StartsWith("<!DOCTYPE html>\n<html>", html);
        Assert.Contains($"<base href=\"{LocalResourceHost.BaseUrlFor(tab.ResourceHostName!)}\">", html);
        Assert.Contains(">Title</h1>", html);
        Assert.Contains("<table>", html);
        Assert.Contains("<li class=\"task-list-item\">", html);
        Assert.Contains("<code class=\"language-cs\">", html);
        // The image path stays relative; the base tag resolves it against the tab's resource host.
        Assert.Contains("<img src=\"images/pic.png\"", html);
        Assert.Contains(ThemeCss.Stylesheet, html);
        Assert.Contains(HighlightScript.Source, html);
        Assert.Contains(ViewStateScript.Source, html);
        Assert.Contains(DropScript.Source, html);
        Assert.Contains(FindScript.Source, html);
        form.Close();
    }

    [Fact]
    public void WidthAndBaseAppearOnlyWhenGiven()
    {
        // With true as the second argument the html tag gets data-theme="dark", as the wide case
        // shows; null width and base leave both out.
        string plain = MarkdownRenderer.RenderToHtmlDocument("text", false, null, null);
        string wide = MarkdownRenderer.RenderToHtmlDocument("text", true, 1200, "https://doc-1.smv-doc.invalid/");

        Assert.DoesNotContain("--content-max-width:", plain);
        Assert.DoesNotContain("<base", plain);
        // A width of 1200 becomes the style value 1200px.
        Assert.Contains("<html data-theme=\"dark\" style=\"--content-max-width: 1200px\">", wide);
        Assert.Contains("<base href=\"https://doc-1.smv-doc.invalid/\">", wide);
    }

    [Fact]
    public void FilesDroppedOnTheOverlayOpenInTabsMarkdownOnly()
    {
        string folder = Ui.MarkdownFolder("a.md", "b.markdown", "c.txt");
        using MainForm form = Ui.Start(new[] { Path.Combine(folder, "a.md") });
        DocumentTab tab = Ui.Tabs(form).Active!;
        // The overlay is shown by calling the form's private method by name.
        Ui.Call(form, "ShowContentDropOverlay", tab);
        ContentDropOverlay overlay = tab.DropOverlay!;
        Assert.True(overlay.Visible);

        // The drop goes straight to the overlay's IDropTarget. Of b.markdown and c.txt, only
        // b.markdown opens, after a.md, and the overlay hides.
        DataObject data = new(DataFormats.FileDrop, new[] { "b.markdown", "c.txt" }.Select(n => Path.Combine(folder, n)).ToArray());
        ((IDropTarget)overlay).OnDragDrop(new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));

        Assert.False(overlay.Visible);
        Assert.Equal(new[] { "a.md", "b.markdown" }, Ui.Tabs(form).All.Select(t => Path.GetFileName(t.FilePath)));
        form.Close();
    }
}

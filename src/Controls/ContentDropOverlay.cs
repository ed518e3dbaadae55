namespace TeltaTra.Controls;

using TeltaTra.Services;

/// <summary>
/// Laid over a tab's page while files are dragged onto it, to take the drop: the page itself
/// cannot hand over the dropped files' paths.
/// </summary>
internal sealed class ContentDropOverlay : Label
{
    public ContentDropOverlay()
    {
        Dock = DockStyle.Fill;
        AllowDrop = true;
        Visible = false;
        TextAlign = ContentAlignment.MiddleCenter;
        Font = new Font("Segoe UI", 12f);
        Text = "Drop Markdown files to open them";
    }

    /// <summary>The dropped Markdown files' paths; other files are left out.</summary>
    public event EventHandler<string[]>? MarkdownFilesDropped;

    /// <summary>Shows the overlay on top of the page, filling the container.</summary>
    public void Present()
    {
        Visible = true;
        BringToFront();
    }

    public void ApplyTheme(bool dark)
    {
        BackColor = dark ? ThemeColors.DarkChrome : Color.FromArgb(246, 248, 250);
        ForeColor = dark ? Color.FromArgb(139, 148, 158) : Color.FromArgb(101, 109, 118);
    }

    protected override void OnDragEnter(DragEventArgs drgevent)
    {
        base.OnDragEnter(drgevent);
        drgevent.Effect = MarkdownPaths(drgevent).Length > 0 ? DragDropEffects.Copy : DragDropEffects.None;
    }

    protected override void OnDragLeave(EventArgs e)
    {
        base.OnDragLeave(e);
        Visible = false;
    }

    protected override void OnDragDrop(DragEventArgs drgevent)
    {
        base.OnDragDrop(drgevent);
        Visible = false;
        string[] paths = MarkdownPaths(drgevent);
        if (paths.Length > 0)
        {
            MarkdownFilesDropped?.Invoke(this, paths);
        }
    }

    private static string[] MarkdownPaths(DragEventArgs e) =>
        e.Data?.GetData(DataFormats.FileDrop) is string[] files
            ? files.Where(MarkdownFile.IsMarkdown).ToArray()
            : Array.Empty<string>();
}

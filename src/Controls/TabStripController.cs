namespace TeltaTra.Controls;

using TeltaTra.Services;

/// <summary>
/// Draws and handles the owner-drawn tab headers: the title, a close glyph at the right end, a
/// mark while the file has changed on disk, close and context-menu clicks, and reordering by
/// dragging a header onto another.
/// </summary>
internal sealed class TabStripController
{
    private const int CloseGlyphSize = 10;
    private const int MarkSize = 6;

    private readonly TabControl tabControl;
    private readonly Func<bool> isDarkMode;
    private readonly Func<int, bool> hasPendingChange;
    private int dragSourceIndex = -1;

    public TabStripController(TabControl tabControl, Func<bool> isDarkMode, Func<int, bool> hasPendingChange)
    {
        this.tabControl = tabControl;
        this.isDarkMode = isDarkMode;
        this.hasPendingChange = hasPendingChange;

        tabControl.DrawItem += DrawTab;
        tabControl.MouseDown += OnMouseDown;
        tabControl.MouseUp += OnMouseUp;
    }

    /// <summary>The index of the header whose close glyph was clicked.</summary>
    public event Action<int>? CloseRequested;

    /// <summary>The right-clicked header's index, and where, in the tab control's coordinates.</summary>
    public event Action<int, Point>? ContextMenuRequested;

    /// <summary>
    /// On the release that ends a press on a header: the pressed header's index, and the index of
    /// the header under the pointer, or -1. Equal for a plain click.
    /// </summary>
    public event Action<int, int>? DragFinished;

    /// <summary>True from a left press on a header until its release.</summary>
    public bool IsDraggingTab { get; private set; }

    private static Rectangle CloseGlyphBounds(Rectangle tab) =>
        new(tab.Right - CloseGlyphSize - 6, tab.Y + (tab.Height - CloseGlyphSize) / 2, CloseGlyphSize, CloseGlyphSize);

    private int IndexAt(Point location)
    {
        for (int i = 0; i < tabControl.TabCount; i++)
        {
            if (tabControl.GetTabRect(i).Contains(location))
            {
                return i;
            }
        }

        return -1;
    }

    private void DrawTab(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= tabControl.TabCount)
        {
            return;
        }

        string title = tabControl.TabPages[e.Index].Text;
        bool dark = isDarkMode();
        bool selected = e.Index == tabControl.SelectedIndex;
        bool pending = hasPendingChange(e.Index);
        Rectangle bounds = e.Bounds;

        Color back = dark
            ? (selected ? ThemeColors.DarkDocument : ThemeColors.DarkChrome)
            : (selected ? Color.White : Color.FromArgb(240, 240, 240));
        Color fore = dark
            ? (selected ? Color.White : Color.FromArgb(160, 160, 165))
            : (selected ? Color.FromArgb(30, 30, 30) : Color.FromArgb(90, 90, 90));
        using (SolidBrush brush = new(back))
        {
            e.Graphics.FillRectangle(brush, bounds);
        }

        if (selected)
        {
            using SolidBrush accent = new(dark ? Color.FromArgb(47, 129, 247) : Color.FromArgb(9, 105, 218));
            e.Graphics.FillRectangle(accent, bounds.X, bounds.Y, bounds.Width, 2);
        }

        // The changed-on-disk mark: a dot before the title.
        if (pending)
        {
            using SolidBrush mark = new(Color.FromArgb(219, 109, 40));
            e.Graphics.FillEllipse(mark, bounds.X + 5, bounds.Y + (bounds.Height - MarkSize) / 2, MarkSize, MarkSize);
        }

        Rectangle close = CloseGlyphBounds(bounds);
        Rectangle text = Rectangle.FromLTRB(bounds.X + 12, bounds.Y, close.Left - 2, bounds.Bottom);
        TextRenderer.DrawText(
            e.Graphics,
            title,
            tabControl.Font,
            text,
            fore,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

        using (Pen pen = new(fore, 1.5f))
        {
            e.Graphics.DrawLine(pen, close.Left + 1, close.Top + 1, close.Right - 1, close.Bottom - 1);
            e.Graphics.DrawLine(pen, close.Right - 1, close.Top + 1, close.Left + 1, close.Bottom - 1);
        }

        FileWatchLog.WritePaintTrace(title, () => $"5 {title} header painted (pending mark {(pending ? "shown" : "cleared")})");
    }

    private void OnMouseDown(object? sender, MouseEventArgs e)
    {
        int index = IndexAt(e.Location);
        if (index < 0 || e.Button != MouseButtons.Left)
        {
            return;
        }

        if (CloseGlyphBounds(tabControl.GetTabRect(index)).Contains(e.Location))
        {
            CloseRequested?.Invoke(index);
            return;
        }

        // The press selects the tab first, which can open the changed-on-disk prompt; its dialog
        // takes the release, so such a press starts no drag.
        if ((Control.MouseButtons & MouseButtons.Left) == 0)
        {
            return;
        }

        dragSourceIndex = index;
        IsDraggingTab = true;
        // Captured, so the release comes back here even off the strip.
        tabControl.Capture = true;
    }

    private void OnMouseUp(object? sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Right)
        {
            int index = IndexAt(e.Location);
            if (index >= 0)
            {
                ContextMenuRequested?.Invoke(index, e.Location);
            }

            return;
        }

        if (!IsDraggingTab || e.Button != MouseButtons.Left)
        {
            return;
        }

        tabControl.Capture = false;
        int source = dragSourceIndex;
        dragSourceIndex = -1;
        try
        {
            DragFinished?.Invoke(source, IndexAt(e.Location));
        }
        finally
        {
            // Still true while MainForm moves the tab, so the selection changes of the move are
            // not saved one by one.
            IsDraggingTab = false;
        }
    }
}

namespace TeltaTra.Controls;

/// <summary>
/// Paints the toolbar in the light or dark theme: its own BackColor with no border line, hovered,
/// pressed and checked buttons and separators in the theme's colours. Text keeps its item's
/// ForeColor, which is the toolbar's unless the item sets its own (the version label).
/// </summary>
internal sealed class ThemedToolStripRenderer : ToolStripRenderer
{
    private readonly Color hover;
    private readonly Color pressed;
    private readonly Color separator;

    public ThemedToolStripRenderer(bool dark)
    {
        hover = dark ? Color.FromArgb(0x30, 0x36, 0x3d) : Color.FromArgb(0xe6, 0xe8, 0xeb);
        pressed = dark ? Color.FromArgb(0x3d, 0x44, 0x4d) : Color.FromArgb(0xd0, 0xd7, 0xde);
        separator = dark ? Color.FromArgb(0x44, 0x4c, 0x56) : Color.FromArgb(0xd0, 0xd7, 0xde);
    }

    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        using SolidBrush brush = new(e.ToolStrip.BackColor);
        e.Graphics.FillRectangle(brush, e.AffectedBounds);
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        // No border line under the toolbar.
    }

    protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
    {
        bool isChecked = e.Item is ToolStripButton { Checked: true };
        if (!e.Item.Pressed && !e.Item.Selected && !isChecked)
        {
            return;
        }

        // A checked button (Dark Mode) looks pressed; hovering it lightens it like any other.
        using SolidBrush brush = new(e.Item.Pressed || (isChecked && !e.Item.Selected) ? pressed : hover);
        e.Graphics.FillRectangle(brush, new Rectangle(Point.Empty, e.Item.Size));
    }

    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
    {
        int x = e.Item.Width / 2;
        using Pen pen = new(separator);
        e.Graphics.DrawLine(pen, x, 4, x, e.Item.Height - 4);
    }
}

namespace TeltaTra.Controls;

using System.Runtime.InteropServices;

/// <summary>
/// A double-buffered TabControl that fills its header row, behind and beside the tabs, with
/// <see cref="StripBackColor"/>, and on Windows draws the arrows that scroll an overflowing row in
/// <see cref="ScrollArrowColor"/>. Under Mono those arrows are Mono's own.
/// </summary>
internal sealed class FlickerFreeTabControl : TabControl
{
    private const int WM_PAINT = 0x000F;

    private Color stripBackColor = SystemColors.Control;
    private Color scrollArrowColor = SystemColors.ControlText;
    private ScrollArrows? scrollArrows;

    public FlickerFreeTabControl()
    {
        DoubleBuffered = true;
    }

    public Color StripBackColor
    {
        get => stripBackColor;
        set
        {
            stripBackColor = value;
            Invalidate();
        }
    }

    public Color ScrollArrowColor
    {
        get => scrollArrowColor;
        set
        {
            scrollArrowColor = value;
            // Children too: the arrows are the native control's own child window.
            Invalidate(true);
        }
    }

    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        if (m.Msg == WM_PAINT)
        {
            PaintStrip();
            AttachScrollArrows();
        }
    }

    /// <summary>
    /// The owner-drawn tabs paint only themselves; the rest of the row is the control's, so it is
    /// painted over once the control has drawn.
    /// </summary>
    private void PaintStrip()
    {
        if (TabCount == 0)
        {
            return;
        }

        using Region strip = new(new Rectangle(0, 0, Width, GetTabRect(0).Bottom));
        for (int i = 0; i < TabCount; i++)
        {
            strip.Exclude(GetTabRect(i));
        }

        using Graphics graphics = CreateGraphics();
        using SolidBrush brush = new(stripBackColor);
        graphics.FillRegion(brush, strip);
    }

    /// <summary>
    /// The native control creates its up-down arrows only while the row overflows, and destroys
    /// them again, so they are looked for after each paint.
    /// </summary>
    private void AttachScrollArrows()
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT
            || (scrollArrows != null && scrollArrows.Handle != IntPtr.Zero))
        {
            return;
        }

        IntPtr upDown = FindWindowEx(Handle, IntPtr.Zero, "msctls_updown32", null);
        scrollArrows = upDown != IntPtr.Zero ? new ScrollArrows(this, upDown) : null;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string? windowName);

    /// <summary>Paints the two arrows of the native up-down control over the strip colour.</summary>
    private sealed class ScrollArrows : NativeWindow
    {
        private readonly FlickerFreeTabControl owner;

        public ScrollArrows(FlickerFreeTabControl owner, IntPtr handle)
        {
            this.owner = owner;
            AssignHandle(handle);
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == WM_PAINT)
            {
                using Graphics graphics = Graphics.FromHwnd(Handle);
                Rectangle bounds = Rectangle.Round(graphics.VisibleClipBounds);
                using SolidBrush back = new(owner.StripBackColor);
                using SolidBrush arrow = new(owner.ScrollArrowColor);
                graphics.FillRectangle(back, bounds);
                int half = bounds.Width / 2;
                int middle = bounds.Height / 2;
                graphics.FillPolygon(arrow, new[] { new Point(half / 2 + 3, middle - 4), new Point(half / 2 + 3, middle + 4), new Point(half / 2 - 1, middle) });
                graphics.FillPolygon(arrow, new[] { new Point(half + half / 2 - 2, middle - 4), new Point(half + half / 2 - 2, middle + 4), new Point(half + half / 2 + 2, middle) });
            }
        }
    }
}

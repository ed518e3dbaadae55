namespace TeltaTra.Controls;

/// <summary>
/// The find bar at the top of a tab's page: a query box, the count, previous and next buttons and
/// a close button. FindBarController does the searching.
/// </summary>
internal sealed class FindBar : FlowLayoutPanel
{
    private readonly TextBox queryBox = new() { Width = 240, Margin = new Padding(3, 5, 6, 3) };
    private readonly Label countLabel = new() { AutoSize = false, Width = 90, Height = 26, TextAlign = ContentAlignment.MiddleLeft };
    private readonly Button previousButton = NewButton("\u2191");
    private readonly Button nextButton = NewButton("\u2193");
    private readonly Button closeButton = NewButton("\u2715");
    private readonly ToolTip toolTip = new();

    public FindBar()
    {
        Dock = DockStyle.Top;
        Height = 36;
        WrapContents = false;
        Padding = new Padding(8, 2, 8, 2);

        queryBox.TextChanged += (_, _) => QueryChanged?.Invoke(this, EventArgs.Empty);
        // Enter steps to the next hit, Shift+Enter to the previous one.
        queryBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                (e.Shift ? PreviousRequested : NextRequested)?.Invoke(this, EventArgs.Empty);
            }
        };
        previousButton.Click += (_, _) => PreviousRequested?.Invoke(this, EventArgs.Empty);
        nextButton.Click += (_, _) => NextRequested?.Invoke(this, EventArgs.Empty);
        closeButton.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);

        toolTip.SetToolTip(previousButton, "Previous (Shift+F3)");
        toolTip.SetToolTip(nextButton, "Next (F3)");
        toolTip.SetToolTip(closeButton, "Close (Esc)");

        Controls.AddRange(new Control[] { queryBox, countLabel, previousButton, nextButton, closeButton });
    }

    public event EventHandler? QueryChanged;

    public event EventHandler? NextRequested;

    public event EventHandler? PreviousRequested;

    public event EventHandler? CloseRequested;

    public string Query => queryBox.Text;

    public void FocusQuery()
    {
        queryBox.Focus();
        queryBox.SelectAll();
    }

    /// <summary>"3 of 12", "No results", or nothing while the query is empty.</summary>
    public void ShowCount(int count, int current) =>
        countLabel.Text = Query.Length == 0 ? "" : count == 0 ? "No results" : $"{current} of {count}";

    public void ApplyTheme(bool dark)
    {
        BackColor = dark ? ThemeColors.DarkSurface : Color.FromArgb(246, 248, 250);
        ForeColor = dark ? Color.FromArgb(201, 209, 217) : Color.FromArgb(31, 35, 40);
        queryBox.BackColor = dark ? ThemeColors.DarkDocument : Color.White;
        queryBox.ForeColor = ForeColor;
        foreach (Button button in new[] { previousButton, nextButton, closeButton })
        {
            button.FlatAppearance.BorderColor = BackColor;
            button.FlatAppearance.MouseOverBackColor = dark ? Color.FromArgb(48, 54, 61) : Color.FromArgb(230, 232, 235);
        }
    }

    private static Button NewButton(string glyph) => new()
    {
        Text = glyph,
        Width = 30,
        Height = 26,
        FlatStyle = FlatStyle.Flat,
        TabStop = false,
    };
}

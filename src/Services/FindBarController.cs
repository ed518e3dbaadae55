namespace TeltaTra.Services;

using System.Text.Json;
using TeltaTra.Controls;
using TeltaTra.Models;

/// <summary>
/// Drives each tab's <see cref="FindBar"/> and the page's <see cref="FindScript"/>.
/// </summary>
internal sealed class FindBarController
{
    /// <summary>
    /// Makes the tab's bar the first time; searches at once when the bar already holds a query.
    /// </summary>
    public void ShowFor(DocumentTab tab, bool dark)
    {
        FindBar? bar = tab.FindBar;
        if (bar == null)
        {
            bar = new FindBar();
            bar.QueryChanged += (_, _) => Search(tab);
            bar.NextRequested += (_, _) => Next(tab);
            bar.PreviousRequested += (_, _) => Prev(tab);
            bar.CloseRequested += (_, _) => Hide(tab);
            tab.Container.Controls.Add(bar);
            tab.FindBar = bar;
        }

        bar.ApplyTheme(dark);
        bar.Visible = true;
        bar.FocusQuery();
        if (bar.Query.Length > 0)
        {
            Search(tab);
        }
    }

    public void Next(DocumentTab tab) => Run(tab, "window.mdFind.next()");

    public void Prev(DocumentTab tab) => Run(tab, "window.mdFind.prev()");

    public void Hide(DocumentTab tab)
    {
        if (tab.FindBar == null)
        {
            return;
        }

        tab.FindBar.Visible = false;
        Run(tab, "window.mdFind.clear()");
        tab.WebView.Focus();
    }

    /// <summary>
    /// Runs the visible bar's query again over a freshly rendered page, whose highlights are gone.
    /// </summary>
    public void Reapply(DocumentTab tab)
    {
        if (tab.FindBar?.Visible == true)
        {
            Search(tab);
        }
    }

    /// <summary>
    /// Reads the script's { count, current }; "null", or anything else, reads as no hits.
    /// </summary>
    internal static (int Count, int Current) ParseResult(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("count", out JsonElement count)
                && root.TryGetProperty("current", out JsonElement current))
            {
                return (count.GetInt32(), current.GetInt32());
            }
        }
        catch
        {
        }

        return (0, 0);
    }

    private static void Search(DocumentTab tab) =>
        Run(tab, $"window.mdFind.search({JsonSerializer.Serialize(tab.FindBar?.Query ?? "")})");

    /// <summary>
    /// Exceptions are swallowed because this is async void: the page may be gone by the time the
    /// script answers.
    /// </summary>
    private static async void Run(DocumentTab tab, string script)
    {
        if (!tab.IsRenderable)
        {
            return;
        }

        try
        {
            string json = await tab.WebView.CoreWebView2.ExecuteScriptAsync(script);
            (int count, int current) = ParseResult(json);
            tab.FindBar?.ShowCount(count, current);
        }
        catch
        {
        }
    }
}

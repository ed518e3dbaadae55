namespace TeltaTra.Services;

using System.Net;
using System.Text;
using Markdig;

/// <summary>
/// Turns a document's Markdown into the whole HTML page that its tab shows: the stylesheet, the
/// rendered body, and the page scripts.
/// </summary>
internal static class MarkdownRenderer
{
    /// <summary>
    /// Built once. The advanced extensions bring the tables, task lists and the rest that ThemeCss
    /// styles; fenced code keeps Markdig's "language-…" classes, which HighlightScript reads.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UseAdvancedExtensions()
        .Build();

    private static readonly string[] PageScripts =
        [HighlightScript.Source, ViewStateScript.Source, DropScript.Source, FindScript.Source];

    /// <summary>
    /// <paramref name="maxWidthPx"/> sets --content-max-width on the root element, as
    /// FullScreenController does on a live page; <paramref name="baseUrl"/> becomes the page's base,
    /// so relative images and links resolve under the document's own virtual host.
    /// </summary>
    public static string RenderToHtmlDocument(string markdown, bool darkMode, int? maxWidthPx, string? baseUrl)
    {
        StringBuilder html = new();
        html.Append("<!DOCTYPE html>\n<html");
        if (darkMode)
        {
            html.Append(" data-theme=\"dark\"");
        }

        if (maxWidthPx.HasValue)
        {
            html.Append(" style=\"--content-max-width: ").Append(maxWidthPx.Value).Append("px\"");
        }

        html.Append(">\n<head>\n<meta charset=\"utf-8\">\n");
        if (baseUrl != null)
        {
            html.Append("<base href=\"").Append(WebUtility.HtmlEncode(baseUrl)).Append("\">\n");
        }

        html.Append("<style>\n").Append(ThemeCss.Stylesheet).Append("\n</style>\n</head>\n<body>\n");
        html.Append("<article class=\"markdown-body\">\n").Append(Markdown.ToHtml(markdown, Pipeline)).Append("</article>\n");
        foreach (string script in PageScripts)
        {
            html.Append("<script>\n").Append(script).Append("\n</script>\n");
        }

        html.Append("</body>\n</html>\n");
        return html.ToString();
    }
}

/*
 * Holds the file-dialog filter, and treats a path as Markdown when it ends in .md or .markdown, in
 * any letter case.
 */
namespace TeltaTra.Services;

using System;
using System.Linq;

internal static class MarkdownFile
{
    public const string OpenDialogFilter = "Markdown files (*.md;*.markdown)|*.md;*.markdown|All files (*.*)|*.*";

    private static readonly string[] Extensions = [".md", ".markdown"];

    public static bool IsMarkdown(string path) =>
        Extensions.Any(ext => path.EndsWith(ext, StringComparison.OrdinalIgnoreCase));
}

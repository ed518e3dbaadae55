namespace TeltaTra.Models;

/// <summary>
/// What SessionStore keeps between runs. A new state is a first start: no files, no saved size,
/// and -1 in both coordinates for "no saved position".
/// </summary>
internal sealed class SessionState
{
    public List<string> OpenFilePaths { get; set; } = new();

    public string? ActiveFilePath { get; set; }

    public bool DarkMode { get; set; }

    public int WindowWidth { get; set; }

    public int WindowHeight { get; set; }

    public int WindowX { get; set; } = -1;

    public int WindowY { get; set; } = -1;

    public FormWindowState WindowState { get; set; } = FormWindowState.Normal;

    public Dictionary<string, DocumentViewState> DocumentViews { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

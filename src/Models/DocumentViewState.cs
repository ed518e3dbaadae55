namespace TeltaTra.Models;

/// <summary>
/// A document's scroll position and zoom, kept across closing and reopening it.
/// </summary>
internal sealed class DocumentViewState
{
    public double ScrollY { get; set; }

    public double ZoomFactor { get; set; }
}

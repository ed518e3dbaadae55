namespace TeltaTra.Services;

/// <summary>
/// Tells the host about files dragged onto the page: a <c>dragEnter</c> web message when they
/// arrive, and a <c>filesDropped</c> message with the text of each Markdown file dropped on the page
/// itself.
/// </summary>
internal static class DropScript
{
    /// <summary>
    /// Only drags that carry files count. The drop's default is prevented, so the page never
    /// navigates to the dropped file. Files other than .md and .markdown are left out, and a drop
    /// with none of those posts nothing. As in ViewStateScript, nothing is posted outside WebView2.
    /// </summary>
    public const string Source = @"(function () {
    function hasFiles(e) {
        var types = e.dataTransfer && e.dataTransfer.types;
        return !!types && Array.prototype.indexOf.call(types, 'Files') >= 0;
    }

    function post(message) {
        if (window.chrome && window.chrome.webview)
            window.chrome.webview.postMessage(message);
    }

    document.addEventListener('dragenter', function (e) {
        if (hasFiles(e)) post({ type: 'dragEnter' });
    });

    document.addEventListener('dragover', function (e) {
        if (hasFiles(e)) e.preventDefault();
    });

    document.addEventListener('drop', function (e) {
        if (!hasFiles(e)) return;
        e.preventDefault();
        var files = Array.prototype.filter.call(e.dataTransfer.files, function (f) {
            return /\.(md|markdown)$/i.test(f.name);
        });
        if (files.length === 0) return;
        Promise.all(files.map(function (f) {
            return f.text().then(function (content) { return { name: f.name, content: content }; });
        })).then(function (list) {
            post({ type: 'filesDropped', files: list });
        });
    });
})();";
}

namespace TeltaTra.Services;

/// <summary>
/// Reports the document's scroll position to the host as a <c>scroll</c> web message,
/// throttled to one every 200 ms and sent once more when the page is hidden.
/// </summary>
internal static class ViewStateScript
{
    /// <summary>
    /// A burst of scroll events arms a single 200 ms timer; post clears it and sends only if
    /// scrollY differs from the last value sent, so an unchanged position is never reposted. The
    /// page may also run outside WebView2, where chrome.webview is absent and nothing is sent.
    /// </summary>
    public const string Source = @"(function () {
    var pending = null;
    var lastSent = -1;

    function post() {
        pending = null;
        var y = window.scrollY;
        if (y === lastSent) return;
        lastSent = y;
        if (window.chrome && window.chrome.webview)
            window.chrome.webview.postMessage({ type: 'scroll', y: y });
    }

    window.addEventListener('scroll', function () {
        if (pending === null) pending = setTimeout(post, 200);
    }, { passive: true });

    // The trailing edge of a throttle can be the position that matters (the user scrolls
    // and immediately closes the window), so a scroll that has stopped reports once more.
    window.addEventListener('pagehide', post);
    document.addEventListener('visibilitychange', function () {
        if (document.visibilityState === 'hidden') post();
    });
})();";
}

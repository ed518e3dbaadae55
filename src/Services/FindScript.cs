namespace TeltaTra.Services;

/// <summary>
/// Find in page: <c>window.mdFind</c>, called by FindBarController through ExecuteScriptAsync.
/// </summary>
internal static class FindScript
{
    /// <summary>
    /// search(query) marks every case-insensitive hit in the document's text, outside scripts and
    /// styles, as mark.md-find-hit, makes the first current (md-find-current) and scrolls it into
    /// view; next() and prev() step the current hit with wrap-around; clear() removes the marks.
    /// Each answers { count, current }, current counting from 1, or 0 with no hits.
    /// </summary>
    public const string Source = @"(function () {
    var hits = [];
    var current = -1;

    function result() {
        return { count: hits.length, current: current + 1 };
    }

    function clear() {
        for (var i = 0; i < hits.length; i++) {
            var parent = hits[i].parentNode;
            if (!parent) continue;
            parent.replaceChild(document.createTextNode(hits[i].textContent), hits[i]);
            parent.normalize();
        }
        hits = [];
        current = -1;
        return result();
    }

    function select(index) {
        if (current >= 0) hits[current].classList.remove('md-find-current');
        current = index;
        hits[current].classList.add('md-find-current');
        hits[current].scrollIntoView({ block: 'center' });
    }

    function textNodes() {
        var walker = document.createTreeWalker(document.body, NodeFilter.SHOW_TEXT, {
            acceptNode: function (node) {
                var tag = node.parentNode.nodeName;
                return tag === 'SCRIPT' || tag === 'STYLE' ? NodeFilter.FILTER_REJECT : NodeFilter.FILTER_ACCEPT;
            }
        });
        var nodes = [];
        while (walker.nextNode()) nodes.push(walker.currentNode);
        return nodes;
    }

    function search(query) {
        clear();
        if (!query) return result();
        var needle = query.toLowerCase();
        var nodes = textNodes();
        for (var i = 0; i < nodes.length; i++) {
            var text = nodes[i].nodeValue;
            var lower = text.toLowerCase();
            var at = lower.indexOf(needle);
            if (at < 0) continue;
            var fragment = document.createDocumentFragment();
            var from = 0;
            for (; at >= 0; at = lower.indexOf(needle, from)) {
                fragment.appendChild(document.createTextNode(text.slice(from, at)));
                var mark = document.createElement('mark');
                mark.className = 'md-find-hit';
                mark.textContent = text.slice(at, at + needle.length);
                fragment.appendChild(mark);
                hits.push(mark);
                from = at + needle.length;
            }
            fragment.appendChild(document.createTextNode(text.slice(from)));
            nodes[i].parentNode.replaceChild(fragment, nodes[i]);
        }
        if (hits.length > 0) select(0);
        return result();
    }

    function step(delta) {
        if (hits.length > 0) select((current + delta + hits.length) % hits.length);
        return result();
    }

    window.mdFind = {
        search: search,
        next: function () { return step(1); },
        prev: function () { return step(-1); },
        clear: clear
    };
})();";
}

/*
 * Supplies the renderer's whole stylesheet as one CSS string. Colours are custom properties: :root
 * holds the light values, and html[data-theme="dark"] overrides the same names. Every other rule
 * reads them through var(), so switching that attribute recolours the page without touching
 * individual rules. The tok-* classes colour the spans HighlightScript emits, and mark.md-find-hit
 * styles search hits. Under @media print, the palette and token variables are set back to their
 * light values. Print also drops the width cap and padding, clears search-hit backgrounds and asks
 * the browser not to break code, tables and quotes across pages.
 */
namespace TeltaTra.Services;

/// <summary>
/// Renderer CSS. The light palette is the default; the dark one applies while the page's root
/// element carries <c>data-theme="dark"</c>, and the WebView2 native scrollbar's dark/light
/// appearance follows through <c>color-scheme</c>. Printing always uses the light palette.
/// </summary>
internal static class ThemeCss
{
	/// <summary>
	/// In this C# verbatim string each doubled quote becomes a single quote in the CSS. A new
	/// colour variable needs a light value in :root and a dark value in the dark block, plus a copy
	/// in the print block if it must print light. The scrollbar thumb is 14px wide, and its 3px
	/// border in the background colour leaves an 8px visible bar. The content width follows
	/// clamp(900px, 92vw, 1400px): an 800px viewport gives 736px, raised to 900px; 1200px gives
	/// 1104px; 2000px gives 1840px, capped at 1400px. When --content-max-width is set, it replaces
	/// the clamp.
	/// </summary>
	public const string Stylesheet = @":root {
    color-scheme: light;
    --fg: #1f2328;
    --bg: #ffffff;
    --border: #d0d7de;
    --muted: #656d76;
    --link: #0969da;
    --code-bg: rgba(175, 184, 193, 0.2);
    --pre-bg: #f6f8fa;
    --blockquote-border: #d0d7de;
    --table-alt-bg: #f6f8fa;
    --hit-bg: #fff2a8;
    --hit-current-bg: #ffb347;
    --scrollbar-thumb: #c1c1c1;
    --scrollbar-thumb-hover: #a8a8a8;

    /* Code token colours (see HighlightScript), GitHub's light palette. */
    --tok-com: #6e7781;
    --tok-str: #0a3069;
    --tok-num: #0550ae;
    --tok-kw: #cf222e;
    --tok-lit: #0550ae;
    --tok-fn: #8250df;
    --tok-typ: #953800;
    --tok-attr: #116329;
    --tok-prop: #0550ae;
    --tok-tag: #116329;
    --tok-var: #953800;
}

html[data-theme=""dark""] {
    color-scheme: dark;
    --fg: #c9d1d9;
    --bg: #0d1117;
    --border: #30363d;
    --muted: #8b949e;
    --link: #58a6ff;
    --code-bg: rgba(110, 118, 129, 0.4);
    --pre-bg: #161b22;
    --blockquote-border: #3b434b;
    --table-alt-bg: #161b22;
    --hit-bg: #7a6a1f;
    --hit-current-bg: #b8860b;
    --scrollbar-thumb: #484f58;
    --scrollbar-thumb-hover: #6e7681;

    --tok-com: #8b949e;
    --tok-str: #a5d6ff;
    --tok-num: #79c0ff;
    --tok-kw: #ff7b72;
    --tok-lit: #79c0ff;
    --tok-fn: #d2a8ff;
    --tok-typ: #ffa657;
    --tok-attr: #7ee787;
    --tok-prop: #79c0ff;
    --tok-tag: #7ee787;
    --tok-var: #ffa657;
}

/* color-scheme above is what actually flips WebView2's native (non-overlay) scrollbar to
   dark; these ::-webkit-scrollbar rules just match its color to the rest of the theme
   instead of Chromium's stock gray-on-white/gray-on-black default. */
::-webkit-scrollbar {
    width: 14px;
    height: 14px;
}

::-webkit-scrollbar-track {
    background: var(--bg);
}

::-webkit-scrollbar-thumb {
    background-color: var(--scrollbar-thumb);
    border-radius: 7px;
    border: 3px solid var(--bg);
}

::-webkit-scrollbar-thumb:hover {
    background-color: var(--scrollbar-thumb-hover);
}

* { box-sizing: border-box; }

html, body {
    margin: 0;
    padding: 0;
    background: var(--bg);
    color: var(--fg);
}

body {
    font-family: -apple-system, ""Segoe UI"", ""Helvetica Neue"", Arial, sans-serif;
    font-size: 16px;
    line-height: 1.6;
}

.markdown-body {
    /* Fixed at 900px, prose reads uncomfortably wide on today's screens; scaling purely
       off viewport width made narrow windows fine but left fullscreen on a wide monitor
       no better off than a normal window, which is exactly where a long code line most
       needs the extra room. clamp() keeps the 900px floor for narrow/normal windows and
       only grows past it as the viewport actually has spare width to give.
       --content-max-width is set by the host (MainForm) only while a tab is fullscreen,
       pinning the width to what the window was before F11 instead of the much wider
       fullscreen viewport - see ToggleFullScreen. */
    max-width: var(--content-max-width, clamp(900px, 92vw, 1400px));
    margin: 0 auto;
    padding: 24px 32px 64px;
}

h1, h2, h3, h4, h5, h6 {
    font-weight: 600;
    margin-top: 24px;
    margin-bottom: 16px;
}

h1, h2 {
    padding-bottom: 0.3em;
    border-bottom: 1px solid var(--border);
}

p, ul, ol, blockquote, table, pre {
    margin-top: 0;
    margin-bottom: 16px;
}

a { color: var(--link); }

code {
    font-family: ui-monospace, Consolas, ""Cascadia Mono"", monospace;
    background: var(--code-bg);
    padding: 0.2em 0.4em;
    border-radius: 6px;
    font-size: 85%;
}

pre {
    background: var(--pre-bg);
    border-radius: 6px;
    padding: 16px;
    overflow: auto;
}

pre code {
    background: none;
    padding: 0;
    font-size: 100%;
}

/* Everything HighlightScript produces. Colour, and italic for comments - deliberately no
   weight changes, which make a monospaced block look unevenly inked. */
.tok-com { color: var(--tok-com); font-style: italic; }
.tok-str { color: var(--tok-str); }
.tok-num { color: var(--tok-num); }
.tok-kw { color: var(--tok-kw); }
.tok-lit { color: var(--tok-lit); }
.tok-fn { color: var(--tok-fn); }
.tok-typ { color: var(--tok-typ); }
.tok-attr { color: var(--tok-attr); }
.tok-prop { color: var(--tok-prop); }
.tok-tag { color: var(--tok-tag); }
.tok-var { color: var(--tok-var); }

blockquote {
    color: var(--muted);
    border-left: 0.25em solid var(--blockquote-border);
    padding: 0 1em;
    margin-left: 0;
}

table {
    border-collapse: collapse;
    width: 100%;
    display: block;
    overflow: auto;
}

th, td {
    border: 1px solid var(--border);
    padding: 6px 13px;
}

tr:nth-child(2n) {
    background: var(--table-alt-bg);
}

img {
    max-width: 100%;
}

hr {
    border: none;
    border-top: 1px solid var(--border);
    margin: 24px 0;
}

li.task-list-item {
    list-style-type: none;
}

mark.md-find-hit {
    background: var(--hit-bg);
    color: inherit;
    border-radius: 2px;
}

mark.md-find-hit.md-find-current {
    background: var(--hit-current-bg);
}

/* Ctrl+P / Save as PDF print exactly what is on screen, which for a dark document would be
   white text on a dark page - unreadable on paper and a full ink cartridge. The variables
   are simply put back to their light values for print, so one rule covers every element.
   The width cap goes too: paper is the width it is, and the margins are the printer's. */
@media print {
    html, html[data-theme=""dark""] {
        color-scheme: light;
        --fg: #1f2328;
        --bg: #ffffff;
        --border: #d0d7de;
        --muted: #656d76;
        --link: #0969da;
        --code-bg: rgba(175, 184, 193, 0.2);
        --pre-bg: #f6f8fa;
        --blockquote-border: #d0d7de;
        --table-alt-bg: #f6f8fa;

        /* Syntax colours too: the dark palette is picked for a dark background and prints
           as pale text on white paper. */
        --tok-com: #6e7781;
        --tok-str: #0a3069;
        --tok-num: #0550ae;
        --tok-kw: #cf222e;
        --tok-lit: #0550ae;
        --tok-fn: #8250df;
        --tok-typ: #953800;
        --tok-attr: #116329;
        --tok-prop: #0550ae;
        --tok-tag: #116329;
        --tok-var: #953800;
    }

    .markdown-body {
        max-width: none;
        padding: 0;
    }

    /* A code block or a table split across a page break is much harder to read than a
       slightly shorter page, and a heading stranded at the foot of one is worse still. */
    pre, blockquote, table, img {
        break-inside: avoid;
    }

    h1, h2, h3, h4, h5, h6 {
        break-after: avoid;
    }

    /* Search highlights are a screen affordance, not part of the document. */
    mark.md-find-hit, mark.md-find-hit.md-find-current {
        background: none;
    }
}";
}

/*
 * Holds a JavaScript program as a string; when the page runs it, the program finds every code
 * element directly inside a pre and maps its language-xxx class, lowercased, through LANGUAGES to
 * one grammar. It then replaces the block's text with plain text nodes and spans classed tok-<rule
 * name>, which ThemeCss colours. Each grammar's rules are joined into one regex of named groups,
 * which is compiled once per grammar and cached in compiled. The page is queried only once, so
 * only blocks already in the DOM when the script runs are highlighted. Blocks with no known
 * language, with empty text, or longer than MAX_LENGTH characters are left as they are.
 */
namespace TeltaTra.Services;

/// <summary>
/// Syntax highlighting for fenced code blocks, done in the page.
/// </summary>
/// <remarks>
/// This is deliberately not a grammar-per-language highlighter. The blocks that actually
/// appear in documents are overwhelmingly everyday source - .NET, PowerShell, shell, JSON,
/// YAML, SQL - and a dozen identifier rules over a &lt;pre&gt; read at a glance, which is
/// what the colour is for.
/// </remarks>
internal static class HighlightScript
{
		/// <summary>
		/// In this C# verbatim string each doubled quote becomes one quote in the script, so the
		/// JavaScript string '""?' reads '"?'. The combined regex carries the g flag and is shared,
		/// which is why regexFor resets lastIndex on every call; without that reset, a second block
		/// could start matching partway through. At any position the leftmost alternative wins, so
		/// rule order decides ties. For example, in clike, Foo( matches fn before typ can match it.
		/// A zero-length match bumps lastIndex so the loop cannot stall. Text between matches stays
		/// as plain text nodes, and span content is set through textContent.
		/// </summary>
		public const string Source = @"(function () {
    var CLIKE_KEYWORDS =
        'abstract|as|async|await|base|bool|boolean|break|byte|case|catch|char|checked|class|const|constructor|continue|' +
        'crate|debugger|decimal|declare|default|defer|delegate|delete|do|double|dyn|else|enum|event|explicit|export|' +
        'extends|extern|fallthrough|final|finally|fixed|float|fn|for|foreach|from|func|function|get|go|goto|if|impl|' +
        'implements|implicit|import|in|instanceof|int|interface|internal|is|let|lock|long|loop|map|match|module|move|mut|' +
        'namespace|native|new|of|operator|out|override|package|params|private|protected|pub|public|range|readonly|record|' +
        'ref|return|sbyte|sealed|select|set|short|sizeof|stackalloc|static|string|struct|super|switch|synchronized|this|' +
        'throw|throws|trait|try|type|typeof|uint|ulong|unchecked|unsafe|ushort|using|var|virtual|void|volatile|when|' +
        'where|while|with|yield';

    var PYTHON_KEYWORDS =
        'and|as|assert|async|await|break|class|continue|def|del|elif|else|except|finally|for|from|global|if|import|in|' +
        'is|lambda|nonlocal|not|or|pass|raise|return|try|while|with|yield';

    var SHELL_KEYWORDS =
        'if|then|else|elif|fi|for|while|until|do|done|case|esac|in|function|return|exit|local|export|source|set|unset|' +
        'echo|cd|read|shift|trap|eval|alias';

    var SQL_KEYWORDS =
        'select|from|where|insert|into|values|update|set|delete|create|alter|drop|table|view|index|join|inner|left|' +
        'right|outer|full|on|group|by|order|having|limit|offset|union|all|distinct|as|and|or|not|null|is|in|like|' +
        'between|exists|case|when|then|else|end|primary|key|foreign|references|constraint|default|with|returning';

    var POWERSHELL_KEYWORDS =
        'function|param|begin|process|end|if|elseif|else|switch|foreach|for|while|do|until|break|continue|return|try|' +
        'catch|finally|throw|filter|in|class|enum';

    // Shared building blocks, so the individual grammars stay short.
    var LINE_COMMENT_SLASH = '//[^\\n]*';
    var BLOCK_COMMENT = '/\\*[\\s\\S]*?\\*/';
    var HASH_COMMENT = '#[^\\n]*';
    var DOUBLE_QUOTED = '""(?:\\\\.|[^""\\\\\\n])*""?';
    var SINGLE_QUOTED = ""'(?:\\\\.|[^'\\\\\\n])*'?"";
    var NUMBER = '\\b(?:0[xXbB][0-9a-fA-F_]+|\\d[\\d_]*(?:\\.\\d+)?(?:[eE][+-]?\\d+)?)[a-zA-Z]*\\b';

    // Each grammar is an ordered list; earlier rules win. Group names are the token classes
    // (tok-com, tok-str, ...) that ThemeCss colours.
    var GRAMMARS = {
        clike: [
            ['com', LINE_COMMENT_SLASH + '|' + BLOCK_COMMENT],
            ['str', '@""(?:[^""]|"""")*""?|[$]?`(?:\\\\.|[^`\\\\])*`?|' + DOUBLE_QUOTED + '|' + SINGLE_QUOTED],
            ['num', NUMBER],
            ['kw', '\\b(?:' + CLIKE_KEYWORDS + ')\\b'],
            ['lit', '\\b(?:true|false|null|nil|None|undefined|NULL)\\b'],
            // A call, not a generic type: the '(' lookahead deliberately excludes '<', so
            // List<string> and class Foo<T> stay types.
            ['fn', '\\b[A-Za-z_]\\w*(?=\\s*\\()'],
            // PascalCase is a type in every language in this family that has a convention
            // at all, and reads as one in the others.
            ['typ', '\\b[A-Z]\\w*\\b'],
            ['attr', '(?:^|\\n)\\s*#\\s*\\w+|\\[[A-Z]\\w*(?=[\\](])']
        ],
        python: [
            ['com', HASH_COMMENT],
            ['str', '[rbfu]{0,2}(?:""""""[\\s\\S]*?""""""|\'\'\'[\\s\\S]*?\'\'\'|' + DOUBLE_QUOTED + '|' + SINGLE_QUOTED + ')'],
            ['attr', '@[\\w.]+'],
            ['num', NUMBER],
            ['kw', '\\b(?:' + PYTHON_KEYWORDS + ')\\b'],
            ['lit', '\\b(?:True|False|None|self|cls)\\b'],
            ['fn', '\\b[A-Za-z_]\\w*(?=\\s*\\()'],
            ['typ', '\\b[A-Z]\\w*\\b']
        ],
        shell: [
            ['com', HASH_COMMENT],
            ['str', DOUBLE_QUOTED + '|' + SINGLE_QUOTED],
            ['var', '\\$(?:\\{[^}]*\\}|[\\w@*#?$!-]+)'],
            ['kw', '\\b(?:' + SHELL_KEYWORDS + ')\\b'],
            ['attr', '(?:^|\\s)--?[A-Za-z][\\w-]*'],
            ['num', NUMBER]
        ],
        powershell: [
            ['com', '<#[\\s\\S]*?#>|' + HASH_COMMENT],
            ['str', DOUBLE_QUOTED + '|' + SINGLE_QUOTED],
            ['lit', '\\$(?:true|false|null)\\b'],
            ['var', '\\$[\\w:]+'],
            ['kw', '\\b(?:' + POWERSHELL_KEYWORDS + ')\\b'],
            ['attr', '(?:^|\\s)-[A-Za-z][\\w-]*'],
            ['fn', '\\b[A-Z][a-z]+-[A-Z]\\w+\\b'],
            ['num', NUMBER]
        ],
        sql: [
            ['com', '--[^\\n]*|' + BLOCK_COMMENT],
            ['str', SINGLE_QUOTED + '|' + DOUBLE_QUOTED],
            ['kw', '\\b(?:' + SQL_KEYWORDS + ')\\b'],
            ['num', NUMBER]
        ],
        json: [
            ['prop', '""(?:\\\\.|[^""\\\\])*""(?=\\s*:)'],
            ['str', DOUBLE_QUOTED],
            ['lit', '\\b(?:true|false|null)\\b'],
            ['num', '-?' + NUMBER]
        ],
        markup: [
            ['com', '<!--[\\s\\S]*?-->'],
            ['tag', '</?[A-Za-z][\\w:.-]*|/?>'],
            ['attr', '[A-Za-z_:][\\w:.-]*(?=\\s*=)'],
            ['str', DOUBLE_QUOTED + '|' + SINGLE_QUOTED]
        ],
        css: [
            ['com', BLOCK_COMMENT],
            ['str', DOUBLE_QUOTED + '|' + SINGLE_QUOTED],
            ['kw', '@[\\w-]+'],
            ['prop', '[-a-zA-Z]+(?=\\s*:)'],
            ['num', '#[0-9a-fA-F]{3,8}\\b|' + NUMBER],
            ['typ', '\\.[-\\w]+|:{1,2}[-\\w]+']
        ],
        yaml: [
            ['com', HASH_COMMENT],
            ['prop', '^[ \\t-]*[\\w.$-]+(?=\\s*:)'],
            ['str', DOUBLE_QUOTED + '|' + SINGLE_QUOTED],
            ['lit', '\\b(?:true|false|null|yes|no|on|off)\\b'],
            ['num', NUMBER]
        ],
        ini: [
            ['com', '[;#][^\\n]*'],
            ['typ', '^\\s*\\[[^\\]\\n]*\\]'],
            ['prop', '^\\s*[\\w.-]+(?=\\s*=)'],
            ['str', DOUBLE_QUOTED + '|' + SINGLE_QUOTED],
            ['num', NUMBER]
        ],
        diff: [
            ['com', '^(?:diff|index|---|\\+\\+\\+|@@)[^\\n]*'],
            ['lit', '^\\+[^\\n]*'],
            ['var', '^-[^\\n]*']
        ]
    };

    // What a fence's language name means. Anything not listed is left as plain text -
    // guessing a grammar colours the wrong words, which is worse than no colour at all.
    var LANGUAGES = {
        c: 'clike', cpp: 'clike', 'c++': 'clike', cs: 'clike', csharp: 'clike', 'c#': 'clike',
        java: 'clike', js: 'clike', javascript: 'clike', jsx: 'clike', ts: 'clike',
        typescript: 'clike', tsx: 'clike', go: 'clike', golang: 'clike', rust: 'clike', rs: 'clike',
        kotlin: 'clike', swift: 'clike', php: 'clike', scala: 'clike', dart: 'clike', groovy: 'clike',
        py: 'python', python: 'python',
        sh: 'shell', bash: 'shell', zsh: 'shell', shell: 'shell', console: 'shell', terminal: 'shell',
        ps1: 'powershell', powershell: 'powershell', pwsh: 'powershell',
        sql: 'sql', json: 'json', jsonc: 'json',
        html: 'markup', xml: 'markup', svg: 'markup', xaml: 'markup', vue: 'markup',
        css: 'css', scss: 'css', less: 'css',
        yaml: 'yaml', yml: 'yaml',
        ini: 'ini', toml: 'ini', conf: 'ini',
        diff: 'diff', patch: 'diff'
    };

    // A pathological block (a minified bundle pasted into a document) isn't worth blocking
    // the first paint for; it just stays plain.
    var MAX_LENGTH = 100000;

    // SQL is the one grammar written in a case its authors don't agree on - SELECT, select
    // and Select are all ordinary style - so its whole pattern is matched case-insensitively.
    // Nothing else in it (strings, comments, numbers) cares either way.
    var CASE_INSENSITIVE = { sql: true };

    var compiled = {};

    function regexFor(grammarName) {
        if (!compiled[grammarName]) {
            var parts = GRAMMARS[grammarName].map(function (rule) {
                return '(?<' + rule[0] + '>' + rule[1] + ')';
            });
            var flags = CASE_INSENSITIVE[grammarName] ? 'gmi' : 'gm';
            compiled[grammarName] = new RegExp(parts.join('|'), flags);
        }
        compiled[grammarName].lastIndex = 0;
        return compiled[grammarName];
    }

    function tokenize(text, grammarName) {
        var re = regexFor(grammarName);
        var frag = document.createDocumentFragment();
        var at = 0;
        var m;

        while ((m = re.exec(text)) !== null) {
            if (m[0].length === 0) { re.lastIndex++; continue; }
            if (m.index > at) frag.appendChild(document.createTextNode(text.slice(at, m.index)));

            var kind = null;
            for (var name in m.groups) {
                if (m.groups[name] !== undefined) { kind = name; break; }
            }

            // A rule may match leading whitespace or a newline (the ones anchored with ^ or
            // \s do), which belongs outside the coloured span.
            var token = m[0];
            var lead = token.length - token.replace(/^\s+/, '').length;
            if (lead > 0) {
                frag.appendChild(document.createTextNode(token.slice(0, lead)));
                token = token.slice(lead);
            }

            var span = document.createElement('span');
            span.className = 'tok-' + kind;
            span.textContent = token;
            frag.appendChild(span);
            at = m.index + m[0].length;
        }

        if (at < text.length) frag.appendChild(document.createTextNode(text.slice(at)));
        return frag;
    }

    function languageOf(code) {
        var match = /(?:^|\s)language-([\w+#-]+)/.exec(code.className || '');
        return match ? LANGUAGES[match[1].toLowerCase()] : null;
    }

    var blocks = document.querySelectorAll('pre > code');
    for (var i = 0; i < blocks.length; i++) {
        var code = blocks[i];
        var grammar = languageOf(code);
        if (!grammar) continue;

        var text = code.textContent;
        if (!text || text.length > MAX_LENGTH) continue;

        code.textContent = '';
        code.appendChild(tokenize(text, grammar));
    }
})();";
}

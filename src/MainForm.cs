/*
 * Runs a tabbed markdown viewer where every way of opening a document ends in OpenMarkdownFile.
 * Those ways are the Open dialog, file drops, restored sessions, startup arguments, another
 * instance, local links and the page's own drop messages. OpenMarkdownFile normalizes the path and
 * either selects an existing tab or creates one. InitializeTabAsync then starts WebView2, wires
 * its events and calls ReloadTabContent, which reads the markdown, renders HTML, navigates, and
 * restores scroll and find state once navigation completes. Per-document scroll and zoom live in a
 * shared path-keyed dictionary that feeds session saving, reopening closed tabs and new tabs.
 * SaveSession runs after most state changes, and MainForm_Shown restores the session before
 * opening startup files.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using TeltaTra.Controls;
using TeltaTra.Models;
using TeltaTra.Services;

namespace TeltaTra;

/// <summary>
/// Markdown viewer window: one WebView2 per document tab in a docked <see cref="TabControl"/>,
/// file watching with a "changed on disk" prompt, in-page Find, close-button / right-click context
/// menu, an app-wide keyboard filter for the shortcuts (F11 / Esc / Ctrl+F / F3 / Shift+F3 / Ctrl+O /
/// Ctrl+W) and the tab-switch shortcuts, print / save-as-PDF dialogs guarded against double clicks,
/// a shared Open-file dialog guard, and session persistence (open files, active tab, theme, window
/// size/position — clamped onto a reachable screen on restore — plus per-document scroll position
/// and zoom factor).
/// </summary>
public class MainForm : Form
{
    private readonly TabList tabs;
    /// <summary>
    /// Loaded once in MainForm_Shown and written by SaveSession.
    /// </summary>
    private readonly SessionStore sessionStore = new(null);
    private readonly FindBarController findBar = new();
    private readonly UpdateService updateService = new();
    /// <summary>
    /// Reopen stack for Ctrl+Shift+T, with the newest path at the end. Entries are de-duplicated
    /// case-insensitively and capped at MaxRecentlyClosed by dropping the oldest.
    /// </summary>
    private readonly List<string> recentlyClosedPaths = new();
    /// <summary>
    /// Scroll and zoom per file path, compared case-insensitively. It is seeded from the saved
    /// session, refreshed by SaveSession and RememberClosedTab, and read by CreateTabForFile so a
    /// reopened file comes back at its old position. Entries for closed files stay in memory, but
    /// only open tabs' entries are written to the session.
    /// </summary>
    private readonly Dictionary<string, DocumentViewState> documentViews = new(StringComparer.OrdinalIgnoreCase);
    private bool darkMode;
    private bool webView2RuntimeWarningShown;
    /// <summary>
    /// Set by CloseTabs so each CloseTab call skips SaveSession until the batch ends.
    /// </summary>
    private bool sessionSaveSuspended;
    /// <summary>
    /// Ctrl+O can arrive through both the message filter and the WebView2 accelerator event, so
    /// this flag keeps a second Open dialog from stacking.
    /// </summary>
    private bool openDialogShowing;
    private bool pdfDialogShowing;
    /// <summary>
    /// Set when a tab's context menu opens and read by the menu item handlers. It keeps that value
    /// until the next right-click.
    /// </summary>
    private DocumentTab? contextMenuTargetTab;
    private readonly TabStripController tabStrip;
    private readonly FullScreenController fullScreen;
    private readonly FileChangeWatcher fileWatcher;
    private readonly ShortcutKeyFilter shortcutKeyFilter;
    /// <summary>
    /// Opened in MainForm_Shown after the saved session is restored.
    /// </summary>
    private readonly string[] startupFiles;

    /// <summary>
    /// With 25 entries stored, closing another file drops the oldest entry.
    /// </summary>
    private const int MaxRecentlyClosed = 25;

    private System.ComponentModel.IContainer? components;
    private ActivateAwareToolStrip toolStrip;
    private ToolStripButton btnOpen;
    private ToolStripSeparator toolStripSeparator;
    private ToolStripButton btnDarkMode;
    private ToolStripLabel lblVersion;
    private FlickerFreeTabControl tabControl;
    private Label emptyHint;
    private ContextMenuStrip tabContextMenu;
    private ToolStripMenuItem menuClose;
    private ToolStripMenuItem menuCloseOthers;
    private ToolStripMenuItem menuCloseAll;
    private ToolStripSeparator tabMenuSeparator;
    private ToolStripMenuItem menuPrint;
    private ToolStripMenuItem menuSaveAsPdf;
    private ToolStripSeparator tabMenuSeparator2;
    private ToolStripMenuItem menuShowInExplorer;

    public MainForm() : this(Array.Empty<string>())
    {
    }

    public MainForm(string[] startupFiles)
    {
        this.startupFiles = startupFiles;

        // Must run first: TabList, FullScreenController and TabStripController below all take
        // controls that InitializeComponent creates.
        InitializeComponent();
        // The icon comes from an embedded resource; when the stream is missing, the default form
        // icon stays.
        using (Stream? iconStream = typeof(MainForm).Assembly.GetManifestResourceStream("TeltaTra.Resources.app.ico"))
        {
            if (iconStream != null)
            {
                Icon = new Icon(iconStream);
            }
        }
        tabs = new TabList(tabControl);

        AllowDrop = true;
        DragEnter += MainForm_DragEnter;
        DragDrop += MainForm_DragDrop;

        shortcutKeyFilter = new ShortcutKeyFilter(HandleAppShortcut);
        // Registered for the whole application and removed again in MainForm_FormClosing.
        Application.AddMessageFilter(shortcutKeyFilter);

        fullScreen = new FullScreenController(this, toolStrip, tabControl);

        // The watcher sees the tab list only through these callbacks: reload a tab, test
        // membership, test whether it is active, and repaint its header.
        fileWatcher = new FileChangeWatcher(
            this,
            ReloadTabContent,
            tab => tabs.Contains(tab),
            tab => ReferenceEquals(tabs.Active, tab),
            tab => InvalidateTabHeader(tab));

        // Dark mode is read through a delegate so theme changes are seen without rewiring. The
        // index delegate reports a pending on-disk change and gives false for an index with no
        // tab.
        tabStrip = new TabStripController(
            tabControl,
            () => darkMode,
            index => tabs.At(index)?.HasPendingChange ?? false);

        SetVersionLabel();
        WireToolbar();
        WireTabStrip();
        WireTabContextMenu();

        Shown += MainForm_Shown;
        FormClosing += MainForm_FormClosing;
        // When the window regains focus, the active tab's deferred "changed on disk" prompt gets
        // its chance to appear.
        Activated += (_, _) => fileWatcher.PromptForPendingChange(tabs.Active);
    }

    private void SetVersionLabel()
    {
        Version? v = Assembly.GetExecutingAssembly().GetName().Version;
        if (v != null)
        {
            lblVersion.Text = $"v{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    private void WireToolbar()
    {
        btnOpen.Click += BtnOpen_Click;
        btnDarkMode.CheckedChanged += BtnDarkMode_CheckedChanged;
    }

    private void WireTabStrip()
    {
        tabStrip.CloseRequested += index =>
        {
            DocumentTab? tab = tabs.At(index);
            if (tab != null)
            {
                CloseTab(tab);
            }
        };
        // The tab is selected before the menu opens so the active tab and the menu target are the
        // same one.
        tabStrip.ContextMenuRequested += (index, location) =>
        {
            DocumentTab? tab = tabs.At(index);
            if (tab == null)
            {
                return;
            }

            tabControl.SelectedIndex = index;
            contextMenuTargetTab = tab;
            tabContextMenu.Show(tabControl, location);
        };
        // A negative index means there was no valid drop position. Either way, the session is
        // saved and focus returns to the page once the drag ends.
        tabStrip.DragFinished += (source, target) =>
        {
            if (target >= 0 && source >= 0 && target != source)
            {
                tabs.Move(source, target);
            }

            SaveSession();
            tabs.Active?.WebView.Focus();
        };

        tabControl.SelectedIndexChanged += (_, _) =>
        {
            // Every tab's close glyph position can change as tab widths change.
            tabControl.Invalidate();
            if (tabStrip.IsDraggingTab)
            {
                return; // final state is saved/focused once, when the drag ends
            }

            // Persisting here records the newly active file. The prompt then shows any change that
            // arrived while this tab was in the background.
            SaveSession();
            tabs.Active?.WebView.Focus();
            fileWatcher.PromptForPendingChange(tabs.Active);
        };
    }

    private void InvalidateTabHeader(DocumentTab tab)
    {
        // IndexOf gives -1 once the tab's page has been removed, and then nothing is repainted.
        int index = tabControl.TabPages.IndexOf(tab.TabPage);
        if (index >= 0)
        {
            tabControl.Invalidate(tabControl.GetTabRect(index));
        }
    }

    private void WireTabContextMenu()
    {
        menuClose.Click += (_, _) =>
        {
            if (contextMenuTargetTab != null)
            {
                CloseTab(contextMenuTargetTab);
            }
        };
        menuCloseOthers.Click += (_, _) =>
        {
            if (contextMenuTargetTab == null)
            {
                return;
            }

            // The lazy Where is safe here because CloseTabs copies it into a list before any tab
            // is removed.
            CloseTabs(tabs.All.Where(t => !ReferenceEquals(t, contextMenuTargetTab)));
        };
        menuCloseAll.Click += (_, _) => CloseTabs(tabs.All);

        tabContextMenu.Opening += (_, _) =>
        {
            if (contextMenuTargetTab != null)
            {
                // Dropped content has no file on disk, so there is nothing to reveal.
                menuShowInExplorer.Enabled = contextMenuTargetTab.DroppedContent == null;
            }
        };
        menuShowInExplorer.Click += (_, _) =>
        {
            if (contextMenuTargetTab != null)
            {
                ShowInExplorer(contextMenuTargetTab);
            }
        };
        menuPrint.Click += (_, _) => PrintTab(contextMenuTargetTab);
        // The task is discarded; SaveTabAsPdfAsync catches its own PDF errors and reports them in
        // a message box.
        menuSaveAsPdf.Click += (_, _) => _ = SaveTabAsPdfAsync(contextMenuTargetTab);
    }

    private void ShowContentDropOverlay(DocumentTab tab)
    {
        // The overlay is built once per tab and reused. Each markdown path it reports is opened
        // through the normal open path.
        if (tab.DropOverlay == null)
        {
            ContentDropOverlay overlay = new();
            overlay.MarkdownFilesDropped += (_, paths) =>
            {
                foreach (string p in paths)
                {
                    OpenMarkdownFile(p);
                }
            };
            tab.Container.Controls.Add(overlay);
            tab.DropOverlay = overlay;
        }

        // The theme is applied on every showing because dark mode may have changed since the
        // overlay was created.
        tab.DropOverlay.ApplyTheme(darkMode);
        tab.DropOverlay.Present();
    }

    /// <summary>
    /// The app's keyboard shortcuts. Used both through the application-wide
    /// <see cref="IMessageFilter"/> (<see cref="ShortcutKeyFilter"/>) and from the WebView2 controller's
    /// accelerator-key event, for keystrokes that arrive in the WebView2 content area.
    /// </summary>
    private bool HandleAppShortcut(Keys keyData)
    {
        // Returns true when the key was consumed, so the filter or the WebView2 accelerator
        // handler suppresses it; false lets the key continue.
        DocumentTab? active = tabs.Active;
        switch (keyData)
        {
            case Keys.F11:
                fullScreen.Toggle(active);
                return true;
            case Keys.Escape:
                // Escape handles one layer per press. In full screen with the find bar open, the
                // first press hides the bar and the second leaves full screen.
                if (fullScreen.IsFullScreen && active?.FindBar?.Visible != true)
                {
                    fullScreen.Toggle(active);
                    return true;
                }

                if (active?.FindBar?.Visible == true)
                {
                    findBar.Hide(active);
                    return true;
                }

                break;
            // Consumed even with no tab open, so the keystroke goes nowhere else.
            case Keys.Control | Keys.F:
                if (active != null)
                {
                    findBar.ShowFor(active, darkMode);
                }

                return true;
            case Keys.F3:
            case Keys.Control | Keys.G:
                // Without a visible find bar, F3 and Ctrl+G fall through as unhandled keys.
                if (active?.FindBar?.Visible != true)
                {
                    return false;
                }

                findBar.Next(active);
                return true;
            case Keys.Shift | Keys.F3:
            case Keys.Control | Keys.Shift | Keys.G:
                if (active?.FindBar?.Visible != true)
                {
                    return false;
                }

                findBar.Prev(active);
                return true;
            case Keys.Control | Keys.O:
                BtnOpen_Click(this, EventArgs.Empty);
                return true;
            case Keys.Control | Keys.W:
                if (active != null)
                {
                    CloseTab(active);
                }

                return true;
            case Keys.Control | Keys.Shift | Keys.T:
                ReopenClosedTab();
                return true;
            case Keys.Control | Keys.P:
                PrintTab(active);
                return true;
            case Keys.F5:
                if (active != null)
                {
                    ReloadTabContent(active);
                }

                return true;
            case Keys.Control | Keys.PageDown:
                StepTab(1);
                return true;
            case Keys.Control | Keys.PageUp:
                StepTab(-1);
                return true;
        }

        // The modifiers must be exactly Control. For example, Ctrl+3 gives D3 - D1 = 2, the third
        // tab, and indexes beyond the tab count are ignored.
        Keys key = keyData & Keys.KeyCode;
        if ((keyData & Keys.Modifiers) == Keys.Control && key >= Keys.D1 && key <= Keys.D9)
        {
            SelectTabByIndex(key - Keys.D1);
            return true;
        }

        return false;
    }

    private void StepTab(int direction)
    {
        int count = tabControl.TabPages.Count;
        if (count == 0)
        {
            return;
        }

        // Adding count before the modulo keeps the result non-negative. With 4 tabs, stepping -1
        // from index 0 gives (0 - 1 + 4) % 4 = 3, the last tab.
        int next = (tabControl.SelectedIndex + direction + count) % count;
        tabControl.SelectedIndex = next;
    }

    private void SelectTabByIndex(int index)
    {
        if (index >= 0 && index < tabControl.TabPages.Count)
        {
            tabControl.SelectedIndex = index;
        }
    }

    private void BtnOpen_Click(object? sender, EventArgs e)
    {
        if (openDialogShowing)
        {
            return; // shared guard against re-entrant Ctrl+O
        }

        openDialogShowing = true;
        try
        {
            using OpenFileDialog ofd = new()
            {
                Filter = MarkdownFile.OpenDialogFilter,
                Multiselect = true,
                Title = "Open Markdown File"
            };

            // On cancel the method returns early; the finally block still clears the guard.
            if (ofd.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            foreach (string path in ofd.FileNames)
            {
                OpenMarkdownFile(path);
            }
        }
        finally
        {
            openDialogShowing = false;
        }
    }

    private void MainForm_DragEnter(object? sender, DragEventArgs e)
    {
        // The copy cursor is shown only when at least one dragged file is markdown. The drop
        // itself opens only those files.
        if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true
            && e.Data.GetData(DataFormats.FileDrop) is string[] files
            && files.Any(MarkdownFile.IsMarkdown))
        {
            e.Effect = DragDropEffects.Copy;
        }
        else
        {
            e.Effect = DragDropEffects.None;
        }
    }

    private void MainForm_DragDrop(object? sender, DragEventArgs e)
    {
        if (e.Data?.GetData(DataFormats.FileDrop) is not string[] files)
        {
            return;
        }

        foreach (string path in files.Where(MarkdownFile.IsMarkdown))
        {
            OpenMarkdownFile(path);
        }
    }

    private void OpenMarkdownFile(string path)
    {
        string fullPath;
        try
        {
            // A full path makes different spellings of the same file match in FindByPath. A path
            // that cannot be normalized is silently ignored.
            fullPath = Path.GetFullPath(path);
        }
        catch
        {
            return;
        }

        // A file that is already open is selected rather than opened in a second tab.
        DocumentTab? existing = tabs.FindByPath(fullPath);
        if (existing != null)
        {
            tabs.Select(existing);

            return;
        }

        CreateTabForFile(fullPath);
    }

    private void CreateTabForFile(string path)
    {
        // Looked up before the tab is added: selecting the new tab saves the session, which first
        // records the new tab's defaults under its path.
        documentViews.TryGetValue(path, out DocumentViewState? viewState);
        DocumentTab tab = tabs.Add(path, Path.GetFileName(path), PageBackColor);

        if (viewState != null)
        {
            tab.ScrollY = viewState.ScrollY;
            // A stored zoom of zero or less falls back to 1.0.
            tab.ZoomFactor = viewState.ZoomFactor > 0 ? viewState.ZoomFactor : 1.0;
        }

        UpdateEmptyState();
        // Not awaited; InitializeTabAsync handles a missing runtime itself and renders when
        // WebView2 is ready.
        _ = InitializeTabAsync(tab);
    }

    private void UpdateEmptyState()
    {
        // The hint label and the tab control fill the same area, so exactly one of them is
        // visible.
        bool empty = tabs.Count == 0;
        emptyHint.Visible = empty;
        tabControl.Visible = !empty;
    }

    /// <summary>
    /// The dropped file's name serves as both path and title, and there is no duplicate check.
    /// DroppedContent is set before initialization so InitializeTabAsync skips folder mapping and
    /// file watching.
    /// </summary>
    private void OpenDroppedContent(string name, string content)
    {
        DocumentTab tab = tabs.Add(name, name, PageBackColor);
        tab.DroppedContent = content;
        UpdateEmptyState();
        _ = InitializeTabAsync(tab);
    }

    /// <summary>Background color of the tab pages.</summary>
    private Color PageBackColor => darkMode ? ThemeColors.DarkDocument : SystemColors.Control;

    private async Task InitializeTabAsync(DocumentTab tab)
    {
        WebView2 webView = tab.WebView;
        try
        {
            // If the WebView2 runtime cannot start, the warning appears once per run and the tab
            // stays blank.
            await webView.EnsureCoreWebView2Async();
        }
        catch
        {
            if (!webView2RuntimeWarningShown)
            {
                webView2RuntimeWarningShown = true;
                MessageBox.Show(
                    this,
                    "The WebView2 Runtime is required to render markdown content but was not found or failed to initialize.\n\nInstall it from https://developer.microsoft.com/microsoft-edge/webview2/ and restart the app.",
                    "WebView2 Runtime Missing",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }

            return;
        }

        // The tab may have been closed while WebView2 was starting.
        if (webView.IsDisposed || !tabs.Contains(tab))
        {
            return;
        }

        webView.DefaultBackgroundColor = darkMode ? ThemeColors.DarkDocument : Color.White;
        // The zoom is only pushed when it differs from 1.0 by more than 0.001.
        if (Math.Abs(tab.ZoomFactor - 1.0) > 0.001)
        {
            webView.ZoomFactor = tab.ZoomFactor;
        }

        // Zoom changes made in the page are mirrored into the tab so SaveSession and
        // RememberClosedTab can persist them.
        webView.ZoomFactorChanged += (_, _) => tab.ZoomFactor = webView.ZoomFactor;

        // Must come before the first render, because ReloadTabContent builds the base URL from the
        // host name stored here.
        MapDocumentFolder(tab);

        webView.CoreWebView2.NavigationStarting += (s, e) => WebView_NavigationStarting(tab, e);
        webView.CoreWebView2.WebMessageReceived += (s, e) => WebView_WebMessageReceived(tab, e);

        webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;

        // WebView2 swallows keystrokes bubbling up from its native content (it isn't a .NET
        // control, so they never reach this form's KeyDown). The controller's
        // AcceleratorKeyPressed event is the only reliable hook for those; handle the same shortcut set
        // anyway so app shortcuts stay consistent. (The app-wide ShortcutKeyFilter covers the
        // same ground for keystrokes the filter happens to see first.)
        CoreWebView2Controller? controller = WebView2ControllerAccessor.Get(webView);
        if (controller != null)
        {
            controller.AcceleratorKeyPressed += (s, e) =>
            {
                // Only key-down kinds pass, so a shortcut fires once per press rather than again
                // on release.
                if (e.KeyEventKind != CoreWebView2KeyEventKind.KeyDown
                    && e.KeyEventKind != CoreWebView2KeyEventKind.SystemKeyDown)
                {
                    return;
                }

                // The virtual key is combined with the modifiers currently held, so Ctrl plus the
                // F key becomes Keys.Control | Keys.F and matches the switch in HandleAppShortcut.
                Keys keyData = (Keys)unchecked((int)e.VirtualKey) | Control.ModifierKeys;
                if (HandleAppShortcut(keyData))
                {
                    e.Handled = true;
                }
            };
        }

        // The first render happens before watching starts. Only file-backed tabs are watched, and
        // the session is saved once the tab is live.
        ReloadTabContent(tab);

        if (tab.DroppedContent == null)
        {
            fileWatcher.StartWatching(tab);
        }

        SaveSession();
    }

    /// <summary>
    /// Maps a virtual host (<see cref="LocalResourceHost"/>) to the document's containing folder, so
    /// its relative images resolve. Skipped for dropped (no-file) content.
    /// </summary>
    private static void MapDocumentFolder(DocumentTab tab)
    {
        if (tab.DroppedContent != null)
        {
            return;
        }

        // Without an existing folder there is nothing to map; ResourceHostName stays unset and
        // relative images will not resolve.
        string? folder = Path.GetDirectoryName(tab.FilePath);
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
        {
            return;
        }

        try
        {
            // Each mapped tab gets a host name from LocalResourceHost, and ReloadTabContent turns
            // that name into the page's base URL.
            string hostName = LocalResourceHost.NextHostName();
            tab.WebView.CoreWebView2.SetVirtualHostNameToFolderMapping(hostName, folder, CoreWebView2HostResourceAccessKind.Allow);
            tab.ResourceHostName = hostName;
        }
        catch
        {
            // Mapping can fail (e.g. invalid path); render without local images rather than crash.
            tab.ResourceHostName = null;
        }
    }

    private static void ShowInExplorer(DocumentTab tab)
    {
        // Nothing happens for dropped content or a file that no longer exists.
        if (tab.DroppedContent != null || !File.Exists(tab.FilePath))
        {
            return;
        }

        try
        {
            // The /select argument opens the containing folder with the file highlighted; a failed
            // launch is ignored.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{tab.FilePath}\"") { UseShellExecute = true });
        }
        catch
        {
        }
    }

    private static void PrintTab(DocumentTab? tab)
    {
        // Tabs that are not renderable are skipped, and errors from the print dialog are ignored.
        if (tab?.IsRenderable != true)
        {
            return;
        }

        try
        {
            tab.WebView.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
        }
        catch
        {
        }
    }

    private async Task SaveTabAsPdfAsync(DocumentTab? tab)
    {
        if (tab?.IsRenderable != true)
        {
            return;
        }

        if (pdfDialogShowing)
        {
            return; // a dialog is already up; don't stack a second one
        }

        // For example, a tab showing notes.md suggests notes.pdf. Dropped content uses its name
        // and offers no starting folder.
        string defaultName = $"{Path.GetFileNameWithoutExtension(tab.FilePath)}.pdf";
        string? initialFolder = tab.DroppedContent == null ? Path.GetDirectoryName(tab.FilePath) : null;
        string targetPath;

        pdfDialogShowing = true;
        try
        {
            using SaveFileDialog dialog = new()
            {
                Filter = "PDF file (*.pdf)|*.pdf",
                DefaultExt = "pdf",
                AddExtension = true,
                FileName = defaultName,
                Title = "Save as PDF"
            };

            if (initialFolder != null && Directory.Exists(initialFolder))
            {
                dialog.InitialDirectory = initialFolder;
            }

            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            targetPath = dialog.FileName;
        }
        finally
        {
            // The guard only covers the dialog. It is cleared before the PDF is written, so
            // another save can begin while this one is still writing.
            pdfDialogShowing = false;
        }

        bool success;
        try
        {
            success = await tab.WebView.CoreWebView2.PrintToPdfAsync(targetPath);
        }
        catch
        {
            success = false;
        }

        // No message is shown if the form was disposed while the PDF was being written.
        if (!success && !IsDisposed)
        {
            MessageBox.Show(this, $"Could not write the PDF to:\n{targetPath}", "Save as PDF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Handles JSON messages from the page: "dragEnter" shows the drop overlay, "scroll" records
    /// the scroll offset, and "filesDropped" opens each entry that has both a name and content.
    /// Malformed JSON or unexpected shapes throw inside the try and are ignored.
    /// </summary>
    private void WebView_WebMessageReceived(DocumentTab tab, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(e.WebMessageAsJson);
            JsonElement root = doc.RootElement;
            if (!root.TryGetProperty("type", out JsonElement typeEl))
            {
                return;
            }

            string? type = typeEl.GetString();
            if (type == "dragEnter")
            {
                ShowContentDropOverlay(tab);
                return;
            }

            if (type == "scroll")
            {
                if (root.TryGetProperty("y", out JsonElement yEl) && yEl.TryGetDouble(out double y))
                {
                    tab.ScrollY = y;
                }

                return;
            }

            if (type != "filesDropped")
            {
                return;
            }

            if (!root.TryGetProperty("files", out JsonElement filesArr))
            {
                return;
            }

            foreach (JsonElement item in filesArr.EnumerateArray())
            {
                string? name = item.TryGetProperty("name", out JsonElement n) ? n.GetString() : null;
                string? content = item.TryGetProperty("content", out JsonElement c) ? c.GetString() : null;
                if (name != null && content != null)
                {
                    OpenDroppedContent(name, content);
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Declared async void because callers such as the file watcher and the theme switch invoke it
    /// without awaiting.
    /// </summary>
    private async void ReloadTabContent(DocumentTab tab)
    {
        if (!tab.IsRenderable)
        {
            return;
        }

        string markdown = ReadMarkdown(tab);
        // The live page offset wins. If the script fails or reports 0, the stored ScrollY is used,
        // which is how a restored or reopened file gets its saved position on the first render.
        double scrollY = await GetScrollPosition(tab);
        if (scrollY <= 0)
        {
            scrollY = tab.ScrollY;
        }

        tab.ScrollY = scrollY;
        // Checked again after the await because the tab may have been closed or disposed in the
        // meantime.
        if (!tab.IsRenderable || !tabs.Contains(tab))
        {
            return;
        }

        // The width limit applies only to the tab currently shown in full screen.
        int? maxWidthPx = ReferenceEquals(tab, fullScreen.ActiveTab) ? fullScreen.ContentWidthPx : null;
        string? hostName = tab.ResourceHostName;
        string? baseUrl = hostName != null ? LocalResourceHost.BaseUrlFor(hostName) : null;
        string renderedHtml = MarkdownRenderer.RenderToHtmlDocument(markdown, darkMode, maxWidthPx, baseUrl);
        // Registered before NavigateToString so the completion event of this navigation cannot be
        // missed. It restores scroll and then the find bar.
        AfterNextNavigation(tab, async () =>
        {
            if (scrollY > 0)
            {
                await ScrollTo(tab, scrollY);
            }

            findBar.Reapply(tab);   // restores the find bar + its query over the fresh page
        });

        tab.WebView.CoreWebView2.NavigateToString(renderedHtml);
    }

    /// <summary>
    /// Returns the dropped text as is. A file is opened with shared read/write/delete access so an
    /// editor writing it does not block the read, and the encoding comes from a byte order mark
    /// when present. Any failure yields a markdown placeholder that renders as italic text.
    /// </summary>
    private static string ReadMarkdown(DocumentTab tab)
    {
        if (tab.DroppedContent != null)
        {
            return tab.DroppedContent;
        }

        try
        {
            using FileStream stream = new(tab.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using StreamReader reader = new(stream, detectEncodingFromByteOrderMarks: true);
            return reader.ReadToEnd();
        }
        catch
        {
            return "*(Unable to read file.)*";
        }
    }

    private static async Task<double> GetScrollPosition(DocumentTab tab)
    {
        try
        {
            string json = await tab.WebView.CoreWebView2.ExecuteScriptAsync("window.scrollY");
            // ExecuteScriptAsync returns the result as JSON text. "350.5" parses to 350.5 with the
            // invariant culture, while "null" or any failure gives 0.
            return double.TryParse(json, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double y) ? y : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// A one-shot hook: the handler detaches on the first completion for which the tab is still
    /// renderable, and exceptions from the action are swallowed. If the tab is not renderable, the
    /// handler stays attached for a later navigation.
    /// </summary>
    private static void AfterNextNavigation(DocumentTab tab, Func<Task> action)
    {
        EventHandler<CoreWebView2NavigationCompletedEventArgs>? handler = null;
        handler = async (s, e) =>
        {
            if (!tab.IsRenderable)
            {
                return;
            }

            tab.WebView.CoreWebView2.NavigationCompleted -= handler;
            try
            {
                await action();
            }
            catch
            {
            }
        };

        tab.WebView.CoreWebView2.NavigationCompleted += handler;
    }

    private static Task ScrollTo(DocumentTab tab, double scrollY)
    {
        // The invariant culture keeps a '.' decimal separator, so a value like 1234.5 stays valid
        // script under cultures that use ','.
        return tab.WebView.CoreWebView2.ExecuteScriptAsync(
            $"window.scrollTo(0, {scrollY.ToString(System.Globalization.CultureInfo.InvariantCulture)});");
    }

    /// <summary>
    /// Closes a tab; closed file-backed tabs (with their scroll/zoom) are remembered so
    /// Ctrl+Shift+T can reopen them.
    /// </summary>
    private void CloseTab(DocumentTab tab)
    {
        // Full screen is left first when it is showing the tab being closed.
        if (fullScreen.IsFullScreen && ReferenceEquals(fullScreen.ActiveTab, tab))
        {
            fullScreen.Toggle(null);
        }

        // Must run before Remove, while the tab's scroll and zoom are still at hand.
        RememberClosedTab(tab);
        tabs.Remove(tab);
        UpdateEmptyState();
        SaveSession();
    }

    /// <summary>
    /// Closes many tabs at once, saving the session a single time at the end rather than
    /// persisting the shrinking tab list after every individual close.
    /// </summary>
    private void CloseTabs(IEnumerable<DocumentTab> tabsToClose)
    {
        // Copied up front because each CloseTab changes the collection that tabsToClose may be
        // reading from.
        List<DocumentTab> list = tabsToClose.ToList();
        sessionSaveSuspended = true;
        try
        {
            foreach (DocumentTab tab in list)
            {
                CloseTab(tab);
            }
        }
        finally
        {
            sessionSaveSuspended = false;
        }

        SaveSession();
    }

    /// <summary>
    /// Moves the path to the end of the reopen stack. For example, closing a.md, then b.md, then
    /// a.md again leaves [b.md, a.md]. Dropped content has no file and is never remembered.
    /// </summary>
    private void RememberClosedTab(DocumentTab tab)
    {
        if (tab.DroppedContent != null)
        {
            return;
        }

        documentViews[tab.FilePath] = new DocumentViewState
        {
            ScrollY = tab.ScrollY,
            ZoomFactor = tab.ZoomFactor
        };
        recentlyClosedPaths.RemoveAll(p => string.Equals(p, tab.FilePath, StringComparison.OrdinalIgnoreCase));
        recentlyClosedPaths.Add(tab.FilePath);
        if (recentlyClosedPaths.Count > MaxRecentlyClosed)
        {
            recentlyClosedPaths.RemoveAt(0);
        }
    }

    private void ReopenClosedTab()
    {
        // Pops from the newest end until it finds a path that still exists and is not open, so one
        // press reopens one tab. Skipped entries are discarded for good.
        while (recentlyClosedPaths.Count > 0)
        {
            string path = recentlyClosedPaths[recentlyClosedPaths.Count - 1];
            recentlyClosedPaths.RemoveAt(recentlyClosedPaths.Count - 1);
            if (!File.Exists(path))
            {
                continue; // file deleted since it closed
            }

            if (tabs.FindByPath(path) != null)
            {
                continue; // already open again
            }

            // CreateTabForFile picks up the scroll and zoom saved in documentViews by
            // RememberClosedTab.
            OpenMarkdownFile(path);
            return;
        }
    }

    private void BtnDarkMode_CheckedChanged(object? sender, EventArgs e)
    {
        ApplyDarkMode(btnDarkMode.Checked);
        SaveSession();
    }

    /// <summary>
    /// Restyles the window chrome and re-renders every tab, because the rendered HTML depends on
    /// darkMode. Old toolbar images are disposed before they are replaced.
    /// </summary>
    private void ApplyDarkMode(bool dark)
    {
        darkMode = dark;

        BackColor = dark ? ThemeColors.DarkChrome : SystemColors.Control;
        toolStrip.BackColor = dark ? ThemeColors.DarkSurface : Color.FromArgb(250, 250, 250);
        toolStrip.ForeColor = dark ? Color.White : Color.FromArgb(30, 30, 30);
        toolStrip.Renderer = new ThemedToolStripRenderer(dark);
        lblVersion.ForeColor = dark ? Color.FromArgb(120, 120, 120) : Color.FromArgb(160, 160, 160);

        tabControl.StripBackColor = dark ? ThemeColors.DarkChrome : Color.FromArgb(240, 240, 240);
        tabControl.ScrollArrowColor = dark ? Color.FromArgb(160, 160, 165) : Color.FromArgb(90, 90, 90);

        Color iconColor = dark ? Color.White : Color.FromArgb(50, 50, 50);
        btnOpen.Image?.Dispose();
        btnOpen.Image = IconFactory.CreateGlyph('\uE8E5', iconColor, 24);
        Color moonSunColor = dark ? Color.FromArgb(255, 202, 40) : Color.FromArgb(90, 110, 200);
        btnDarkMode.Image?.Dispose();
        btnDarkMode.Image = IconFactory.CreateGlyph(dark ? '\uE706' : '\uE708', moonSunColor, 24);
        btnDarkMode.Text = dark ? "Light Mode" : "Dark Mode";
        btnDarkMode.ToolTipText = dark ? "Switch to light mode" : "Switch to dark mode";

        foreach (DocumentTab tab in tabs.All)
        {
            tab.TabPage.BackColor = PageBackColor;
            tab.Container.BackColor = PageBackColor;
            tab.WebView.DefaultBackgroundColor = dark ? ThemeColors.DarkDocument : Color.White;
            tab.FindBar?.ApplyTheme(dark);
            ReloadTabContent(tab);
        }

        emptyHint.BackColor = dark ? ThemeColors.DarkDocument : Color.White;
        emptyHint.ForeColor = dark ? Color.FromArgb(139, 148, 158) : Color.FromArgb(101, 109, 118);
        tabControl.Invalidate();
        // Applies the dark or light title bar to the native window handle.
        DwmDarkTitleBar.Apply(Handle, dark);
    }

    private void WebView_NavigationStarting(DocumentTab tab, CoreWebView2NavigationStartingEventArgs e)
    {
        // URIs that do not parse as absolute are left to navigate normally.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? uri))
        {
            return;
        }

        if (LocalResourceHost.IsResourceHost(uri))
        {
            // Links to other local files: open the referenced file in the viewer instead of
            // navigating the page away.
            e.Cancel = true;
            OpenLocalLinkTarget(tab, uri);
            return;
        }

        // Web links are cancelled in the viewer and handed to the shell's default handler; launch
        // errors are ignored. Any other scheme navigates as usual.
        if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
        {
            e.Cancel = true;
            try
            {
                Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true });
            }
            catch
            {
            }
        }
    }

    private void OpenLocalLinkTarget(DocumentTab tab, Uri uri)
    {
        string? folder = Path.GetDirectoryName(tab.FilePath);
        if (folder == null)
        {
            return;
        }

        // The link is resolved against the current document's folder. Only existing markdown files
        // are opened; other targets are simply dropped.
        string? target = LocalResourceHost.ToLocalPath(uri, folder);
        if (target == null || !MarkdownFile.IsMarkdown(target) || !File.Exists(target))
        {
            return;
        }

        // Defer to the message loop rather than opening a tab inside the navigation callback.
        BeginInvoke(new Action(() => OpenMarkdownFile(target)));
    }

    /// <summary>
    /// Writes the open files, active file, theme, window placement and the scroll and zoom of open
    /// documents. Dropped-content tabs are left out of all of these.
    /// </summary>
    private void SaveSession()
    {
        if (sessionSaveSuspended)
        {
            return;
        }

        // When full screen, persist the *pre-full-screen* bounds and window state, so
        // restoring the session doesn't open straight into a full-screen borderless window (or at
        // whatever full-screen's maximized bounds happen to be).
        Rectangle bounds;
        FormWindowState saveState;
        if (fullScreen.IsFullScreen)
        {
            bounds = fullScreen.PreFullScreenBounds;
            saveState = fullScreen.PreFullScreenWindowState == FormWindowState.Minimized
                ? FormWindowState.Normal
                : fullScreen.PreFullScreenWindowState;
        }
        else
        {
            // RestoreBounds gives the normal-size rectangle while the window is maximized. A
            // minimized window is saved as Normal so the next start is not minimized.
            bounds = WindowState == FormWindowState.Normal ? new Rectangle(Location, Size) : RestoreBounds;
            saveState = WindowState == FormWindowState.Minimized ? FormWindowState.Normal : WindowState;
        }

        DocumentTab? active = tabs.Active;

        foreach (DocumentTab tab in tabs.All.Where(t => t.DroppedContent == null))
        {
            documentViews[tab.FilePath] = new DocumentViewState
            {
                ScrollY = tab.ScrollY,
                ZoomFactor = tab.ZoomFactor
            };
        }

        SessionState state = new()
        {
            OpenFilePaths = tabs.All.Where(t => t.DroppedContent == null).Select(t => t.FilePath).ToList(),
            ActiveFilePath = active?.DroppedContent == null ? active?.FilePath : null,
            DarkMode = darkMode,
            WindowWidth = bounds.Width,
            WindowHeight = bounds.Height,
            WindowX = bounds.X,
            WindowY = bounds.Y,
            WindowState = saveState,
            DocumentViews = tabs.All
                .Where(t => t.DroppedContent == null && documentViews.ContainsKey(t.FilePath))
                .GroupBy(t => t.FilePath, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => documentViews[g.Key], StringComparer.OrdinalIgnoreCase)
        };

        sessionStore.Save(state);
    }

    /// <summary>
    /// True when <paramref name="bounds"/> intersects at least one connected screen's working
    /// area by a usable amount. Used when restoring a persisted window
    /// position, so a window last closed on since-disconnected monitor (or with the primary display
    /// changed) isn't restored somewhere unreachable — <see cref="Form.StartPosition"/>=Manual would
    /// otherwise place the window wherever the saved coordinates happen to point now.
    /// </summary>
    private static bool IsReachableOnSomeScreen(Rectangle bounds)
    {
        foreach (Screen screen in Screen.AllScreens)
        {
            Rectangle intersection = Rectangle.Intersect(screen.WorkingArea, bounds);
            // A window must overlap some working area by at least 120 by 40 pixels. For example,
            // bounds with only 100 pixels inside any screen horizontally are rejected and the
            // default location is kept.
            if (intersection.Width >= 120 && intersection.Height >= 40)
            {
                return true;
            }
        }

        return false;
    }

    private void MainForm_Shown(object? sender, EventArgs e)
    {
        SessionState state = sessionStore.Load();

        foreach (KeyValuePair<string, DocumentViewState> view in state.DocumentViews)
        {
            documentViews[view.Key] = view.Value;
        }

        darkMode = state.DarkMode;
        // The handler is detached while Checked is restored. Otherwise it would run SaveSession
        // before any tab exists and overwrite the saved file list with an empty one.
        btnDarkMode.CheckedChanged -= BtnDarkMode_CheckedChanged;
        btnDarkMode.Checked = state.DarkMode;
        btnDarkMode.CheckedChanged += BtnDarkMode_CheckedChanged;
        ApplyDarkMode(darkMode);

        // Size is applied before the bounds check so the check uses the restored width and height.
        if (state.WindowWidth > 0 && state.WindowHeight > 0)
        {
            Size = new Size(state.WindowWidth, state.WindowHeight);
        }

        // Both coordinates at -1 is treated as no saved position.
        bool hasPosition = state.WindowX != -1 || state.WindowY != -1;
        Rectangle savedBounds = new(state.WindowX, state.WindowY, Width, Height);
        if (hasPosition && IsReachableOnSomeScreen(savedBounds))
        {
            Location = savedBounds.Location;
        }

        // A stored Minimized state is never reapplied.
        if (state.WindowState != FormWindowState.Minimized)
        {
            WindowState = state.WindowState;
        }

        // Saved files that no longer exist are skipped.
        foreach (string path in state.OpenFilePaths)
        {
            if (File.Exists(path))
            {
                OpenMarkdownFile(path);
            }
        }

        if (state.ActiveFilePath != null)
        {
            DocumentTab? activeTab = tabs.FindByPath(state.ActiveFilePath);
            if (activeTab != null)
            {
                tabs.Select(activeTab);
            }
        }

        // Startup files open after the restored session; one that is already open is only
        // selected.
        foreach (string startupFile in startupFiles)
        {
            if (File.Exists(startupFile))
            {
                OpenMarkdownFile(startupFile);
            }
        }

        UpdateEmptyState();
        // Deferred through the message loop so focus is set after Shown finishes.
        BeginInvoke(new Action(() => tabs.Active?.WebView.Focus()));

        // A one-shot timer delays the update check by 3 seconds and disposes itself on its first
        // tick.
        System.Windows.Forms.Timer updateCheckTimer = new() { Interval = 3000 };
        updateCheckTimer.Tick += (_, _) =>
        {
            updateCheckTimer.Stop();
            updateCheckTimer.Dispose();
            updateService.CheckInBackgroundAsync();
        };
        updateCheckTimer.Start();
    }

    internal void OpenFilesFromAnotherInstance(IReadOnlyList<string> paths)
    {
        // Called from a background thread (single-instance pipe server).
        try
        {
            // BeginInvoke moves the work onto the UI thread. It throws InvalidOperationException
            // when the window handle no longer exists.
            BeginInvoke(new Action(() =>
            {
                foreach (string path in paths)
                {
                    if (File.Exists(path))
                    {
                        OpenMarkdownFile(path);
                    }
                }

                if (WindowState == FormWindowState.Minimized)
                {
                    WindowState = FormWindowState.Normal;
                }

                Activate();
            }));
        }
        catch (InvalidOperationException)
        {
            // Form already closing/closed.
        }
    }

    private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // The filter is removed before shutdown, the final session is written, and then any
        // pending update is applied.
        Application.RemoveMessageFilter(shortcutKeyFilter);
        SaveSession();
        updateService.ApplyOnExit();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the controls and sets their fixed layout and text. Controls are added in reverse
    /// docking order: toolStrip is added last, so it docks at the top, and the two fill controls
    /// share the rest. UpdateEmptyState decides which of those two is visible.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        toolStrip = new ActivateAwareToolStrip();
        btnOpen = new ToolStripButton();
        toolStripSeparator = new ToolStripSeparator();
        btnDarkMode = new ToolStripButton();
        lblVersion = new ToolStripLabel();
        tabControl = new FlickerFreeTabControl();
        emptyHint = new Label();
        tabContextMenu = new ContextMenuStrip(components);
        menuClose = new ToolStripMenuItem();
        menuCloseOthers = new ToolStripMenuItem();
        menuCloseAll = new ToolStripMenuItem();
        tabMenuSeparator = new ToolStripSeparator();
        menuPrint = new ToolStripMenuItem();
        menuSaveAsPdf = new ToolStripMenuItem();
        tabMenuSeparator2 = new ToolStripSeparator();
        menuShowInExplorer = new ToolStripMenuItem();

        // toolStrip
        toolStrip.Dock = DockStyle.Top;
        toolStrip.GripStyle = ToolStripGripStyle.Hidden;
        toolStrip.ImageScalingSize = new Size(24, 24);
        toolStrip.Padding = new Padding(8, 5, 8, 5);
        toolStrip.Font = new Font("Segoe UI", 9.5f);
        toolStrip.Items.AddRange(new ToolStripItem[] { btnOpen, toolStripSeparator, btnDarkMode, lblVersion });

        // btnOpen
        btnOpen.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
        btnOpen.TextImageRelation = TextImageRelation.ImageBeforeText;
        btnOpen.Text = "Open";
        btnOpen.Margin = new Padding(2, 2, 6, 2);
        btnOpen.AutoToolTip = false;
        btnOpen.ToolTipText = "Open a markdown file (Ctrl+O)";

        // btnDarkMode
        btnDarkMode.CheckOnClick = true;
        btnDarkMode.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
        btnDarkMode.TextImageRelation = TextImageRelation.ImageBeforeText;
        btnDarkMode.Text = "Dark Mode";
        btnDarkMode.Margin = new Padding(2);
        btnDarkMode.AutoToolTip = false;

        // lblVersion
        lblVersion.Alignment = ToolStripItemAlignment.Right;
        lblVersion.Margin = new Padding(6, 2, 4, 2);
        lblVersion.AutoToolTip = false;

        // tabControl
        tabControl.Dock = DockStyle.Fill;
        tabControl.DrawMode = TabDrawMode.OwnerDrawFixed;
        tabControl.Padding = new Point(16, 6);
        tabControl.ItemSize = new Size(0, 32);
        tabControl.SizeMode = TabSizeMode.Normal;
        tabControl.Font = new Font("Segoe UI", 9f);
        tabControl.ShowToolTips = true;
        tabControl.TabStop = false;

        // emptyHint
        emptyHint.Dock = DockStyle.Fill;
        emptyHint.TextAlign = ContentAlignment.MiddleCenter;
        emptyHint.Font = new Font("Segoe UI", 11f);
        emptyHint.Text = "No document open\r\n\r\nDrop a markdown file here, or press Ctrl+O to open one.";
        emptyHint.Visible = false;

        // tabContextMenu
        tabContextMenu.Items.AddRange(new ToolStripItem[] { menuClose, menuCloseOthers, menuCloseAll, tabMenuSeparator, menuPrint, menuSaveAsPdf, tabMenuSeparator2, menuShowInExplorer });
        menuClose.Text = "Close";
        menuCloseOthers.Text = "Close Others";
        menuCloseAll.Text = "Close All";
        menuPrint.Text = "Print…";
        menuPrint.ShortcutKeyDisplayString = "Ctrl+P";
        menuSaveAsPdf.Text = "Save as PDF…";
        menuShowInExplorer.Text = "Show in Explorer";

        // MainForm
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(1000, 700);
        Controls.Add(emptyHint);
        Controls.Add(tabControl);
        Controls.Add(toolStrip);
        Text = "TeltaTra";
    }
}

namespace TeltaTra.Services;

using System;
using System.Collections.Generic;
using TeltaTra.Models;
using System.IO;

/* Covers the normal path: the file changes while it is the active tab and
the app is focused. Otherwise the tab is only marked, and the prompt waits
until the user next looks at it; reloading is deliberately user-initiated.

The debounce exists because one logical save routinely fires several
Changed/Created/Renamed events (atomic write-then-rename, cloud-sync temp
files), which would otherwise prompt more than once for a single save. */
internal sealed class FileChangeWatcher
{
    private readonly Form form;
    private readonly Action<DocumentTab> reloadTabContent;
    private readonly Func<DocumentTab, bool> isTabOpen;
    private readonly Func<DocumentTab, bool> isTabActive;
    private readonly Action<DocumentTab> markTabChanged;

    internal FileChangeWatcher(
        Form form,
        Action<DocumentTab> reloadTabContent,
        Func<DocumentTab, bool> isTabOpen,
        Func<DocumentTab, bool> isTabActive,
        Action<DocumentTab> markTabChanged)
    {
        this.form = form;
        this.reloadTabContent = reloadTabContent;
        this.isTabOpen = isTabOpen;
        this.isTabActive = isTabActive;
        this.markTabChanged = markTabChanged;
    }

    internal void StartWatching(DocumentTab tab)
    {
        // A path with no directory part, or whose folder is gone, gets no watcher, so that tab
        // never offers a reload.
        string? directory = Path.GetDirectoryName(tab.FilePath);
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
        {
            return;
        }

        try
        {
            /* All three change kinds, not just `LastWrite`/`.Changed`: many
            editors save by writing a fresh temp file and renaming it over
            the original, which never fires `.Changed` at all, only
            `.Renamed`/`.Created`. */
            FileSystemWatcher watcher = new(directory, Path.GetFileName(tab.FilePath))
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            };
            watcher.Changed += (_, e) => OnFileChangedOnDisk(tab, e.ChangeType.ToString());
            watcher.Created += (_, _) => OnFileChangedOnDisk(tab, "Created");
            watcher.Renamed += (_, _) => OnFileChangedOnDisk(tab, "Renamed");
            // An overflowed event buffer only reaches the log; a save lost that way never produces
            // a prompt.
            watcher.Error += (_, e) => FileWatchLog.Write(
                $"WATCHER ERROR for {Path.GetFileName(tab.FilePath)}: {e.GetException().Message} (events may have been dropped)");

            // Enabled only after every handler is attached, so no event can arrive without its
            // handler.
            watcher.EnableRaisingEvents = true;
            tab.Watcher = watcher;
            FileWatchLog.Write($"watching {tab.FilePath}");
        }
        catch
        {
            // No watcher, no auto-reload. Deliberately does not retry.
        }
    }

    /// <summary>
    /// Runs on a thread-pool thread, so it only logs here and hands everything else to the UI
    /// thread.
    /// </summary>
    private void OnFileChangedOnDisk(DocumentTab tab, string changeType)
    {
        string fileName = Path.GetFileName(tab.FilePath);
        if (FileWatchLog.Enabled)
        {
            FileWatchLog.Write($"1 {changeType} on {fileName} ({FileWatchLog.LagSinceWrite(tab.FilePath)})");
        }

        // Only a shortcut: the form can still be disposed, or lose its handle while closing,
        // before BeginInvoke, which the catch below covers.
        if (form.IsDisposed)
        {
            return;
        }

        try
        {
            form.BeginInvoke(() =>
            {
                // Events for a closed tab, or while this tab's dialog is open, are dropped; the
                // answer being given covers them.
                if (!isTabOpen(tab) || tab.ReloadPromptShowing)
                {
                    FileWatchLog.Write(
                        $"2 {fileName} dropped on UI thread " +
                        $"(open={isTabOpen(tab)}, promptShowing={tab.ReloadPromptShowing})");
                    return;
                }

                FileWatchLog.Write($"2 {fileName} reached UI thread, debounce (re)started");

                if (tab.ReloadDebounceTimer == null)
                {
                    // Fires 400 ms after the last event: events at 0, 120 and 300 ms give one
                    // check at about 700 ms.
                    System.Windows.Forms.Timer timer = new() { Interval = 400 };
                    timer.Tick += (_, _) =>
                    {
                        // Stopped before prompting, because the modal dialog pumps messages and a
                        // still-running timer would tick again underneath it.
                        timer.Stop();
                        PromptReloadIfChanged(tab);
                    };
                    tab.ReloadDebounceTimer = timer;
                }
                // Stop then Start restarts the full interval; this restart is the debounce.
                tab.ReloadDebounceTimer.Stop();
                tab.ReloadDebounceTimer.Start();
            });
        }
        catch (InvalidOperationException)
        {
            // `form` was disposed, or its handle destroyed, between the check above and here
            // (ObjectDisposedException is one of these); benign race.
        }
    }

    private void PromptReloadIfChanged(DocumentTab tab)
    {
        string fileName = Path.GetFileName(tab.FilePath);
        FileWatchLog.Write(
            $"3 {fileName} debounce fired " +
            $"(active={isTabActive(tab)}, focused={form.ContainsFocus})");

        // Tabs with DroppedContent get neither a prompt nor a pending mark.
        if (!isTabOpen(tab) || tab.DroppedContent != null)
        {
            return;
        }

        // A background tab or an unfocused window is only marked, so no dialog appears over
        // another tab or app.
        if (!isTabActive(tab) || !form.ContainsFocus)
        {
            // Repeated bursts on an already-marked tab change nothing visible, so the header is
            // not repainted again.
            if (tab.HasPendingChange)
            {
                FileWatchLog.Write($"4 {fileName} already marked, nothing to repaint");
                return;
            }

            tab.HasPendingChange = true;
            // Armed before the repaint is requested, so the paint it causes is traced exactly
            // once.
            FileWatchLog.ArmPaintTrace(fileName);
            markTabChanged(tab);
            FileWatchLog.Write($"4 {fileName} marked pending, tab header invalidated");
            return;
        }

        FileWatchLog.Write($"4 {fileName} prompting now");
        Prompt(tab);
    }

    internal void PromptForPendingChange(DocumentTab tab)
    {
        if (tab == null || !tab.HasPendingChange || tab.ReloadPromptShowing)
        {
            return;
        }

        if (!isTabOpen(tab) || tab.DroppedContent != null)
        {
            return;
        }

        // Cleared and repainted before the modal dialog, so the header drops its mark while the
        // user answers.
        tab.HasPendingChange = false;
        markTabChanged(tab);
        Prompt(tab);
    }

    private void Prompt(DocumentTab tab)
    {
        // Set before showing: callbacks and timer ticks can run during the dialog and must see it
        // as open.
        tab.ReloadPromptShowing = true;
        try
        {
            DialogResult answer = MessageBox.Show(
                form,
                $"\"{Path.GetFileName(tab.FilePath)}\" has been changed on disk.\n\nReload it?",
                "File Changed",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            // The tab can be closed while the dialog is open, so it is checked again here.
            if (answer == DialogResult.Yes && isTabOpen(tab))
            {
                reloadTabContent(tab);
            }
        }
        finally
        {
            tab.ReloadPromptShowing = false;
            // A mark set while the dialog was open is cleared, since the answer just given covers
            // that change.
            if (tab.HasPendingChange)
            {
                tab.HasPendingChange = false;
                markTabChanged(tab);
            }
        }
    }
}

/// <summary>
/// Logging is on by default; the environment variable can turn it off or point it elsewhere.
/// </summary>
internal static class FileWatchLog
{
    /// <summary>
    /// 1 MiB; past that the log becomes ".prev" and a fresh one starts, keeping disk use near 2
    /// MiB.
    /// </summary>
    private const long MaxBytes = 1_048_576;

    private static readonly object gate = new();
    /// <summary>
    /// Resolved once per process; changing the variable takes effect only after a restart.
    /// </summary>
    private static readonly string? logPath = ResolvePath();

    internal static bool Enabled => logPath != null;

    /// <summary>
    /// ApplicationData/TeltaTra: the default log's folder, where SessionStore keeps the session too.
    /// </summary>
    internal static string DefaultFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TeltaTra");

    private static readonly HashSet<string> paintTraceArmed =
        new(StringComparer.OrdinalIgnoreCase);

    private static string? ResolvePath()
    {
        try
        {
            string defaultPath = Path.Combine(DefaultFolder, "filewatch.log");
            string? value = Environment.GetEnvironmentVariable("SALLEMD_FILEWATCH_LOG")?.Trim();
            if (string.IsNullOrWhiteSpace(value)) return defaultPath;
            // Only the listed spellings count; any other value is taken as a log file path,
            // resolved against the current directory.
            if (value is "0" or "off" or "false" or "OFF" or "FALSE" or "False") return null;
            if (value is "1" or "on" or "true" or "ON" or "TRUE" or "True") return defaultPath;
            return Path.GetFullPath(value);
        }
        catch
        {
            // An unusable value disables logging rather than failing startup.
            return null;
        }
    }

    /* Called from two threads that don't otherwise share a lock: the
    FSW thread (`Changed`) and the UI thread (`BeginInvoke`, then later
    work). Best-effort only: a failed write never breaks reload handling. */

    internal static void Write(string message)
    {
        if (logPath == null) return;
        try
        {
            lock (gate)
            {
                string? directory = Path.GetDirectoryName(logPath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                // Rotation happens under the lock, so two threads never both move the file.
                RotateIfLarge();

                // Invariant culture keeps the separators fixed regardless of the user's locale.
                string timestamp = DateTime.Now.ToString(
                    "MM-dd HH:mm:ss.fff",
                    System.Globalization.CultureInfo.InvariantCulture);
                int threadId = Environment.CurrentManagedThreadId;
                File.AppendAllText(logPath, $"{timestamp}  t{threadId,-3} {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Swallowed: diagnostics must never affect the app.
        }
    }

    private static void RotateIfLarge()
    {
        FileInfo info = new(logPath!);
        if (!info.Exists || info.Length < MaxBytes) return;
        string rotated = logPath + ".prev";
        // Delete first because File.Move fails when the target exists; Delete does nothing if
        // ".prev" is absent.
        File.Delete(rotated);
        File.Move(logPath!, rotated);
    }

    internal static void ArmPaintTrace(string tabText)
    {
        if (logPath == null) return;
        lock (gate)
        {
            paintTraceArmed.Add(tabText);
        }
    }

    /// <summary>
    /// Writes at most once per arm: the first paint removes the entry. The delegate means text is
    /// only built when a trace is due.
    /// </summary>
    internal static void WritePaintTrace(string tabText, Func<string> message)
    {
        if (logPath == null) return;
        lock (gate)
        {
            if (!paintTraceArmed.Remove(tabText)) return;
        }

        Write(message());
    }

    internal static string LagSinceWrite(string filePath)
    {
        try
        {
            FileInfo info = new(filePath);
            if (!info.Exists) return "file gone";
            // LastWriteTime is local time, so it is compared with DateTime.Now; output reads like
            // "lastWrite 35 ms ago".
            double ms = (DateTime.Now - info.LastWriteTime).TotalMilliseconds;
            return FormattableString.Invariant($"lastWrite {ms:F0} ms ago");
        }
        catch
        {
            return "lastWrite unknown";
        }
    }
}

using System.Diagnostics;
using System.Reflection;
using System.Threading;
using TeltaTra.Models;
using TeltaTra.Services;

// The windows share one display and the session file.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TeltaTra.Tests;

/// <summary>
/// Drives windows under Xvfb: runs MainForm as Program does, pumps its messages, and reaches its
/// private parts.
/// </summary>
internal static class Ui
{
    public static string SessionPath => Path.Combine(FileWatchLog.DefaultFolder, "session.json");

    /// <summary>A new folder holding Markdown files, each "name" with "# name" as its heading.</summary>
    public static string MarkdownFolder(params string[] names)
    {
        string folder = Path.Combine(Path.GetTempPath(), "teltatra-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        foreach (string name in names)
        {
            File.WriteAllText(Path.Combine(folder, name), $"# {name}\n");
        }

        return folder;
    }

    /// <summary>The full paths of new Markdown files in a new folder, as <see cref="MarkdownFolder"/> writes them.</summary>
    public static string[] MarkdownFiles(params string[] names)
    {
        string folder = MarkdownFolder(names);
        return names.Select(n => Path.Combine(folder, n)).ToArray();
    }

    /// <summary>
    /// MainForm with these files, built and shown as Program does, from no saved session unless
    /// <paramref name="keepSession"/>; returns once every tab's page has been rendered.
    /// </summary>
    public static MainForm Start(string[] files, bool keepSession = false)
    {
        if (!keepSession)
        {
            File.Delete(SessionPath);
        }

        MainForm form = new(files);
        form.Show();
        PumpUntil(() => Tabs(form).All.Count > 0 && Tabs(form).All.All(t => PageText(t).Length > 0));
        return form;
    }

    public static void PumpUntil(Func<bool> condition, int timeoutMs = 10_000)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.ElapsedMilliseconds < timeoutMs, "timed out waiting for the window");
            Application.DoEvents();
            Thread.Sleep(5);
        }
    }

    /// <summary>Lets posted work (navigation completions, BeginInvoke) run.</summary>
    public static void Pump(int ms = 100)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < ms)
        {
            Application.DoEvents();
            Thread.Sleep(5);
        }
    }

    public static TabList Tabs(MainForm form) => Field<TabList>(form, "tabs");

    /// <summary>What the WebView stand-in shows: the HTML it was handed.</summary>
    public static string PageText(DocumentTab tab) => tab.WebView.Controls[0].Text;

    public static bool Shortcut(MainForm form, Keys keys) => (bool)Call(form, "HandleAppShortcut", keys)!;

    public static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target)!;

    public static void SetField(object target, string name, object value) =>
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(target, value);

    public static object? Call(object target, string name, params object[] args) =>
        target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, args);
}

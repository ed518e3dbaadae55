// Stand-in for the Microsoft.Web.WebView2.Core types of Microsoft's Microsoft.Web.WebView2 package,
// whose renderer needs Edge's WebView2 runtime, which only Windows has. No page is loaded and no
// script runs, so NavigationStarting, WebMessageReceived and AcceleratorKeyPressed are never
// raised, and every script answers "null", as a real script with no value does. Only the members
// that TeltaTra calls, with the package's signatures.
#nullable disable
#pragma warning disable CS0067 // events that no page here ever raises
namespace Microsoft.Web.WebView2.Core;

using Microsoft.Web.WebView2.WinForms;

public class CoreWebView2
{
    private readonly WebView2 owner;
    private string html = "";

    internal CoreWebView2(WebView2 owner)
    {
        this.owner = owner;
    }

    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;

    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

    public CoreWebView2Settings Settings { get; } = new();

    public void NavigateToString(string htmlContent)
    {
        html = htmlContent;
        owner.Show(htmlContent, () => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs()));
    }

    public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");

    /// <summary>Writes the HTML it shows, as the page's "PDF".</summary>
    public Task<bool> PrintToPdfAsync(string ResultFilePath)
    {
        File.WriteAllText(ResultFilePath, html);
        return Task.FromResult(true);
    }

    public void ShowPrintUI(CoreWebView2PrintDialogKind printDialogKind) =>
        Console.WriteLine($"ShowPrintUI {printDialogKind}");

    /// <summary>Keeps nothing: no page requests resources here.</summary>
    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
    {
    }
}

public class CoreWebView2Settings
{
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
}

public class CoreWebView2Controller
{
    public event EventHandler<CoreWebView2AcceleratorKeyPressedEventArgs> AcceleratorKeyPressed;
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    public string Uri { get; }

    public bool Cancel { get; set; }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    public string WebMessageAsJson { get; }
}

public class CoreWebView2AcceleratorKeyPressedEventArgs : EventArgs
{
    public CoreWebView2KeyEventKind KeyEventKind { get; }

    public uint VirtualKey { get; }

    public bool Handled { get; set; }
}

public enum CoreWebView2KeyEventKind
{
    KeyDown,
    KeyUp,
    SystemKeyDown,
    SystemKeyUp,
}

public enum CoreWebView2HostResourceAccessKind
{
    Deny,
    Allow,
    DenyCors,
}

public enum CoreWebView2PrintDialogKind
{
    Browser,
    System,
}

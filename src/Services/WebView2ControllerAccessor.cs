namespace TeltaTra.Services;

using System.Reflection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// The WinForms WebView2 control keeps its CoreWebView2Controller to itself; its accelerator-key
/// event is the only hook for keys pressed inside the page.
/// </summary>
internal static class WebView2ControllerAccessor
{
    private static readonly FieldInfo? ControllerField = typeof(WebView2)
        .GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
        .FirstOrDefault(f => f.FieldType == typeof(CoreWebView2Controller));

    /// <summary>Null when the control has no such field, or no controller yet.</summary>
    public static CoreWebView2Controller? Get(WebView2 webView) =>
        ControllerField?.GetValue(webView) as CoreWebView2Controller;
}

// Stand-in for Microsoft.AspNetCore.Components.WebView.BlazorWebViewInitializedEventArgs of the MAUI
// BlazorWebView: its WebView.CoreWebView2.Settings holds the zoom setting the served page obeys.
namespace Microsoft.AspNetCore.Components.WebView;

public class BlazorWebViewInitializedEventArgs : EventArgs
{
    public WebViewControl WebView { get; } = new();
}

public class WebViewControl
{
    public CoreWebView CoreWebView2 { get; } = new();
}

public class CoreWebView
{
    public WebViewSettings Settings { get; } = new();
}

public class WebViewSettings
{
    /// <summary>When false, the served page ignores Ctrl+wheel and Ctrl+plus/minus/0 zoom.</summary>
    public bool IsZoomControlEnabled { get; set; } = true;
}

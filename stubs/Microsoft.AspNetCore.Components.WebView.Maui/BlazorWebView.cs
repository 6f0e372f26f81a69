// Stand-in for Microsoft.AspNetCore.Components.WebView.Maui: BlazorWebView, RootComponent and the
// mapping of the default MAUI XAML namespace.
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.Maui.Controls;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2021/maui", "Microsoft.AspNetCore.Components.WebView.Maui")]

namespace Microsoft.AspNetCore.Components.WebView.Maui;

public class RootComponent
{
    public string? Selector { get; set; }
    public Type? ComponentType { get; set; }
}

/// <summary>
/// A view that shows Blazor root components. The platform starts it with <see cref="Start"/>: it then
/// serves its page on 127.0.0.1 until <see cref="StopAsync"/>.
/// </summary>
public class BlazorWebView : View
{
    private WebViewServer? _server;

    public string? HostPage { get; set; }
    public IList<RootComponent> RootComponents { get; } = new List<RootComponent>();
    public event EventHandler<BlazorWebViewInitializedEventArgs>? BlazorWebViewInitialized;

    /// <summary>
    /// Raises BlazorWebViewInitialized, adds the root components to a new WebViewManager and serves
    /// its page on the first free port from <paramref name="firstPort"/> upward.
    /// </summary>
    public Uri Start(IServiceProvider services, int firstPort)
    {
        var args = new BlazorWebViewInitializedEventArgs();
        BlazorWebViewInitialized?.Invoke(this, args);
        var dispatcher = Dispatcher is { } d ? new MauiDispatcher(d) : Components.Dispatcher.CreateDefault();
        var server = _server = WebViewServer.Start(services, dispatcher, HostPage ?? "wwwroot/index.html", args.WebView.CoreWebView2.Settings, firstPort);
        foreach (var root in RootComponents)
            _ = dispatcher.InvokeAsync(() => server.AddRootComponentAsync(root.ComponentType!, root.Selector!, ParameterView.Empty));
        return server.BaseUri;
    }

    public async Task StopAsync()
    {
        if (_server is { } server)
        {
            _server = null;
            await server.DisposeAsync();
        }
    }
}


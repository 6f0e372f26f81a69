// Stand-in for the platform web view behind the MAUI BlazorWebView: a WebViewManager whose page is
// served on 127.0.0.1 to a browser, with window.external.sendMessage/receiveMessage carried over a
// WebSocket by a short script injected into the host page.
using System.Net;
using System.Net.WebSockets;
using System.Text;
using Microsoft.AspNetCore.Components.Web;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

internal sealed class WebViewServer : WebViewManager
{
    private const string SocketPath = "/_webview/socket";
    private const string NavigatePrefix = "navigate:";

    private readonly HttpListener _listener;
    private readonly string _hostPage;
    private readonly WebViewSettings _settings;
    private WebSocket? _socket;
    private Task _sending = Task.CompletedTask;

    public Uri BaseUri { get; }

    private WebViewServer(IServiceProvider services, Dispatcher dispatcher, Uri baseUri, string contentRoot, string hostPage, HttpListener listener, WebViewSettings settings)
        : base(services, dispatcher, baseUri, StaticWebAssets.Open(contentRoot), new JSComponentConfigurationStore(), hostPage)
    {
        BaseUri = baseUri;
        _listener = listener;
        _hostPage = hostPage;
        _settings = settings;
        _ = AcceptAsync();
    }

    /// <summary>Listens on the first free port from <paramref name="firstPort"/> upward.</summary>
    public static WebViewServer Start(IServiceProvider services, Dispatcher dispatcher, string hostPage, WebViewSettings settings, int firstPort)
    {
        for (var port = firstPort; port <= IPEndPoint.MaxPort; port++)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try
            {
                listener.Start();
            }
            catch (Exception e) when (e is HttpListenerException or System.Net.Sockets.SocketException)
            {
                listener.Close();
                continue;
            }
            return new WebViewServer(services, dispatcher, new Uri($"http://127.0.0.1:{port}/"),
                Path.GetDirectoryName(hostPage) ?? "", Path.GetFileName(hostPage), listener, settings);
        }
        throw new InvalidOperationException($"No free port from {firstPort} upward.");
    }

    private async Task AcceptAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        try
        {
            if (context.Request.IsWebSocketRequest && context.Request.Url!.AbsolutePath == SocketPath)
                await ReceiveAsync((await context.AcceptWebSocketAsync(null)).WebSocket);
            else
                await ServeAsync(context.Request, context.Response);
        }
        catch (Exception e) when (e is HttpListenerException or IOException or WebSocketException or ObjectDisposedException) { }
    }

    private async Task ServeAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        var url = new Uri(BaseUri, request.Url!.PathAndQuery).AbsoluteUri;
        var path = request.Url.AbsolutePath;
        // Like the platform web views, routes without a file extension get the host page.
        var found = TryGetResponseContent(url, false, out var status, out _, out var content, out var headers) && status == 200;
        var isHostPage = found && path == "/" + _hostPage;
        if (!found && !Path.HasExtension(path))
            found = isHostPage = TryGetResponseContent(url, true, out status, out _, out content, out headers) && status == 200;
        if (!found)
        {
            response.StatusCode = 404;
            response.Close();
            return;
        }
        response.StatusCode = status;
        foreach (var (name, value) in headers)
        {
            if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                response.ContentType = value;
            else if (!name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                response.AddHeader(name, value);
        }
        using (content)
        {
            if (isHostPage)
            {
                var html = await new StreamReader(content).ReadToEndAsync();
                var head = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
                var at = head < 0 ? 0 : head + "<head>".Length;
                var bytes = Encoding.UTF8.GetBytes(html.Insert(at, BridgeScript()));
                response.ContentType = "text/html; charset=utf-8";
                await response.OutputStream.WriteAsync(bytes);
            }
            else
                await content.CopyToAsync(response.OutputStream);
        }
        response.Close();
    }

    /// <summary>
    /// When the connection closes, the browser page stays open and only shows a note, where a
    /// platform web view goes away with its window.
    /// </summary>
    private string BridgeScript() => $$"""
        <script>(() => {
          const handlers = [], queue = [];
          const socket = new WebSocket(`ws://${location.host}{{SocketPath}}`);
          socket.onopen = () => queue.splice(0).forEach(m => socket.send(m));
          socket.onmessage = e => e.data.startsWith('{{NavigatePrefix}}') ? location.assign(e.data.slice({{NavigatePrefix.Length}})) : handlers.forEach(h => h(e.data));
          socket.onclose = () => document.body.innerHTML = '<p style="font:1.2em sans-serif;padding:2em">The app closed this window.</p>';
          window.external.sendMessage = m => socket.readyState === 1 ? socket.send(m) : queue.push(m);
          window.external.receiveMessage = h => handlers.push(h);
          addEventListener('DOMContentLoaded', () => document.querySelector('script[autostart="false"]') && Blazor.start());
          if ({{(_settings.IsZoomControlEnabled ? "false" : "true")}}) {
            addEventListener('wheel', e => e.ctrlKey && e.preventDefault(), { passive: false });
            addEventListener('keydown', e => e.ctrlKey && '+-=0'.includes(e.key) && e.preventDefault());
          }
        })();</script>
        """;

    private async Task ReceiveAsync(WebSocket socket)
    {
        // A page that connects (a reload, or the address opened again) takes over from the one before.
        Interlocked.Exchange(ref _socket, socket)?.Abort();
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
                break;
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage)
                continue;
            var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            message.SetLength(0);
            _ = Dispatcher.InvokeAsync(() => MessageReceived(BaseUri, text));
        }
    }

    protected override void SendMessage(string message) => Send(message);

    /// <summary>
    /// The page navigates itself when this message reaches it over the socket, so with no page
    /// connected the navigation is dropped, where the platform web view navigates its own control.
    /// </summary>
    protected override void NavigateCore(Uri absoluteUri) => Send(NavigatePrefix + absoluteUri.AbsoluteUri);

    private void Send(string message)
    {
        if (_socket is not { } socket)
            return;
        var bytes = Encoding.UTF8.GetBytes(message);
        lock (_listener)
            _sending = _sending.ContinueWith(_ => socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None)).Unwrap();
    }

    protected override async ValueTask DisposeAsyncCore()
    {
        // The page stays connected while the components are disposed, as a platform web view stays
        // alive until its handler is gone: their last JS calls (DisposeAsync) get their answers.
        await base.DisposeAsyncCore();
        _listener.Close();
        _socket?.Abort();
    }
}

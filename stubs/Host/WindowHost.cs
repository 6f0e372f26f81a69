// Stand-in for the MAUI platform's application and window handlers: opens the app's windows (the
// first through IApplication.CreateWindow, later ones through MAUI's pending-window path), serves each
// window's BlazorWebView on its own address, closes windows when the app asks, and presses the buttons
// of native pages named on the console.
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Maui.Handlers;

namespace LorraTix.Host;

internal sealed class WindowHost : IElementHandler
{
    private readonly Application _application;
    private readonly IMauiContext _context;
    private readonly int _firstPort;
    private readonly Action _quit;
    private readonly Dictionary<Window, int> _numbers = new();
    private int _opened;

    public WindowHost(MauiApp app, int firstPort, Action quit)
    {
        _context = new MauiContext(app.Services);
        _firstPort = firstPort;
        _quit = quit;
        _application = (Application)app.Services.GetRequiredService<IApplication>();
        _application.Handler = this;
    }

    public object? PlatformView => null;
    public IElement? VirtualView { get; private set; }
    public IMauiContext? MauiContext => _context;

    /// <summary>
    /// The given context is ignored and the one built in the constructor stays, and property
    /// updates and disconnecting do nothing, whereas a MAUI handler keeps the context it is given
    /// and maps property changes to its platform view.
    /// </summary>
    public void SetMauiContext(IMauiContext mauiContext) { }
    public void SetVirtualView(IElement view) => VirtualView = view;
    public void UpdateValue(string property) { }
    public void DisconnectHandler() { }

    /// <summary>
    /// Only OpenWindow and CloseWindow act here and any other command is ignored, whereas MAUI's
    /// application handler also handles other commands, such as terminating the app.
    /// </summary>
    public void Invoke(string command, object? args)
    {
        if (command == nameof(IApplication.OpenWindow) && args is OpenWindowRequest request)
            Show(((IApplication)_application).CreateWindow(new ActivationState(_context, request.State!)));
        else if (command == nameof(IApplication.CloseWindow) && args is Window window)
            _ = CloseAsync(window);
    }

    public void OpenFirst() => Show(((IApplication)_application).CreateWindow(new ActivationState(_context)));

    private void Show(IWindow created)
    {
        var window = (Window)created;
        var number = _numbers[window] = ++_opened;
        created.Created();
        created.Activated();
        var webViews = Find<BlazorWebView>(window).ToList();
        foreach (var webView in webViews)
            Console.WriteLine($"Window {number}: {webView.Start(_context.Services, _firstPort)}");
        if (webViews.Count == 0)
            ListButtons(window.Page, $"Window {number}");
        foreach (var navigation in Find<NavigationPage>(window))
            navigation.Pushed += (_, e) => ListButtons(e.Page, $"Window {number}");
    }

    private async Task CloseAsync(Window window)
    {
        if (!_numbers.Remove(window, out var number))
            return;
        ((IWindow)window).Deactivated();
        ((IWindow)window).Destroying();
        foreach (var webView in Find<BlazorWebView>(window))
            await webView.StopAsync();
        Console.WriteLine($"Window {number} closed.");
        if (_numbers.Count == 0)
            _quit();
    }

    /// <summary>Presses the visible, enabled button (or toolbar item) whose x:Name or text is <paramref name="name"/>.</summary>
    public void Press(string name)
    {
        name = name.Trim();
        var buttons = _numbers.Keys.SelectMany(Find<Button>).Where(b => b.IsEnabled && IsShown(b));
        var items = _numbers.Keys.SelectMany(Find<Page>).Where(IsShown).SelectMany(p => p.ToolbarItems);
        if (buttons.FirstOrDefault(b => Matches(b.StyleId, b.Text, name)) is { } button)
            ((IButton)button).Clicked();
        else if (items.FirstOrDefault(i => Matches(i.StyleId, i.Text, name)) is { } item)
            ((IMenuElement)item).Clicked();
        else
            foreach (var window in _numbers)
                ListButtons(window.Key.Page, $"Window {window.Value}");
    }

    private static bool Matches(string? id, string? text, string name) =>
        name.Length > 0 && (string.Equals(id, name, StringComparison.OrdinalIgnoreCase) || string.Equals(text, name, StringComparison.OrdinalIgnoreCase));

    private static void ListButtons(Page? page, string where)
    {
        if (page is null || Find<BlazorWebView>(page).Any())
            return;
        var names = Find<Button>(page).Where(b => b.IsEnabled && IsShown(b)).Select(b => Describe(b.StyleId, b.Text))
            .Concat(page.ToolbarItems.Select(i => Describe(i.StyleId, i.Text))).Where(n => n.Length > 0);
        Console.WriteLine($"{where} ({page.GetType().Name}): type a button's name to press it: {string.Join(", ", names)}");
    }

    private static string Describe(string? id, string? text) =>
        string.IsNullOrEmpty(id) ? text ?? "" : string.IsNullOrEmpty(text) || text == id ? id : $"{id} ({text})";

    private static bool IsShown(Element element) =>
        (element is not VisualElement visual || visual.IsVisible) && (element.Parent is null || IsShown(element.Parent));

    private static IEnumerable<T> Find<T>(IVisualTreeElement element)
    {
        if (element is T found)
            yield return found;
        foreach (var child in element.GetVisualChildren())
            foreach (var match in Find<T>(child))
                yield return match;
    }
}

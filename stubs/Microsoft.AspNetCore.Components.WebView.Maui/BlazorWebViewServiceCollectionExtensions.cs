// Stand-in for AddMauiBlazorWebView of Microsoft.AspNetCore.Components.WebView.Maui: registers the
// served WebView's services (NavigationManager, IJSRuntime, ...), scoped to each BlazorWebView's page.
namespace Microsoft.Extensions.DependencyInjection;

public static class BlazorWebViewServiceCollectionExtensions
{
    public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services) => services.AddBlazorWebView();
}

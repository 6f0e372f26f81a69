// Stand-in for Telerik UI for Blazor: the service registration the app's start calls.
namespace Microsoft.Extensions.DependencyInjection;

public static class TelerikServiceCollectionExtensions
{
    /// <summary>
    /// The stand-in's components need no services: dialogs are cascaded by TelerikRootComponent.
    /// </summary>
    public static IServiceCollection AddTelerikBlazor(this IServiceCollection services) => services;
}

// Stand-in for CommunityToolkit.Maui's builder extensions. Nothing here needs a platform handler or
// a service, so both return the builder as it is.
namespace CommunityToolkit.Maui;

public static class AppBuilderExtensions
{
    public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;

    public static MauiAppBuilder UseMauiCommunityToolkitCamera(this MauiAppBuilder builder) => builder;
}

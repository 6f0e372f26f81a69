// Stand-in for Camera.MAUI's UseMauiCameraView(): there is no platform handler to register, so the
// builder is returned as it is.
namespace Camera.MAUI;

public static class AppBuilderExtensions
{
    public static MauiAppBuilder UseMauiCameraView(this MauiAppBuilder builder) => builder;
}

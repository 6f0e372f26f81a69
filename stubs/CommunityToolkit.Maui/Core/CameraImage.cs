// The camera device of the CommunityToolkit.Maui and Camera.MAUI stand-ins (compiled into both). Its
// picture is the image file named by LORRATIX_CAMERA_IMAGE; a frame is the centre of that picture at
// the zoom factor, no larger than the resolution asked for, encoded in the format asked for.
using SkiaSharp;

namespace CommunityToolkit.Maui.Core.Extensions;

internal static class CameraImage
{
    public static string? Path => Environment.GetEnvironmentVariable("LORRATIX_CAMERA_IMAGE");

    /// <summary>The picture's size, or null when the setting names no readable image.</summary>
    public static Size? Resolution()
    {
        using var codec = File.Exists(Path) ? SKCodec.Create(Path) : null;
        return codec is null ? null : new Size(codec.Info.Width, codec.Info.Height);
    }

    public static SKBitmap Frame(float zoom, Size resolution)
    {
        using var picture = SKBitmap.Decode(Path) ?? throw new IOException($"No camera image at '{Path}'.");
        var width = picture.Width / zoom;
        var height = picture.Height / zoom;
        var scale = resolution.Width > 0 && resolution.Height > 0
            ? Math.Min(1, Math.Min(resolution.Width / width, resolution.Height / height))
            : 1;
        var frame = new SKBitmap(new SKImageInfo((int)(width * scale), (int)(height * scale), SKColorType.Bgra8888));
        using var canvas = new SKCanvas(frame);
        var source = SKRect.Create((picture.Width - width) / 2, (picture.Height - height) / 2, width, height);
        canvas.DrawBitmap(picture, source, SKRect.Create(frame.Width, frame.Height));
        return frame;
    }

    public static byte[] Capture(float zoom, Size resolution, SKEncodedImageFormat format)
    {
        using var frame = Frame(zoom, resolution);
        return frame.Encode(format, 95).ToArray();
    }
}

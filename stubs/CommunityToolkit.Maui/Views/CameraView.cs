// Stand-in for CommunityToolkit.Maui.Views.CameraView (and its XAML namespace): a camera whose
// picture is the image file named by LORRATIX_CAMERA_IMAGE (see CameraImage). There is one camera
// when that file exists, none otherwise; a capture raises MediaCaptured with a JPEG of the frame.
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Core.Extensions;
using CommunityToolkit.Maui.Core.Primitives;
using SkiaSharp;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]

namespace CommunityToolkit.Maui.Views;

public class MediaCapturedEventArgs(Stream media) : EventArgs
{
    public Stream Media { get; } = media;
}

public class CameraView : View
{
    private bool _isPreviewing;
    private float _zoomFactor = 1;

    public event EventHandler<MediaCapturedEventArgs>? MediaCaptured;

    public CameraInfo? SelectedCamera { get; set; }

    public Size ImageCaptureResolution { get; set; }

    public CameraFlashMode CameraFlashMode { get; set; }

    public float ZoomFactor
    {
        get => _zoomFactor;
        set => _zoomFactor = SelectedCamera is null
            ? value
            : Math.Clamp(value, SelectedCamera.MinimumZoomFactor, SelectedCamera.MaximumZoomFactor);
    }

    public ValueTask<IReadOnlyList<CameraInfo>> GetAvailableCameras(CancellationToken token)
    {
        // The picture is cropped for zoom, so up to 4x still leaves a usable frame. A file has no flash.
        IReadOnlyList<CameraInfo> cameras = CameraImage.Resolution() is { } size
            ? [new CameraInfo($"Image camera ({System.IO.Path.GetFileName(CameraImage.Path)})", CameraPosition.Rear, 1, 4, false, [size])]
            : [];
        return ValueTask.FromResult(cameras);
    }

    public Task StartCameraPreview(CancellationToken token)
    {
        _isPreviewing = SelectedCamera is not null ? true : throw new InvalidOperationException("No camera is selected.");
        return Task.CompletedTask;
    }

    public void StopCameraPreview() => _isPreviewing = false;

    public async Task CaptureImage(CancellationToken token)
    {
        if (!_isPreviewing)
            throw new InvalidOperationException("The camera preview is not running.");
        var jpeg = await Task.Run(() => CameraImage.Capture(ZoomFactor, ImageCaptureResolution, SKEncodedImageFormat.Jpeg), token);
        MediaCaptured?.Invoke(this, new MediaCapturedEventArgs(new MemoryStream(jpeg)));
    }
}

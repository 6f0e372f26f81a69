// Stand-in for Camera.MAUI.CameraView (the 1.5 API): a camera whose picture is the image file named
// by LORRATIX_CAMERA_IMAGE (see CameraImage). The camera is listed, and CamerasLoaded raised, once
// the view is on a window, as a platform view lists its devices then; with no such file the list is
// empty. While the camera runs, barcode detection decodes its frames with the decoder set.
using System.Collections.ObjectModel;
using Camera.MAUI.ZXing;
using Camera.MAUI.ZXingHelper;
using CommunityToolkit.Maui.Core.Extensions;
using SkiaSharp;

namespace Camera.MAUI;

public class CameraView : View
{
    private bool _camerasListed;
    private Size _resolution;
    private CancellationTokenSource? _running;

    public event EventHandler? CamerasLoaded;
    public event EventHandler<BarcodeEventArgs>? BarcodeDetected;

    public ObservableCollection<CameraInfo> Cameras { get; } = [];
    public int NumCamerasDetected => Cameras.Count;
    public ObservableCollection<MicrophoneInfo> Microphones { get; } = [];
    public int NumMicrophonesDetected => Microphones.Count;
    public MicrophoneInfo? Microphone { get; set; }
    public CameraInfo? Camera { get; set; }
    public bool TorchEnabled { get; set; }

    public ZXingBarcodeDecoder? BarCodeDecoder { get; set; }
    public BarcodeDecodeOptions BarCodeOptions { get; set; } = new();
    /// <summary>Frames decoded per second while the camera runs.</summary>
    public int BarCodeDetectionFrameRate { get; set; } = 10;
    /// <summary>Kept only: frames are decoded one at a time here.</summary>
    public int BarCodeDetectionMaxThreads { get; set; } = 1;
    /// <summary>When set, a code is reported once until another code is read.</summary>
    public bool ControlBarcodeResultDuplicate { get; set; }
    public bool BarCodeDetectionEnabled { get; set; }

    protected override void OnPropertyChanged(string? propertyName = null)
    {
        base.OnPropertyChanged(propertyName);
        if (propertyName != nameof(Window) || Window is null || _camerasListed)
            return;
        _camerasListed = true;
        if (CameraImage.Resolution() is { } size)
            Cameras.Add(new CameraInfo($"Image camera ({Path.GetFileName(CameraImage.Path)})", CameraPosition.Back, false, [size]));
        CamerasLoaded?.Invoke(this, EventArgs.Empty);
    }

    public Task<CameraResult> StartCameraAsync(Size resolution = default)
    {
        if (Camera is null)
            return Task.FromResult(CameraResult.NoCameraSelected);
        _running?.Cancel();
        _running = new CancellationTokenSource();
        _resolution = resolution;
        _ = DetectBarcodesAsync(_running.Token);
        return Task.FromResult(CameraResult.Success);
    }

    public Task<CameraResult> StopCameraAsync()
    {
        _running?.Cancel();
        _running = null;
        return Task.FromResult(CameraResult.Success);
    }

    /// <summary>The current frame in the format asked for; null while the camera is not running.</summary>
    public async Task<Stream?> TakePhotoAsync(ImageFormat imageFormat = ImageFormat.JPEG)
    {
        if (_running is null)
            return null;
        var format = Enum.Parse<SKEncodedImageFormat>(imageFormat.ToString(), ignoreCase: true);
        return new MemoryStream(await Task.Run(() => CameraImage.Capture(1, _resolution, format)));
    }

    /// <summary>A picture on disk is always in focus.</summary>
    public void ForceAutoFocus()
    {
    }

    private async Task DetectBarcodesAsync(CancellationToken token)
    {
        string? last = null;
        while (!token.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(1000 / Math.Max(1, BarCodeDetectionFrameRate), token);
                if (!BarCodeDetectionEnabled || BarCodeDecoder is null)
                    continue;
                using var frame = CameraImage.Frame(1, _resolution);
                var results = BarCodeDecoder.Decode(frame, BarCodeOptions);
                if (results.Length == 0 || ControlBarcodeResultDuplicate && results[0].Text == last)
                    continue;
                last = results[0].Text;
                BarcodeDetected?.Invoke(this, new BarcodeEventArgs(results));
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
                // A frame that cannot be read (the image file gone or half written) is skipped.
            }
        }
    }
}

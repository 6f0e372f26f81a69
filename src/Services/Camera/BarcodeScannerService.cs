/*
 * Repeatedly captures still images from an attached CameraView, decodes each into BGRA pixels with
 * SkiaSharp and tries to read a QR code from it. AttachCameraView must come first: it installs
 * CaptureFrameAsync as FrameProvider, and without a provider the scan loop just keeps waiting. The
 * first non-empty QR text stops the loop and raises BarcodeDetected on the main thread. Each
 * capture shares _captureTcs, which the MediaCaptured handler, a capture failure or a three-second
 * timeout completes, whichever comes first.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Graphics;
using SkiaSharp;
using System;
using System.Threading;
using System.Threading.Tasks;
using ZXing;
using ZXing.Common;

namespace LorraTix.Services.Camera;

public class BarcodeScannerService : IBarcodeScannerService, IDisposable
{
    private readonly BarcodeReaderGeneric _reader;
    private CancellationTokenSource? _cts;
    private bool _isScanning;

    public event Action<string>? BarcodeDetected;

    private CameraView? _cameraView;
    private TaskCompletionSource<System.IO.Stream?>? _captureTcs;
    /// <summary>
    /// Detaching first drops the handler from any earlier view, so one view never completes another
    /// capture.
    /// </summary>
    public void AttachCameraView(CameraView view)
    {
        DetachCameraView();
        _cameraView = view;
        _cameraView.MediaCaptured += OnMediaCaptured;

        var resolutions = view.SelectedCamera?.SupportedResolutions;
        if (resolutions != null && resolutions.Count > 0)
        {
            // Sorts by pixel count and takes the smallest at least 1280 wide; for 640x480,
            // 1920x1080 and 1280x720 that is 1280x720. If none qualifies, the last entry of the
            // unsorted list is used.
            view.ImageCaptureResolution = resolutions
                .OrderBy(r => r.Width * r.Height)
                .FirstOrDefault(r => r.Width >= 1280, resolutions.Last());
        }
        FrameProvider = CaptureFrameAsync;
    }

    private void DetachCameraView()
    {
        if (_cameraView != null)
        {
            _cameraView.MediaCaptured -= OnMediaCaptured;
        }
        _cameraView = null;
        FrameProvider = null;
    }

    private void OnMediaCaptured(object? sender, MediaCapturedEventArgs e)
    {
        _captureTcs?.TrySetResult(e.Media);
    }

    /// <summary>
    /// Returns null on capture failure, timeout or undecodable image data, otherwise the decoded
    /// pixel bytes with their size.
    /// </summary>
    private async Task<(byte[] Bytes, int Width, int Height)?> CaptureFrameAsync()
    {
        if (_cameraView == null)
            return null;

        // A fresh source per capture, so a late MediaCaptured event only completes the current
        // one.
        _captureTcs = new TaskCompletionSource<System.IO.Stream?>();

        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
                await _cameraView.CaptureImage(CancellationToken.None);
            }
            catch
            {
                // Completing with null here lets the caller return at once instead of waiting for
                // the timeout.
                _captureTcs.TrySetResult(null);
            }
        });

        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        // TrySetResult makes a timeout after a real capture harmless, since only the first result
        // counts.
        await using var reg = timeoutCts.Token.Register(() => _captureTcs.TrySetResult(null));

        System.IO.Stream? mediaStream;
        try
        {
            mediaStream = await _captureTcs.Task;
        }
        catch (Exception ex)
        {
            return null;
        }

        if (mediaStream == null)
            return null;

        // Disposes the captured stream once decoding finishes.
        using var capturedStream = mediaStream;
        using var bitmap = SKBitmap.Decode(mediaStream);
        if (bitmap is null)
            return null;

        return (bitmap.Bytes, bitmap.Width, bitmap.Height);
    }

    private Func<Task<(byte[] Bytes, int Width, int Height)?>>? FrameProvider { get; set; }
    

    public BarcodeScannerService()
    {
        _reader = new BarcodeReaderGeneric
        {
            AutoRotate = true,
            Options = new DecodingOptions
            {
                PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.QR_CODE },
                TryHarder = true,
                TryInverted = true,
            }
        };
    }
    /// <summary>
    /// Calls while a scan is already running are ignored.
    /// </summary>
    public void StartScanning()
    {
        if (_isScanning)
            return;

        _isScanning = true;
        _cts = new CancellationTokenSource();
        // The loop runs without being awaited; it ends on cancellation or on the first decoded
        // code.
        _ = ScanLoopAsync(_cts.Token);
    }

    private async Task ScanLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _isScanning)
        {
            try
            {
                // small delay/fps limit
                await Task.Delay(500, ct);

                // Get raw frame
                if (FrameProvider == null)
                    continue;

                var frame = await FrameProvider();
                if (frame == null)
                    continue;

                var (bytes, width, height) = frame.Value;

                // wrap bytes into LuminanceSource
                var src = new RGBLuminanceSource(bytes, width, height, RGBLuminanceSource.BitmapFormat.BGRA32); // We're using BGRA32 as this is the way SkiaSharp decodes the image and there are a lot of possible faults otherwhise.

                var result = _reader.Decode(src);

                var qrCode = result?.Text;
                if (qrCode != null && qrCode.Length > 0)
                {
                    // Clearing the flag lets a later StartScanning begin a new loop.
                    _isScanning = false;
                    MainThread.BeginInvokeOnMainThread(() => BarcodeDetected?.Invoke(qrCode));
                    break;
                }
            }
            catch (OperationCanceledException)
            {
                // Raised by Task.Delay when StopScanning cancels the token.
                break;
            }
            catch
            {
                // swallow per‐frame decode errors
            }
        }
    }
    public void StopScanning()
    {
        _isScanning = false;
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }
    public void Dispose()
    {
        StopScanning();
        DetachCameraView();
        GC.SuppressFinalize(this);
    }
}

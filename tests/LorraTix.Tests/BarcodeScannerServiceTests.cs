/*
 * Checks end to end that the barcode scanner, given a started toolkit camera view, raises
 * BarcodeDetected with the text of a QR code. The test writes a QR code as a PNG in the temp
 * directory and points LORRATIX_CAMERA_IMAGE at that file before the camera view is made. It then
 * selects the first camera, starts the preview, attaches the view and starts scanning, and waits
 * at most ten seconds for the first detected code.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using CommunityToolkit.Maui.Views;
using LorraTix.Services.Camera;
using SkiaSharp;
using ZXing;
using ZXing.Common;

namespace LorraTix.Tests;

public class BarcodeScannerServiceTests
{
    [Fact]
    public async Task Scanner_ReadsTheQrCodeThatTheToolkitCameraCaptures()
    {
        // The scanner captures on the main thread; on plain net10.0 the host makes the calling thread it.
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [(Func<bool>)(() => true), (Action<Action>)(action => action())]);
        Environment.SetEnvironmentVariable("LORRATIX_CAMERA_IMAGE", WriteQrImage("https://example.invalid/workpacks/42"));

        var camera = new CameraView();
        camera.SelectedCamera = (await camera.GetAvailableCameras(CancellationToken.None))[0];
        await camera.StartCameraPreview(CancellationToken.None);
        using var scanner = new BarcodeScannerService();
        var detected = new TaskCompletionSource<string>();
        // TrySetResult ignores any detection after the first, where SetResult would throw once the
        // task already has its result.
        scanner.BarcodeDetected += code => detected.TrySetResult(code);
        scanner.AttachCameraView(camera);
        scanner.StartScanning();

        Assert.Equal("https://example.invalid/workpacks/42", await detected.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    private static string WriteQrImage(string text)
    {
        var pixels = new BarcodeWriterPixelData
        {
            Format = BarcodeFormat.QR_CODE,
            Options = new EncodingOptions { Width = 300, Height = 300, Margin = 2 }
        }.Write(text);
        using var bitmap = new SKBitmap(new SKImageInfo(pixels.Width, pixels.Height, SKColorType.Bgra8888));
        // The copy relies on pixels.Pixels holding four bytes per pixel in the same row layout as
        // the Bgra8888 bitmap, so its length fills the bitmap's buffer exactly.
        Marshal.Copy(pixels.Pixels, 0, bitmap.GetPixels(), pixels.Pixels.Length);
        var path = Path.Combine(Path.GetTempPath(), $"lorratix-qr-{Guid.NewGuid()}.png");
        using var file = File.Create(path);
        bitmap.Encode(SKEncodedImageFormat.Png, 100).SaveTo(file);
        return path;
    }
}

/*
 * Gets a scanned QR code string. It makes sure camera permission is granted, pushes a barcode
 * reader page on the main thread, waits for the page's first scan, then pops the page and returns
 * the code. On Windows 10 or older the legacy page is created directly; otherwise the reader page
 * is resolved from the service provider.
 */
using LorraTix.Helpers;
using LorraTix.Legacy;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;

namespace LorraTix.Services.Navigation;

public class QrCodeScannerService(IServiceProvider services)
{
    public async Task<string?> ScanAsync()
    {
        // request permission to use camera.
        if (!await CheckAndRequestCameraPermissionAsync())
            return null;

        // Turns the page's OnQrCodeScanned event into an awaitable task. TrySetResult keeps only
        // the first code if the event fires more than once.
        var tcs = new TaskCompletionSource<string>();

        // Open the Camera page.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            if (WindowsVersionHelper.IsWindows10OrOlder)
            {
                var cameraPage = new LegacyCameraBarcodeReaderPage();
                cameraPage.OnQrCodeScanned += qrCode => tcs.TrySetResult(qrCode);

                // Push the barcode reader page.
                await Application.Current!.MainPage!.Navigation.PushAsync(cameraPage);
            }
            else
            {
                var cameraPage = services.GetRequiredService<CameraBarcodeReaderPage>();
                cameraPage.OnQrCodeScanned += qrCode => tcs.TrySetResult(qrCode);

                // Push the barcode reader page.
                await Application.Current!.MainPage!.Navigation.PushAsync(cameraPage);
            }
        });

        // lets await some results.
        var result = await tcs.Task;
        // close the camera page.
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            await Application.Current!.MainPage!.Navigation.PopAsync();
        });
        return result;
    }

    private static async Task<bool> CheckAndRequestCameraPermissionAsync()
    {
        // The user is asked only when the permission isn't already granted. Any status other than
        // Granted after the request returns false.
        var currentStatus = await Permissions.CheckStatusAsync<Permissions.Camera>();
        if (currentStatus != PermissionStatus.Granted)
        {
            currentStatus = await Permissions.RequestAsync<Permissions.Camera>();
        }
        return currentStatus == PermissionStatus.Granted;
    }
}

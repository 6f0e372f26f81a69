using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;

namespace LorraTix;

public partial class CameraPage : ContentPage, IDisposable
{
    public void Dispose()
    {
        // Setting the flag first makes a repeat call return before it touches the already disposed
        // token source and lifecycle.
        if (_isDisposed)
            return;
        _isDisposed = true;

        try
        {
            _resizeCts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // CTS was disposed before we could cancel – safe to ignore.
        }

        // Errors are swallowed so the rest of the cleanup still runs.
        try
        {
            _volumeShutterService.Stop();
        }
        catch { }
        _volumeShutterService.ShutterPressed -= OnVolumeShutterPressed;
        try
        {
            _torchService.SetTorch(false);
        }
        catch { }

        // This is queued on the UI thread and not awaited, so Dispose returns before the camera
        // stops and failures can only go to Sentry.
        Dispatcher?.Dispatch(async () =>
        {
            try
            {
                await _lifecycle.StopAsync(CameraView);
            }
            catch (Exception ex)
            {
                Sentry.SentrySdk.CaptureException(ex);
            }
        });

        // Unsubscribe window events
        if (_windowEventsRegistered && Window != null)
        {
            Window.Deactivated  -= OnWindowDeactivated;
            Window.Activated    -= OnWindowActivated;
            Window.Destroying   -= OnWindowDeactivated;
        }

        DeviceDisplay.MainDisplayInfoChanged -= OnDisplayInfoChanged;
        _vm.PropertyChanged -= OnViewModelPropertyChanged;

        _lifecycle.Dispose();
        _resizeCts.Dispose();
    }
}

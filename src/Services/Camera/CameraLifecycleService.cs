using CommunityToolkit.Maui.Views;

namespace LorraTix.Services.Camera;

/// <summary>
/// Starts and stops a camera preview one operation at a time, as the legacy camera page does. A
/// start does nothing while the preview runs or before a camera is selected; a stop always leaves
/// the preview marked stopped, even when stopping throws.
/// </summary>
public class CameraLifecycleService : IDisposable
{
    private readonly SemaphoreSlim _operation = new(1, 1);
    private readonly CancellationTokenSource _disposed = new();

    public bool IsActive { get; private set; }

    public async Task StartAsync(CameraView cameraView)
    {
        await _operation.WaitAsync(_disposed.Token);
        try
        {
            if (IsActive || cameraView.SelectedCamera == null)
                return;
            await cameraView.StartCameraPreview(_disposed.Token);
            IsActive = true;
        }
        finally
        {
            _operation.Release();
        }
    }

    public async Task StopAsync(CameraView cameraView)
    {
        await _operation.WaitAsync();
        try
        {
            cameraView.StopCameraPreview();
        }
        finally
        {
            IsActive = false;
            _operation.Release();
        }
    }

    /// <summary>
    /// Cancels starts that have not begun. A stop queued by the page's Dispose still runs.
    /// </summary>
    public void Dispose() => _disposed.Cancel();
}

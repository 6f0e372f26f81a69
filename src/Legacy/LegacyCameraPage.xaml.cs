using Camera.MAUI;
using CommunityToolkit.Maui.Core.Extensions;
using CommunityToolkit.Mvvm.Messaging;
using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Messages;
using LorraTix.Services.Navigation;
using LorraTix.Services.IO;
using Microsoft.EntityFrameworkCore;
using Sentry;
using SkiaSharp;
using ImageFormat = Camera.MAUI.ImageFormat;

namespace LorraTix.Legacy;

public partial class LegacyCameraPage : ContentPage, IDisposable
{
    private readonly IWindowsManagementService _windowsManagementService;
    private readonly IPathService _pathService;
    private readonly InspectionContext _db;
    private CameraInfo? _currentCamera;
    private Checksheet? _checksheet;
    private bool _windowEventsRegistered;
    private bool _isDisposed;
    private volatile bool _isCameraActive;

    /// <summary>
    /// Maps the display rotation to the angle used both for the preview and for rotating saved
    /// photos. Rotation90 and Rotation270 map to opposite signs, and any unknown value falls back
    /// to 0.
    /// </summary>
    private int RotationDegree =>
        DeviceDisplay.MainDisplayInfo.Rotation switch
        {
            DisplayRotation.Rotation0 => 0,
            DisplayRotation.Rotation90 => -90,
            DisplayRotation.Rotation180 => 180,
            DisplayRotation.Rotation270 => 90,
            _ => 0
        };

    private bool _isFirstRun = true;
    private System.Threading.CancellationTokenSource _resizeCancellationTokenSource = new();
    /// <summary>
    /// OnAppearing waits on this before starting the camera. CameraView_CamerasLoaded completes it
    /// on every path, including when no camera is found, so startup never waits forever. It uses
    /// TrySetResult, so a repeated CamerasLoaded event does not throw.
    /// </summary>
    private readonly TaskCompletionSource<bool> _camerasLoadedTcs = new();
    /// <summary>
    /// Allows one start/stop sequence at a time across Close, window
    /// Activated/Deactivated/Destroying, OnDisappearing and the debounced resize restart.
    /// </summary>
    private readonly SemaphoreSlim _cameraOperationSemaphore = new(1, 1);

    public LegacyCameraPage(IWindowsManagementService windowsManagementService, IPathService pathService, InspectionContext db)
    {
        _windowsManagementService = windowsManagementService;
        _pathService = pathService;
        _db = db;
        InitializeComponent();
        DeviceDisplay.MainDisplayInfoChanged += RotateCameraView_OnMainDisplayInfoChanged;
        Appearing += OnAppearing;
    }

    public void AttachChecksheet(Checksheet checksheet)
    {
        _checksheet = checksheet;
        Title = checksheet.DisplayedTagNo;
    }

    private void RegisterWindowEvents()
    {
        if (_windowEventsRegistered || Window == null)
        {
            return;
        }

        Window.Deactivated += OnWindowDeactivated;
        Window.Activated += OnWindowActivated;
        Window.Destroying += OnWindowDeactivated;

        _windowEventsRegistered = true;
    }

    /// <summary>
    /// Always leaves _isCameraActive false, even if stopping throws, so a later
    /// SafeStartCameraAsync is not blocked.
    /// </summary>
    private async Task SafeStopCameraAsync()
    {
        if (CameraView == null)
        {
            _isCameraActive = false;
            return;
        }

        try
        {
            // The torch is switched off before stopping, with a 50 ms pause after the change.
            if (CameraView.TorchEnabled)
            {
                CameraView.TorchEnabled = false;
                await Task.Delay(50);
            }

            // The result of this capture is discarded and any failure is swallowed, so
            // StopCameraAsync still runs.
            try
            {
                await CameraView.TakePhotoAsync(ImageFormat.JPEG);
            }
            catch
            {
            }

            await CameraView.StopCameraAsync();
        }
        catch (AccessViolationException ex)
        {
            SentrySdk.CaptureException(ex);
        }
        catch (Exception ex)
        {
            SentrySdk.CaptureException(ex);
        }
        finally
        {
            _isCameraActive = false;
        }
    }

    private async Task SafeStartCameraAsync()
    {
        // No-op while already active, after Dispose, or before a camera is selected.
        if (_isCameraActive || _isDisposed || CameraView?.Camera == null)
        {
            return;
        }

        // Set before the await so a second caller returns at the guard instead of starting twice.
        // It is reset on failure so a later call can retry.
        _isCameraActive = true;

        try
        {
            await CameraView.StartCameraAsync(SelectFhdResolution(_currentCamera));
            // Rotation is applied again after every start because the display may have turned
            // while the camera was stopped.
            CameraView.Rotation = RotationDegree;
        }
        catch (Exception ex)
        {
            _isCameraActive = false;
            SentrySdk.CaptureMessage("Error starting camera: " + ex.Message, SentryLevel.Warning);
        }
    }

    private async void OnAppearing(object? sender, EventArgs e)
    {
        // Does nothing while Window is null and sets its flag only on success, so a later
        // Appearing tries again.
        RegisterWindowEvents();

        Dispatcher.Dispatch(() =>
        {
            var window = Window;
            if (window != null)
            {
                MaximizeWindow(window);
                BringToForeground(window);
            }
        });

        try
        {
            // Wait for cameras to load first, then start camera with delay
            await _camerasLoadedTcs.Task;
            await Task.Delay(500); // Give time for display rotation
            await SafeStartCameraAsync();
        }
        catch (Exception ex)
        {
            SentrySdk.CaptureMessage("Error during camera startup on appearing: " + ex.Message, SentryLevel.Warning);
        }
    }

    /// <summary>
    /// Only acts when the platform view is a WinUI window; otherwise the window keeps its current
    /// presenter.
    /// </summary>
    private static void MaximizeWindow(Window window)
    {
#if WINDOWS
        if (window.Handler?.PlatformView is not Microsoft.UI.Xaml.Window windowPlatform)
        {
            return;
        }

        var nativeWindow = WinRT.Interop.WindowNative.GetWindowHandle(windowPlatform);
        var winuiAppWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(
            Microsoft.UI.Win32Interop.GetWindowIdFromWindow(nativeWindow)
        );

        winuiAppWindow.SetPresenter(Microsoft.UI.Windowing.AppWindowPresenterKind.FullScreen);
#endif
    }

    private static void BringToForeground(Window window)
    {
#if WINDOWS
        if (window.Handler?.PlatformView is not Microsoft.UI.Xaml.Window windowPlatform)
        {
            return;
        }

        windowPlatform.Activate();
#endif
    }

    private void CameraView_CamerasLoaded(object sender, EventArgs e)
    {
        // Zero detected cameras is treated as camera access being blocked in Windows Settings.
        if (CameraView.NumCamerasDetected <= 0)
        {
            ShowPermissionDeniedOverlay(PermissionStatus.Denied, true);
            _camerasLoadedTcs.TrySetResult(true);
            return;
        }

        // Prefers a back-facing camera and falls back to the first one found.
        CameraView.Camera = _currentCamera = CameraView.Cameras.FirstOrDefault(camera => camera.Position == CameraPosition.Back, CameraView.Cameras[0]);
        CameraChanged(_currentCamera);

        // The torch button is shown only for cameras that report a flash unit.
        TorchButton.IsVisible = _currentCamera.HasFlashUnit;
        _camerasLoadedTcs.TrySetResult(true);
    }

    private async void SwitchCamera_OnClicked(object sender, EventArgs e)
    {
        if (CameraView.Cameras == null || CameraView.Cameras.Count == 0)
        {
            return;
        }

        TorchButton.IsVisible = false;

        // Stop camera before switching
        await SafeStopCameraAsync();

        // Cycles through the cameras and wraps. With 3 cameras, index 2 becomes 3, which wraps to
        // 0. If the current camera is not in the list, IndexOf gives -1, so the first camera is
        // chosen.
        var newCameraIndex = CameraView.Cameras.IndexOf(_currentCamera!) + 1;
        if (newCameraIndex >= CameraView.Cameras.Count)
        {
            newCameraIndex = 0;
        }

        CameraView.Camera = _currentCamera = CameraView.Cameras[newCameraIndex];
        CameraChanged(_currentCamera);

        // Restart camera with new camera
        await SafeStartCameraAsync();

        TorchButton.IsVisible = _currentCamera.HasFlashUnit;
    }

    /// <summary>
    /// Picks the smallest resolution at least 1600 wide. For 1280x720, 1920x1080 and 3840x2160 it
    /// returns 1920x1080. If none is wide enough, it returns the last entry in list order. An empty
    /// list yields a default (0x0) Size.
    /// </summary>
    private static Size SelectFhdResolution(CameraInfo camera)
    {
        if (camera.AvailableResolutions.Count == 0)
            return default;

        return camera.AvailableResolutions
            .OrderBy(res => res.Width * res.Height)
            .FirstOrDefault(res => res.Width >= 1600, camera.AvailableResolutions.Last());
    }

    private async void TakePhoto_OnClicked(object sender, EventArgs e)
    {
        if (!_isCameraActive || CameraView?.Camera == null)
        {
            return;
        }

        // Both capture buttons stay disabled until the capture finishes, so one tap cannot overlap
        // another.
        TakePhotoButtonLong.IsEnabled = false;
        TakePhotoButton.IsEnabled = false;

        // Show capture indicator
        CaptureIndicator.BackgroundColor = Colors.White;
        CaptureIndicator.Opacity = 1;

        try
        {
            var imageStream = await CameraView.TakePhotoAsync(ImageFormat.JPEG);

            // A null stream means nothing is saved or recorded. The indicator turns red and then
            // fades in the finally block.
            if (imageStream == null)
            {
                CaptureIndicator.BackgroundColor = Colors.Red;
                return;
            }

            await AddPhotoToChecksheet(imageStream);
            // Listeners are notified only after both the file and the database row have been
            // written.
            WeakReferenceMessenger.Default.Send(new PhotoTakenMessage(this._checksheet!));
        }
        catch (Exception ex)
        {
            Console.WriteLine($@"Error taking photo: {ex.Message}");
            CaptureIndicator.BackgroundColor = Colors.Red;
        }
        finally
        {
            TakePhotoButton.IsEnabled = true;
            TakePhotoButtonLong.IsEnabled = true;
            // Buttons are re-enabled before the fade, so the user can capture again during the
            // 1-second fade.
            await CaptureIndicator.FadeTo(0, 1000);
        }
    }

    /// <summary>
    /// Requires AttachChecksheet to have been called. The file is written before the row is added,
    /// so a failed save leaves no database record.
    /// </summary>
    private async Task AddPhotoToChecksheet(Stream stream)
    {
        var photoId = Guid.NewGuid();
        var photo = new ChecksheetPhoto
        {
            Id = photoId,
            ChecksheetId = _checksheet!.Id,
            WorkpackId = _checksheet!.WorkpackId,
            Filename = $"{_checksheet.DossierId}_{photoId}.jpg",
            TakenDt = DateTime.Now
        };
        await SavePhotoAsync(photo, stream);

        _db.Add(photo);
        await _db.SaveChangesAsync();
        // Detached so the long-lived context does not keep tracking every photo taken in this
        // window.
        _db.Entry(photo).State = EntityState.Detached;
    }

    private async Task SavePhotoAsync(Photo photo, Stream stream)
    {
        using var memoryStream = new MemoryStream();
        // Buffered and rewound so that SKBitmap.Decode reads the JPEG from its first byte.
        await stream.CopyToAsync(memoryStream);
        memoryStream.Position = 0;

        await using var fileStream = new FileStream(_pathService.GetPhotoPath(photo.WorkpackId, photo), FileMode.OpenOrCreate);
        using var originalImage = SKBitmap.Decode(memoryStream);
        // Uses the display rotation at save time, which matches the preview rotation applied on
        // display changes.
        using var rotatedImage = RotateImage(originalImage, RotationDegree);
        using var encoded = rotatedImage.Encode(SKEncodedImageFormat.Jpeg, 100);
        encoded.SaveTo(fileStream);
    }

    /// <summary>
    /// Returns a new SKImage; the caller owns and disposes it.
    /// </summary>
    private SKImage RotateImage(SKBitmap originalImage, int degrees)
    {
        var rotatedRect = SKRect.Create(originalImage.Width, originalImage.Height);
        var matrix = SKMatrix.CreateRotationDegrees(degrees, originalImage.Width / 2f, originalImage.Height / 2f);
        rotatedRect = matrix.MapRect(rotatedRect);

        using var surface = SKSurface.Create(new SKImageInfo((int)rotatedRect.Width, (int)rotatedRect.Height));
        var canvas = surface.Canvas;

        canvas.Translate(-rotatedRect.Left, -rotatedRect.Top);
        canvas.Concat(matrix);
        canvas.DrawBitmap(originalImage, 0, 0);
        canvas.Flush();

        return surface.Snapshot();
    }

    private void CameraChanged(CameraInfo camera)
    {
        CameraNameLabel.Text = camera.Name;

        UpdateCameraRotationForPlatform();
    }

    private void UpdateCameraRotationForPlatform()
    {
    }

    private void ToggleTorch_OnClicked(object sender, EventArgs e)
    {
        // Ignored for cameras without a flash unit.
        if (CameraView.Camera.HasFlashUnit)
        {
            CameraView.TorchEnabled = !CameraView.TorchEnabled;
        }
    }

    private void RotateCameraView_OnMainDisplayInfoChanged(object? sender, DisplayInfoChangedEventArgs e)
    {
        if (CameraView == null) return;

        try
        {
            // Failures are only written to the console; the preview keeps its previous rotation.
            CameraView.Rotation = RotationDegree;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error rotating camera view: {ex}");
        }
    }

    private async void CloseCamera_OnClicked(object sender, EventArgs e)
    {
        bool acquired = false;
        try
        {
            await _cameraOperationSemaphore.WaitAsync();
            acquired = true;
            await SafeStopCameraAsync();
        }
        catch (System.ObjectDisposedException)
        {
            await SafeStopCameraAsync();
        }
        finally
        {
            // The lock is released only if this handler took it; a disposed semaphore makes
            // Release throw, and that is ignored.
            if (acquired)
            {
                try
                {
                    _cameraOperationSemaphore.Release();
                }
                catch (System.ObjectDisposedException)
                {
                }
            }
        }

        // Runs whether or not stopping succeeded, so the window always closes.
        _windowsManagementService.CloseCamera();
    }

    /// <summary>
    /// Also handles Window.Destroying. The camera stops whenever the window loses focus or is
    /// destroyed, and restarts on Activated.
    /// </summary>
    private async void OnWindowDeactivated(object? sender, EventArgs e)
    {
        bool acquired = false;
        try
        {
            await _cameraOperationSemaphore.WaitAsync();
            acquired = true;
            await SafeStopCameraAsync();
        }
        catch (System.ObjectDisposedException)
        {
            await SafeStopCameraAsync();
        }
        finally
        {
            if (acquired)
            {
                try
                {
                    _cameraOperationSemaphore.Release();
                }
                catch (System.ObjectDisposedException)
                {
                }
            }
        }
    }

    private async void OnWindowActivated(object? sender, EventArgs e)
    {
        bool acquired = false;
        try
        {
            await _cameraOperationSemaphore.WaitAsync();
            acquired = true;
            await SafeStartCameraAsync();
        }
        catch (System.ObjectDisposedException)
        {
        }
        finally
        {
            if (acquired)
            {
                try
                {
                    _cameraOperationSemaphore.Release();
                }
                catch (System.ObjectDisposedException)
                {
                }
            }
        }
    }

    /// <summary>
    /// The handler is disconnected only after the stop completes, so the native camera is not torn
    /// down while it is still running.
    /// </summary>
    protected override async void OnDisappearing()
    {
        base.OnDisappearing();

        bool acquired = false;
        try
        {
            await _cameraOperationSemaphore.WaitAsync();
            acquired = true;

            // Stop camera and wait for it to finish before navigation
            await SafeStopCameraAsync();

            // Now disconnect handler after camera is stopped
            try
            {
                CameraView?.Handler?.DisconnectHandler();
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
            }
        }
        catch (System.ObjectDisposedException)
        {
            await SafeStopCameraAsync();
        }
        catch (Exception ex)
        {
            SentrySdk.CaptureException(ex);
        }
        finally
        {
            if (acquired)
            {
                try
                {
                    _cameraOperationSemaphore.Release();
                }
                catch (System.ObjectDisposedException)
                {
                }
            }
        }
    }

    protected override async void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);

        // Skip if we're disposing
        if (_isDisposed)
        {
            return;
        }

        // Skip initial size allocation during page load
        if (_isFirstRun)
        {
            _isFirstRun = false;
            return;
        }

        // Skip if camera is not ready
        if (CameraView?.Camera == null)
        {
            return;
        }

        bool acquired = false;

        // Handle size changes gracefully with debouncing
        try
        {
            // Cancel any previous resize operation
            _resizeCancellationTokenSource?.Cancel();
            _resizeCancellationTokenSource?.Dispose();
            _resizeCancellationTokenSource = new System.Threading.CancellationTokenSource();

            var cancelToken = _resizeCancellationTokenSource.Token;

            // Wait for resize to complete before restarting camera
            await Task.Delay(500, cancelToken);

            if (cancelToken.IsCancellationRequested)
            {
                return; // Resize was cancelled
            }

            // Wait for any ongoing camera operations to complete with timeout
            if (!await _cameraOperationSemaphore.WaitAsync(TimeSpan.FromSeconds(5), cancelToken))
            {
                return; // Timeout or cancelled
            }

            acquired = true;

            await SafeStopCameraAsync();

            // Small delay to ensure stop is complete
            await Task.Delay(100);

            await SafeStartCameraAsync();
        }
        catch (OperationCanceledException)
        {
            // Resize operation was cancelled, ignore
        }
        catch (Exception ex)
        {
            SentrySdk.CaptureMessage("Camera resize issue: " + ex.Message, SentryLevel.Warning);
        }
        finally
        {
            try
            {
                if (acquired)
                {
                    _cameraOperationSemaphore.Release();
                }
            }
            catch (System.ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>
    /// Disables capture while the overlay is shown. HidePermissionDeniedOverlay re-enables it.
    /// </summary>
    private void ShowPermissionDeniedOverlay(PermissionStatus status, bool isWindowsAccessDenied = false)
    {
        PermissionDeniedOverlay.IsVisible = true;
        TakePhotoButton.IsEnabled = false;
        TakePhotoButtonLong.IsEnabled = false;

        if (isWindowsAccessDenied)
        {
            PermissionDeniedTitle.Text = "Camera Access Denied";
            PermissionDeniedMessage.Text = "Camera access is disabled in Windows Settings. Please enable camera access for this app to take photos.";
            RetryPermissionButton.IsVisible = true;
            RetryPermissionButton.Text = "Retry";
            OpenSettingsButton.IsVisible = true;
            OpenSettingsButton.Text = "Open Camera Settings";
        }
        else if (status == PermissionStatus.Denied)
        {
            PermissionDeniedTitle.Text = "Camera Permission Required";
            PermissionDeniedMessage.Text = "Camera access was denied. You can try again or open Settings to grant permission manually.";
            RetryPermissionButton.IsVisible = true;
            OpenSettingsButton.IsVisible = true;
        }
        else if (status == PermissionStatus.Restricted)
        {
            PermissionDeniedTitle.Text = "Camera Access Restricted";
            PermissionDeniedMessage.Text = "Camera access is restricted on this device. Please contact your device administrator.";
            RetryPermissionButton.IsVisible = false;
            OpenSettingsButton.IsVisible = true;
        }
        else
        {
            PermissionDeniedTitle.Text = "Camera Permission Required";
            PermissionDeniedMessage.Text = "This app needs camera access to take photos. Please grant camera permission to continue.";
            RetryPermissionButton.IsVisible = true;
            OpenSettingsButton.IsVisible = true;
        }
    }

    private void HidePermissionDeniedOverlay()
    {
        PermissionDeniedOverlay.IsVisible = false;
        TakePhotoButton.IsEnabled = true;
        TakePhotoButtonLong.IsEnabled = true;
    }

    private async void OpenSettings_OnClicked(object sender, EventArgs e)
    {
        try
        {
#if WINDOWS
            await Windows.System.Launcher.LaunchUriAsync(new Uri("ms-settings:privacy-webcam"));
#endif
        }
        catch (Exception ex)
        {
            SentrySdk.CaptureException(ex);
            // Used if the Windows camera privacy page cannot be launched.
            AppInfo.ShowSettingsUI();
        }
    }

    private async void RetryPermission_OnClicked(object sender, EventArgs e)
    {
        HidePermissionDeniedOverlay();

        // Try to restart the camera after permission change
        try
        {
            // With no camera list, retrying in place cannot help, so the overlay asks the user to
            // reopen the window instead.
            if (CameraView.Cameras != null && CameraView.Cameras.Count > 0)
            {
                await SafeStartCameraAsync();
            }
            else
            {
                // Permission likely changed, show message to restart camera page
                PermissionDeniedOverlay.IsVisible = true;
                PermissionDeniedTitle.Text = "Restart Required";
                PermissionDeniedMessage.Text = "After enabling camera access in Windows Settings, you may need to close and reopen this camera window for the changes to take effect.";
                RetryPermissionButton.IsVisible = false;
                OpenSettingsButton.IsVisible = true;
            }
        }
        catch (Exception ex)
        {
            SentrySdk.CaptureMessage("Error during camera retry: " + ex.Message, SentryLevel.Warning);
        }
    }

    public void Dispose()
    {
        // Idempotent. _isDisposed is set first so SafeStartCameraAsync and OnSizeAllocated return
        // early from now on.
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;

        // Cancel any ongoing operations quickly
        try
        {
            _resizeCancellationTokenSource.Cancel();
        }
        catch (System.ObjectDisposedException)
        {
        }

        // Dispatch stop and disconnect to UI thread for better cleanup
        try
        {
            // The dispatched stop usually runs after this method returns and the semaphore below
            // is disposed. That is why the camera handlers catch ObjectDisposedException.
            Dispatcher?.Dispatch(async () =>
            {
                await SafeStopCameraAsync();

                // Clear the handler to break the reference cycle
                try
                {
                    CameraView?.Handler?.DisconnectHandler();
                }
                catch (Exception ex)
                {
                    SentrySdk.CaptureException(ex);
                }
            });
        }
        catch (Exception ex)
        {
            SentrySdk.CaptureException(ex);
        }

        if (_windowEventsRegistered && Window != null)
        {
            Window.Deactivated -= OnWindowDeactivated;
            Window.Activated -= OnWindowActivated;
            Window.Destroying -= OnWindowDeactivated;
        }

        DeviceDisplay.MainDisplayInfoChanged -= RotateCameraView_OnMainDisplayInfoChanged;
        Appearing -= OnAppearing;

        _cameraOperationSemaphore?.Dispose();
        _resizeCancellationTokenSource?.Dispose();
    }
}

/*
 * Runs the camera page for one checksheet. The constructor wires view-model, volume-key and
 * display events. OnAppearing subscribes once to the window's focus events and starts the camera,
 * while OnDisappearing, window deactivation and Dispose stop it. AttachChecksheet must be called
 * before capturing, because CapturePhotoAsync does nothing while no checksheet is set. Taps and
 * volume-key presses both lead to CapturePhotoAsync. View-model property changes flow one way into
 * CameraView, the torch and the exposure service, while selecting a camera feeds its capabilities
 * back into the view model.
 */
using System.ComponentModel;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Core.Primitives;
using CommunityToolkit.Mvvm.Messaging;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Messages;
using LorraTix.Services.Camera;
using LorraTix.Services.Navigation;
using LorraTix.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;

namespace LorraTix;

/// <summary>
/// Takes photos for a checksheet with the toolkit camera (the Windows 11 counterpart of
/// LegacyCameraPage). Each photo is stored as the legacy page stores it, then PhotoTakenMessage is
/// sent.
/// </summary>
public partial class CameraPage : ContentPage, IDisposable
{
    private readonly CameraPageViewModel _vm;
    private readonly CameraLifecycleService _lifecycle;
    private readonly CameraPermissionService _permissionService;
    private readonly PhotoCaptureService _photoCaptureService;
    private readonly ITorchService _torchService;
    private readonly IExposureService _exposureService;
    private readonly IVolumeShutterService _volumeShutterService;
    private readonly IWindowsManagementService _windowsManagementService;
    /// <summary>
    /// Cancelled in Dispose so that a pending delayed preview restart in OnDisplayInfoChanged ends
    /// with OperationCanceledException instead of touching a disposed page.
    /// </summary>
    private readonly CancellationTokenSource _resizeCts = new();
    /// <summary>
    /// Empty until StartCameraAsync lists the devices; the switch button does nothing with fewer
    /// than two entries.
    /// </summary>
    private IReadOnlyList<CameraInfo> _cameras = [];
    private Checksheet? _checksheet;
    /// <summary>
    /// Set only by Dispose; StartCameraAsync checks it so a late appearance or retry cannot restart
    /// a torn-down page.
    /// </summary>
    private bool _isDisposed;
    /// <summary>
    /// Lets OnAppearing run repeatedly without adding the window handlers twice, and tells Dispose
    /// whether there is anything to remove.
    /// </summary>
    private bool _windowEventsRegistered;

    public CameraPage(CameraPageViewModel vm, CameraLifecycleService lifecycle, CameraPermissionService permissionService,
        PhotoCaptureService photoCaptureService, ITorchService torchService, IExposureService exposureService,
        IVolumeShutterService volumeShutterService, IWindowsManagementService windowsManagementService)
    {
        _vm = vm;
        _lifecycle = lifecycle;
        _permissionService = permissionService;
        _photoCaptureService = photoCaptureService;
        _torchService = torchService;
        _exposureService = exposureService;
        _volumeShutterService = volumeShutterService;
        _windowsManagementService = windowsManagementService;
        InitializeComponent();
        RootGrid.BindingContext = _vm;
        // Each zoom preset item is built by ZoomPresetTemplate, which is given this page.
        BindableLayout.SetItemTemplate(ZoomStrip, new DataTemplate(() => new ZoomPresetTemplate(this).LoadDataTemplate()));

        _volumeShutterService.ShutterPressed += OnVolumeShutterPressed;
        DeviceDisplay.MainDisplayInfoChanged += OnDisplayInfoChanged;
        // Settings changed in the view model reach the camera only through
        // OnViewModelPropertyChanged.
        _vm.PropertyChanged += OnViewModelPropertyChanged;
    }

    public void AttachChecksheet(Checksheet checksheet)
    {
        _checksheet = checksheet;
        // The same tag number is used for the page title and the view model's heading.
        Title = checksheet.DisplayedTagNo;
        _vm.ChecksheetTitle = checksheet.DisplayedTagNo;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Window can still be null at this point, in which case registration is simply tried again
        // on the next appearance.
        RegisterWindowEvents();
        await StartCameraAsync();
    }

    protected override async void OnDisappearing()
    {
        base.OnDisappearing();
        // The volume key is disarmed before the preview stops, so key presses stop leading to
        // capture attempts.
        _volumeShutterService.Stop();
        await StopCameraAsync();
    }

    private void RegisterWindowEvents()
    {
        // Returns early when already subscribed or when the page has no window yet.
        if (_windowEventsRegistered || Window == null)
            return;

        Window.Deactivated += OnWindowDeactivated;
        Window.Activated += OnWindowActivated;
        Window.Destroying += OnWindowDeactivated;
        _windowEventsRegistered = true;
    }

    /// <summary>
    /// Asks for the permission, selects the rear camera (else the first) and starts the preview.
    /// No camera at all is shown as camera access blocked in Windows Settings, as on the legacy page.
    /// </summary>
    private async Task StartCameraAsync()
    {
        // Once the page is disposed, no path may start the camera again.
        if (_isDisposed)
            return;

        _vm.IsLoading = true;
        try
        {
            var status = await _permissionService.CheckAndRequestAsync();
            if (status != PermissionStatus.Granted)
            {
                _vm.ShowPermissionDenied(status);
                return;
            }

            // Not tied to _resizeCts, so Dispose cannot cancel this lookup.
            _cameras = await CameraView.GetAvailableCameras(CancellationToken.None);
            if (_cameras.Count == 0)
            {
                _vm.ShowPermissionDenied(PermissionStatus.Denied, isWindowsNoCamera: true);
                return;
            }

            _vm.HidePermissionDenied();
            // An existing selection is kept, so a retry or a restart after switching keeps the
            // chosen camera instead of returning to the rear one.
            if (CameraView.SelectedCamera == null)
                SelectCamera(_cameras.FirstOrDefault(camera => camera.Position == CameraPosition.Rear) ?? _cameras[0]);
            await _lifecycle.StartAsync(CameraView);
            _vm.IsCameraActive = _lifecycle.IsActive;
            // The volume key is armed only after the preview has started successfully.
            _volumeShutterService.Start();
        }
        catch (Exception ex)
        {
            Sentry.SentrySdk.CaptureException(ex);
            // Any unexpected failure is shown as an unknown permission state, which brings up the
            // same retry and settings options as a denial.
            _vm.ShowPermissionDenied(PermissionStatus.Unknown);
        }
        finally
        {
            _vm.IsLoading = false;
        }
    }

    private async Task StopCameraAsync()
    {
        try
        {
            await _lifecycle.StopAsync(CameraView);
        }
        catch (Exception ex)
        {
            Sentry.SentrySdk.CaptureException(ex);
        }
        // Cleared even when stopping threw, so the UI never shows a stopped camera as active.
        _vm.IsCameraActive = false;
    }

    private void SelectCamera(CameraInfo camera)
    {
        CameraView.SelectedCamera = camera;
        _vm.UpdateCameraCapabilities(camera);
        // Capabilities are refreshed here, so every path that changes the camera also updates the
        // zoom and exposure controls.
        _vm.UpdateExposureCapabilities(_exposureService.MinExposure, _exposureService.MaxExposure,
            _exposureService.ExposureStep, _exposureService.IsSupported);
        _vm.ShowCameraNameToast(camera.Name);
    }

    private async void OnSwitchCameraClicked(object? sender, EventArgs e)
    {
        if (_cameras.Count < 2 || _vm.IsSwitchingCamera)
            return;

        _vm.IsSwitchingCamera = true;
        await StopCameraAsync();
        // Cycles through the cameras and wraps, as on the legacy page.
        var index = _cameras.ToList().IndexOf(CameraView.SelectedCamera!) + 1;
        // Example with three cameras: if index 2 is selected, 2 + 1 = 3 and 3 % 3 = 0 selects the
        // first camera; if the selection is not found, IndexOf gives -1 and the switch also lands
        // on index 0.
        SelectCamera(_cameras[index % _cameras.Count]);
        await StartCameraAsync();
        // Clearing the flag lets the next switch proceed; StartCameraAsync and StopCameraAsync
        // catch their own exceptions, so this line is reached after both.
        _vm.IsSwitchingCamera = false;
    }

    private async void OnCaptureClicked(object? sender, EventArgs e) => await CapturePhotoAsync();

    /// <summary>
    /// The capture is queued on the page's dispatcher, so it and the view-model updates run there
    /// no matter where the service raised the event.
    /// </summary>
    private void OnVolumeShutterPressed() => Dispatcher.Dispatch(async () => await CapturePhotoAsync());

    /// <summary>
    /// One capture at a time. Listeners are told only after both the file and the database row
    /// have been written.
    /// </summary>
    private async Task CapturePhotoAsync()
    {
        // The IsCapturing flag stops a tap and a volume press from overlapping, and nothing is
        // captured without a running preview and an attached checksheet.
        if (_vm.IsCapturing || !_lifecycle.IsActive || _checksheet == null)
            return;

        _vm.IsCapturing = true;
        try
        {
            _vm.SetLastPhoto(await _photoCaptureService.CaptureAsync(CameraView, _checksheet));
            // Reached only when CaptureAsync returned without throwing, so a failed capture sends
            // no message.
            WeakReferenceMessenger.Default.Send(new PhotoTakenMessage(_checksheet));
        }
        catch (Exception ex)
        {
            Sentry.SentrySdk.CaptureException(ex);
            // The exception message is shown to the user as well as reported.
            await Toast.Make($"Photo error: {ex.Message}").Show();
        }
        finally
        {
            _vm.IsCapturing = false;
        }
    }

    private async void OnCloseClicked(object? sender, EventArgs e)
    {
        // The window closes whether or not stopping succeeded.
        await StopCameraAsync();
        _windowsManagementService.CloseCamera();
    }

    private async void OnRetryPermissionClicked(object? sender, EventArgs e) => await StartCameraAsync();

    private void OnOpenSettingsClicked(object? sender, EventArgs e)
    {
        try
        {
            AppInfo.ShowSettingsUI();
        }
        catch (Exception ex)
        {
            Sentry.SentrySdk.CaptureException(ex);
        }
    }

    /// <summary>
    /// Also handles Window.Destroying: the camera stops whenever the window loses focus or is
    /// destroyed, and restarts on Activated.
    /// </summary>
    private async void OnWindowDeactivated(object? sender, EventArgs e) => await StopCameraAsync();

    private async void OnWindowActivated(object? sender, EventArgs e)
    {
        try
        {
            // Restarts the preview without re-checking the permission or the camera list; those
            // checks happen only in StartCameraAsync.
            await _lifecycle.StartAsync(CameraView);
            _vm.IsCameraActive = _lifecycle.IsActive;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Sentry.SentrySdk.CaptureException(ex);
        }
        catch (OperationCanceledException)
        {
            // The page was disposed meanwhile.
        }
    }

    /// <summary>
    /// Follows the orientation and, once the layout has settled, restarts a running preview, as the
    /// legacy page does after a resize.
    /// </summary>
    private async void OnDisplayInfoChanged(object? sender, DisplayInfoChangedEventArgs e)
    {
        // Orientation is updated immediately, before the delay, so the layout can follow at once.
        _vm.IsLandscape = e.DisplayInfo.Width > e.DisplayInfo.Height;
        try
        {
            // Each display change waits 500 ms on its own, so several quick changes each run their
            // own restart.
            await Task.Delay(500, _resizeCts.Token);
            // A preview that was stopped, for example by deactivation, stays stopped.
            if (!_lifecycle.IsActive)
                return;
            await StopCameraAsync();
            await _lifecycle.StartAsync(CameraView);
            _vm.IsCameraActive = _lifecycle.IsActive;
        }
        catch (OperationCanceledException)
        {
            // The page was disposed meanwhile.
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Property names not listed here are ignored.
        switch (e.PropertyName)
        {
            case nameof(CameraPageViewModel.ZoomFactor):
                CameraView.ZoomFactor = _vm.ZoomFactor;
                break;
            case nameof(CameraPageViewModel.FlashMode):
                CameraView.CameraFlashMode = _vm.FlashMode;
                break;
            case nameof(CameraPageViewModel.IsTorchOn):
                _torchService.SetTorch(_vm.IsTorchOn);
                break;
            case nameof(CameraPageViewModel.ExposureCompensation):
                _exposureService.SetExposureCompensation(_vm.ExposureCompensation);
                break;
        }
    }

    public void Dispose()
    {
        if (_isDisposed)
            return;
        // Set first, so a second Dispose call returns early and StartCameraAsync refuses to run
        // from here on.
        _isDisposed = true;

        try
        {
            _resizeCts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // CTS was disposed before we could cancel – safe to ignore.
        }

        try
        {
            _volumeShutterService.Stop();
        }
        catch { }
        _volumeShutterService.ShutterPressed -= OnVolumeShutterPressed;
        try
        {
            // The torch is switched off directly, not through the view model, so
            // OnViewModelPropertyChanged is not involved.
            _torchService.SetTorch(false);
        }
        catch { }

        // Stopping is queued on the dispatcher rather than awaited, so Dispose returns before it
        // runs; if Dispatcher is null, no stop is queued.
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
        // After this, view-model changes no longer reach the camera or the services.
        _vm.PropertyChanged -= OnViewModelPropertyChanged;

        // The lifecycle service and the token source are disposed last, after every event path
        // that could use them has been removed.
        _lifecycle.Dispose();
        _resizeCts.Dispose();
    }
}

/*
 * Runs a camera preview with a barcode scanner service and reports one outcome through
 * OnQrCodeScanned: the scanned text, or null when the page is closed without a result. On
 * appearing it picks a camera (rear preferred), starts the preview, waits, then attaches and
 * starts the scanner. The shared _resultSent flag is checked by the detection handler, the close
 * button and OnDisappearing, so a detection and a null report are not both raised. The page also
 * offers a camera picker, pinch zoom clamped to the current camera's limits, and a tap-to-focus
 * indicator animation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using LorraTix.Services.Camera;
using Size = Microsoft.Maui.Graphics.Size;


namespace LorraTix;

public partial class CameraBarcodeReaderPage : ContentPage
{
    private readonly IBarcodeScannerService _barcodeScanner;

    // Camera list and current index
    private IReadOnlyList<CameraInfo> _cameras;
    private int _cameraIndex;

    // Result tracking
    private bool _resultSent = false;

    // Zoom tracking
    private float _zoomFactor = 1f;
    /// <summary>
    /// Filled from the selected camera; pinch and camera switches clamp _zoomFactor into this
    /// range. Until a camera is selected both are 1, so zoom stays at 1.
    /// </summary>
    private float _minZoom = 1f;
    private float _maxZoom = 1f;

    // Focus indicator
    private CancellationTokenSource _focusCts;

    // Callback for QR code scanned
    public event Action<string> OnQrCodeScanned;

    public CameraBarcodeReaderPage(IBarcodeScannerService barcodeScanner)
    {
        _barcodeScanner = barcodeScanner;
        InitializeComponent();

        _barcodeScanner.BarcodeDetected += OnBarcodeFound;

        SizeQrTargetFrame();
    }

    /// <summary>
    /// Pixel size divided by density gives device-independent units. For example, a 1080x2400
    /// display at density 2.75 gives 1080 / 2.75 * 0.65 ≈ 255, which lies inside 240–640, so the
    /// frame is about 255 units square.
    /// </summary>
    private void SizeQrTargetFrame()
    {
        var display = DeviceDisplay.MainDisplayInfo;
        double dp = Math.Clamp(
            Math.Min(display.Width, display.Height) / display.Density * 0.65,
            240,
            640);
        QrTargetFrame.WidthRequest = dp;
        QrTargetFrame.HeightRequest = dp;
    }

    private void OnBarcodeFound(string code)
    {
        if (_resultSent) return;
        _resultSent = true;
        // Scanning stops before the event is raised, so subscribers see no further detections
        // while they handle this one.
        _barcodeScanner.StopScanning();
        OnQrCodeScanned?.Invoke(code);

    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await InitializeCameraAsync();
    }

    protected override void OnDisappearing()
    {
        _barcodeScanner.StopScanning();
        _barcodeScanner.BarcodeDetected -= OnBarcodeFound;

        // Failures while stopping the preview are ignored so teardown and the null report still
        // run.
        try { CameraView.StopCameraPreview(); } catch { }

        // If closed without scanning, fire null
        if (!_resultSent)
            OnQrCodeScanned?.Invoke(null);

        base.OnDisappearing();
    }

    private async Task InitializeCameraAsync()
    {
        try
        {
            _cameras = await CameraView.GetAvailableCameras(CancellationToken.None);
        }
        catch
        {
            _cameras = Array.Empty<CameraInfo>();
        }

        // Also reached when listing cameras threw, because the catch substitutes an empty array.
        if (_cameras.Count == 0)
        {
            InstructionLabel.Text = "No camera available";
            LoadingOverlay.IsVisible = false;
            return;
        }

        // Prefer back camera
        var selected = _cameras.FirstOrDefault(c => c.Position == CommunityToolkit.Maui.Core.Primitives.CameraPosition.Rear)
                       ?? _cameras[0];
        // IndexOf returns -1 if the item is not found, so the next line falls back to index 0.
        _cameraIndex = _cameras.ToList().IndexOf(selected);
        if (_cameraIndex < 0) _cameraIndex = 0;

        CameraView.SelectedCamera = selected;
        _minZoom = selected.MinimumZoomFactor;
        _maxZoom = selected.MaximumZoomFactor;

        try
        {
            // The preview starts after a 300 ms wait, and the scanner is attached only after a
            // further 500 ms.
            await Task.Delay(300);
            await CameraView.StartCameraPreview(CancellationToken.None);
            await Task.Delay(500);

            _barcodeScanner.AttachCameraView(CameraView);
            _barcodeScanner.StartScanning();

            LoadingOverlay.IsVisible = false;
            InstructionLabel.Text = "Point your camera at a QR code";
        }
        catch (Exception ex)
        {
            InstructionLabel.Text = "Camera init failed: " + ex.Message;
            LoadingOverlay.IsVisible = false;
        }
    }

    /// <summary>
    /// Setting _resultSent here means the later OnDisappearing does not raise a second null.
    /// </summary>
    private async void CloseScanner_OnClicked(object sender, EventArgs e)
    {
        _barcodeScanner.StopScanning();
        try { CameraView.StopCameraPreview(); } catch { }
        if (!_resultSent)
        {
            _resultSent = true;
            OnQrCodeScanned?.Invoke(null);
        }
        
    }

    private void SwitchCameraButton_Clicked(object sender, EventArgs e)
    {
        // With fewer than two cameras there is nothing to switch to, so the picker never opens.
        if (_cameras == null || _cameras.Count < 2) return;

        // Toggle the picker popup
        if (CameraPickerPopup.IsVisible)
        {
            CameraPickerPopup.IsVisible = false;
            return;
        }

        // Build the list
        CameraPickerStack.Children.Clear();
        for (int i = 0; i < _cameras.Count; i++)
        {
            var cam = _cameras[i];
            // The for loop reuses one variable i across iterations, so each button's handler
            // captures its own copy here.
            int index = i;
            bool isSelected = i == _cameraIndex;

            var btn = new Button
            {
                Text = cam.Name,
                TextColor = isSelected ? Colors.Yellow : Colors.White,
                FontSize = 14,
                BackgroundColor = Colors.Transparent,
                HorizontalOptions = LayoutOptions.Fill,
                Padding = new Microsoft.Maui.Thickness(12, 8),
            };
            btn.Clicked += async (_, _) =>
            {
                CameraPickerPopup.IsVisible = false;
                if (index == _cameraIndex) return;  // already on it
                await SelectCameraAtIndexAsync(index);
            };
            CameraPickerStack.Children.Add(btn);
        }

        CameraPickerPopup.IsVisible = true;
    }

    /// <summary>
    /// Repeats the start-up sequence for another camera and resets zoom to 1 within that camera's
    /// limits. For example, a camera with minimum 2 and maximum 10 starts at 2.
    /// </summary>
    private async Task SelectCameraAtIndexAsync(int index)
    {
        if (_cameras == null) return;

        _barcodeScanner.StopScanning();
        CameraView.StopCameraPreview();

        _cameraIndex = index;
        var selected = _cameras[_cameraIndex];

        CameraView.SelectedCamera = selected;
        _minZoom = selected.MinimumZoomFactor;
        _maxZoom = selected.MaximumZoomFactor;
        _zoomFactor = Math.Clamp(1f, _minZoom, _maxZoom);
        CameraView.ZoomFactor = _zoomFactor;

        await Task.Delay(300);
        await CameraView.StartCameraPreview(CancellationToken.None);
        await Task.Delay(500);
        _barcodeScanner.AttachCameraView(CameraView);
        _barcodeScanner.StartScanning();
    }

    private void OnPinchUpdated(object sender, PinchGestureUpdatedEventArgs e)
    {
        if (e.Status != GestureStatus.Running) return;
        // Each update's Scale is relative to the previous update, so multiplying accumulates. For
        // example, 2.0 * 1.1 gives 2.2, which is then clamped.
        _zoomFactor = Math.Clamp(_zoomFactor * (float)e.Scale, _minZoom, _maxZoom);
        CameraView.ZoomFactor = _zoomFactor;
    }

    private async void OnPreviewTapped(object sender, TappedEventArgs e)
{
    var point = e.GetPosition(GestureOverlay);
    if (point == null) return;

    // Cancel any in-progress animation
    _focusCts?.Cancel();
    _focusCts = new CancellationTokenSource();
    var ct = _focusCts.Token;
    double elemSize = FocusIndicator.WidthRequest; // 70
    FocusIndicator.TranslationX = point.Value.X - (elemSize / 2);
    FocusIndicator.TranslationY = point.Value.Y - (elemSize / 2);

    // Reset to visible state immediately
    FocusIndicator.Opacity = 1;
    FocusIndicator.Scale = 1.4;

    try
    {
        // Scale down + fade out
        await FocusIndicator.ScaleTo(1.0, 200, Easing.CubicOut);
        // ScaleTo takes no token, so cancellation by a newer tap is checked after it finishes.
        if (ct.IsCancellationRequested) return;
        // When a newer tap cancels the token, this delay throws TaskCanceledException, which the
        // catch below swallows.
        await Task.Delay(800, ct);
        if (ct.IsCancellationRequested) return;
        await FocusIndicator.FadeTo(0, 300);
    }
    catch (TaskCanceledException) { }
}
}

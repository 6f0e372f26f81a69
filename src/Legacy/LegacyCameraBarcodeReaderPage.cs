/*
 * Shows a camera preview and decodes QR codes from it, passing each non-empty text to
 * OnQrCodeScanned subscribers. The constructor wires the camera view's events and configures the
 * ZXing decoder. CamerasLoaded picks a camera and completes a task source; OnAppearing awaits that
 * task before starting the camera at its largest resolution. The switch button stops the camera,
 * moves to the next camera in a cycle and restarts it. When the page disappears, the camera stops
 * and subscribers receive null.
 */
using System;
using System.Linq;
using Camera.MAUI;
using Camera.MAUI.ZXing;
using Camera.MAUI.ZXingHelper;

namespace LorraTix.Legacy;
/// <summary>Camera barcode scanner component for Seldetec.</summary>
// x:Name is correctly set by XAML. It cannot be null when set from NameScope.
#pragma warning disable CS8618

public partial class LegacyCameraBarcodeReaderPage : ContentPage
{
    /// <summary>
    /// Position in CameraView.Cameras of the active camera; it starts at 0 and wraps in
    /// SwitchCameraButton_Clicked.
    /// </summary>
    int _cameraIndex;
    /// <summary>
    /// Completed only when CamerasLoaded finds at least one camera; until then OnAppearing waits
    /// and the camera is not started.
    /// </summary>
    readonly TaskCompletionSource<bool> _camerasLoadedTcs;

    /// <summary>
    /// Receives decoded text, or null once the page disappears.
    /// </summary>
    public event Action<string> OnQrCodeScanned;

    public LegacyCameraBarcodeReaderPage()
    {
        InitializeComponent();
        _camerasLoadedTcs = new TaskCompletionSource<bool>();
        CameraView.CamerasLoaded += CameraView_CamerasLoaded;
        CameraView.BarcodeDetected += CameraView_BarcodeDetected;
        EnableBarcodeDecoder();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Ensure Camera procedure is ready before beginning.
        await _camerasLoadedTcs.Task;

        await StartCameraAsync();
    }

    protected override async void OnDisappearing()
    {
        await CameraView.StopCameraAsync();
        // Null tells subscribers that the page has closed.
        OnQrCodeScanned?.Invoke(null);

        base.OnDisappearing();
    }

    void OnFocusButtonClicked(object sender, EventArgs e)
    {
        CameraView.ForceAutoFocus();
    }

    /// <summary>
    ///  Support for Barcode readers and scanners
    /// </summary>
    void EnableBarcodeDecoder()
    {
        CameraView.BarCodeDecoder = new ZXingBarcodeDecoder();
        CameraView.BarCodeOptions = new Camera.MAUI.BarcodeDecodeOptions
        {
            AutoRotate = true,
            PossibleFormats = { BarcodeFormat.QR_CODE },
            ReadMultipleCodes = false,
            TryHarder = true,
            TryInverted = true
        };
        CameraView.BarCodeDetectionFrameRate = 10;
        CameraView.BarCodeDetectionMaxThreads = 5;
        CameraView.ControlBarcodeResultDuplicate = true;

        // Turn barcode detection on
        CameraView.BarCodeDetectionEnabled = true;
    }

    void CameraView_BarcodeDetected(object sender, BarcodeEventArgs e)
    {
        // Only the first result is read, which matches ReadMultipleCodes being false.
        string barcodeResult = e.Result[0].Text;

        if (!string.IsNullOrEmpty(barcodeResult))
        {
            OnQrCodeScanned?.Invoke(barcodeResult);
        }
    }

    void CameraView_CamerasLoaded(object sender, EventArgs e)
    {
        if (CameraView.NumCamerasDetected > 0)
        {
            if (CameraView.NumMicrophonesDetected > 0)
            {
                CameraView.Microphone = CameraView.Microphones.First();
            }

            // On first load _cameraIndex is 0, so the first listed camera is chosen.
            CameraView.Camera = CameraView.Cameras[_cameraIndex];
            CameraNameDisplay.Text = CameraView.Camera.Name;

            // Signal that the initialization process is done - Scan procedure can begin.
            _camerasLoadedTcs.TrySetResult(true);
        }
    }




    async void SwitchCameraButton_Clicked(object sender, EventArgs e)
    {
        await CameraView.StopCameraAsync();

        // Cycles through the cameras: with two cameras, index 1 becomes 2, which is not below the
        // count of 2, so it resets to 0.
        if (++_cameraIndex >= CameraView.Cameras.Count)
        {
            _cameraIndex = 0;
        }

        CameraView.Camera = CameraView.Cameras[_cameraIndex];
        CameraNameDisplay.Text = CameraView.Camera.Name;

        await StartCameraAsync();
    }

    async Task StartCameraAsync()
    {
        // Sorting by pixel area puts the largest last; for example, 640x480 (307,200) comes before
        // 1920x1080 (2,073,600). LastOrDefault yields a default size if the list is empty.
        var availableResolutions = CameraView.Camera.AvailableResolutions.OrderBy(size => size.Width * size.Height).ToArray();
        var openingResolution = availableResolutions.LastOrDefault();

        await Task.Delay(500);

        await CameraView.StartCameraAsync(openingResolution);
    }
}

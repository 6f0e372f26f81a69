using CommunityToolkit.Maui.Views;

namespace LorraTix.Services.Camera;

/// <summary>
/// Reads QR codes from the frames of an attached camera view. BarcodeDetected is raised once per
/// StartScanning, with the first code read.
/// </summary>
public interface IBarcodeScannerService
{
    event Action<string> BarcodeDetected;

    void AttachCameraView(CameraView view);

    void StartScanning();

    void StopScanning();
}

using Camera.MAUI;
using CommunityToolkit.Maui.Alerts;

namespace LorraTix
{
    public partial class CameraPage : ContentPage, IDisposable
    {
        static bool IsResponsiveRotation
        {
            get
            {
#if ANDROID
                return Preferences.Default.Get("android_responsive_rotation", false);
#elif IOS
				    return Preferences.Default.Get("ios_responsive_rotation", false);
#else
                return false;
#endif
            }
        }

        bool isScanning;
        public string lastScanned;
        private bool autoOpenUrl = false;

        public CameraPage()
        {
            InitializeComponent();

            cameraView.CamerasLoaded += OnCamerasLoaded;
            btnScan.Pressed += btnScan_Pressed;
            cameraView.BarCodeOptions = new Camera.MAUI.ZXingHelper.BarcodeDecodeOptions
            {
                PossibleFormats = { ZXing.BarcodeFormat.QR_CODE },
                AutoRotate = IsResponsiveRotation == true ? false : true,
                ReadMultipleCodes = true
            };
        }

        private void OnCamerasLoaded(object sender, EventArgs e)
        {
            if (cameraView.NumCamerasDetected == 1)
            {
                cameraView.Camera = cameraView.Cameras.First();
            }
        }

        /// <summary>
        /// Handles barcodes detected by the camera, opening the contained URL when scanning.
        /// </summary>
        private void CameraBarcodeReaderView_BarcodesDetected(object sender, Camera.MAUI.ZXingHelper.BarcodeEventArgs args)
        {
            var first = args.Result?.FirstOrDefault();
            if (first is null)
                return;

            lastScanned = first.Text;

            // Ensure UI updates occur on the main thread
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    if (isScanning && !IsPopupDisplayed())
                    {
                        var url = RegisterPage.GetURL(first.Text);
                        if (!string.IsNullOrEmpty(url))
                        {
                            StopScanning();
                            seldetecWebView.SetSource(url);
                        }
                        else
                        {
                            StopScanning();
                            lblScanResult.Text = "ERROR No URL found in barcode.";
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Avoid crashing the camera callback
                    System.Diagnostics.Debug.WriteLine($"Barcode handling failed: {ex}");
                    try { Toast.Make($"Barcode error: {ex.Message}").Show(); } catch { }
                    StopScanning();
                }
            });
        }

        /// <summary>
        /// Handles starting and stopping of scanning based on the text of the sender
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnScan_Pressed(object sender, EventArgs e)
        {
            if (btnScan.Text == "Scan")
            {
                StartScanning();
                btnScan.Text = "Stop";
                lblScanResult.Text = string.Empty;
            }
            else
            {
                btnScan.Text = "Scan";
                isScanning = false; // Ensure scanning stops
                autoOpenUrl = false; // Reset manual open state
                lblScanResult.Text = "NOT SCANNING";
                StopScanning();   // Make sure your scanning logic also stops
            }
        }

        private async void StartScanning()
        {
            isScanning = true;
            autoOpenUrl = true; // Reset for new scan
            lblScanResult.Text = "SCANNING...";

            try
            {
                var status = await Permissions.RequestAsync<Permissions.Camera>();
                if (status == PermissionStatus.Granted)
                {
                    // Ensure the camera is properly released before starting
                    await cameraView.StopCameraAsync();
                    await cameraView.StartCameraAsync(cameraView.Camera.AvailableResolutions[0]);
                }
                else
                {
                    if (DeviceInfo.Platform == DevicePlatform.Unknown)
                        return;

                    var isConfirmed = await DisplayAlert("You can Always Enable This Later!",
                        $"{Constants.AppName} requires internet for scanning.",
                        "Open Settings", "Close");
                    if (isConfirmed)
                    {
                        AppInfo.ShowSettingsUI();
                    }
                }
            }
            catch (Exception ex)
            {
                // Handle any exceptions that occur during camera initialization
                System.Diagnostics.Debug.WriteLine($"Error starting camera: {ex.Message}");
            }
        }

        private async void StopScanning()
        {
            try
            {
                await cameraView.StopCameraAsync();
            }
            catch
            {
                // camera may already be stopped
            }

            isScanning = false;
            btnScan.Text = "Scan";
            autoOpenUrl = false; // Reset for next scan
        }

        /// <summary>
        /// Opens the last scanned URL in the web view with confirmation
        /// </summary>
        private async void OnOpenLastScannedUrl(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(lastScanned))
            {
                await DisplayAlert("No Scan", "No barcode has been scanned yet.", "OK");
                return;
            }

            var currentUrl = RegisterPage.GetURL(lastScanned);
            if (string.IsNullOrEmpty(currentUrl))
            {
                await DisplayAlert("Error", "Unable to open URL. The scanned barcode does not contain a valid URL.", "OK");
                return;
            }

            var confirmed = await DisplayAlert(
                "Open URL",
                $"Open this URL in your browser?\n\n{currentUrl}",
                "Open",
                "Cancel");

            if (confirmed)
            {
                try
                {
                    seldetecWebView.SetSource(currentUrl);
                    await DisplayAlert("Success", "URL opened in browser.", "OK");
                }
                catch (Exception ex)
                {
                    await DisplayAlert("Error", $"Failed to open URL: {ex.Message}", "OK");
                }
            }
        }
    }
}

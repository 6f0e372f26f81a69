/*
 * Holds the bindable state for a camera page: zoom range and quick-zoom pills, a flash/torch
 * cycle, exposure compensation, the last captured photo and its full-screen review, a
 * permission-denied overlay, a timed camera-name toast and orientation. Host code pushes device
 * facts in through UpdateCameraCapabilities, UpdateExposureCapabilities, SetLastPhoto,
 * ShowPermissionDenied and ShowCameraNameToast, while relay commands change state on user taps.
 * Generated change hooks re-raise the computed properties (ExposureLabel, the flash indicator
 * trio, IsPortrait) and recompute ActiveZoomPill. UpdateCameraCapabilities sets the zoom range
 * first, then rebuilds presets, then sets ZoomFactor, so the pill is chosen against the new preset
 * list.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Core.Primitives;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorraTix.Constants;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace LorraTix.ViewModels;

public partial class CameraPageViewModel : ObservableObject
{
    // ===== Zoom =====
    [ObservableProperty]
    private float _zoomFactor = 1f;

    /// <summary>
    /// Min and max both start at 1, so before UpdateCameraCapabilities runs every preset clamp
    /// yields 1.
    /// </summary>
    [ObservableProperty]
    private float _minZoomFactor = 1f;

    [ObservableProperty]
    private float _maxZoomFactor = 1f;

    // ===== Flash / Torch Mode =====
    [ObservableProperty]
    private CameraFlashMode _flashMode;           // Off / On / Auto

    [ObservableProperty]
    private bool _isFlashSupported;

    [ObservableProperty]
    private bool _isTorchOn;                      // Torch on/off (true Torch Mode)

    /// <summary>
    /// While torch mode is on, FlashMode is kept Off, and the flash indicator properties check this
    /// flag before FlashMode.
    /// </summary>
    [ObservableProperty]
    private bool _isTorchMode;

    // ===== UI State =====
    [ObservableProperty]
    private bool _isCameraActive;

    [ObservableProperty]
    private bool _isCapturing;

    [ObservableProperty]
    private bool _isSwitchingCamera;

    // Loading overlay
    [ObservableProperty]
    private bool _isLoading = true;

    [ObservableProperty]
    private string _loadingMessage = "Preparing camera…";

    public bool IsPortrait => !IsLandscape;

    // ===== Commands =====
    [RelayCommand]
    private void CycleFlashMode()
    {
        // A tap during torch mode ends it and returns to Off, closing the cycle Off, Auto, On,
        // Torch, Off.
        if (IsTorchMode)
        {
            IsTorchMode = false;
            IsTorchOn = false;
            FlashMode = CameraFlashMode.Off;
            return;
        }

        switch (FlashMode)
        {
            case CameraFlashMode.Off:
                FlashMode = CameraFlashMode.Auto;
                break;
            case CameraFlashMode.Auto:
                FlashMode = CameraFlashMode.On;
                break;
            case CameraFlashMode.On:
                // Without flash support the torch step is skipped, so the cycle is Off, Auto, On,
                // Off.
                if (IsFlashSupported)
                {
                    IsTorchMode = true;
                    IsTorchOn = true;
                    FlashMode = CameraFlashMode.Off;
                }
                else
                {
                    FlashMode = CameraFlashMode.Off;
                }
                break;
            default:
                FlashMode = CameraFlashMode.Off;
                break;
        }
    }

    /// <summary>
    /// The icon, label and color depend on both FlashMode and IsTorchMode, so a change to either
    /// re-raises all three; IsTorchOn changes do not.
    /// </summary>
    partial void OnFlashModeChanged(CameraFlashMode value) => NotifyFlashProperties();
    partial void OnIsTorchModeChanged(bool value) => NotifyFlashProperties();

    // ===== Camera / Doc UI State =====
    [ObservableProperty]
    private string _checksheetTitle = "Photo";

    // ===== Exposure =====
    [ObservableProperty]
    private float _exposureCompensation;          // Current EV compensation value

    [ObservableProperty]
    private float _minExposure;

    [ObservableProperty]
    private float _maxExposure;

    [ObservableProperty]
    private float _exposureStep = 0.5f;           // Step size for snapping

    [ObservableProperty]
    private bool _isExposureSupported;

    [ObservableProperty]
    private bool _showExposureSlider;             // Toggle the popup slider panel

    [RelayCommand]
    private void ToggleExposureSlider()
    {
        ShowExposureSlider = !ShowExposureSlider;
    }

    [RelayCommand]
    private void ResetExposure()
    {
        ExposureCompensation = 0f;
    }

    // Display label: "+0.5", "-1.0", or "EV" when compensation is 0
    public string ExposureLabel => ExposureCompensation switch
    {
        > 0f => $"+{ExposureCompensation:F1}",
        < 0f => $"{ExposureCompensation:F1}",
        _ => "EV"
    };

    /// <summary>
    /// ExposureLabel is computed, so it must be raised by hand; 1.5 shows "+1.5", -1 shows "-1.0",
    /// and 0.04 shows "+0.0" because only exactly 0 shows "EV".
    /// </summary>
    partial void OnExposureCompensationChanged(float value)
    {
        OnPropertyChanged(nameof(ExposureLabel));
    }

    // ===== Zoom Presets (quick levels) =====
    public ObservableCollection<ZoomPreset> AvailableZoomPresets { get; } = new();

    [ObservableProperty]
    private string _activeZoomPill = "1x";

    [RelayCommand]
    private void SetZoomPreset(string preset)
    {
        // Presets are matched by label text; an unknown label leaves the zoom unchanged.
        var target = AvailableZoomPresets.FirstOrDefault(p => p.Label == preset);
        if (target is null)
            return;

        // Math.Clamp throws if MinZoomFactor exceeds MaxZoomFactor; setting ZoomFactor runs
        // OnZoomFactorChanged, which moves the active pill.
        ZoomFactor = Math.Clamp(target.Value, MinZoomFactor, MaxZoomFactor);
    }

    partial void OnZoomFactorChanged(float value)
    {
        // The generated setter skips equal values, so assigning the current zoom again does not
        // recompute the pill.
        UpdateActiveZoomPill(value);
    }

    // ===== Thumbnail → Full-Screen Review =====
    [ObservableProperty]
    private int _photoCount;                       // Always increments

    [ObservableProperty]
    private ImageSource _lastPhotoThumbnail;       // Updates on every capture

    [ObservableProperty]
    private bool _showPhotoReview;                 // Open/close the review overlay

    [ObservableProperty]
    private ImageSource _reviewPhotoSource;        // The photo being reviewed

    [ObservableProperty]
    private string _lastPhotoPath;                 // Store full file path for review

    [RelayCommand]
    private void OpenPhotoReview()
    {
        // Nothing has been captured yet, so there is nothing to open.
        if (LastPhotoPath is null)
            return;

        // The review image is built from the stored path each time rather than reusing the
        // thumbnail source.
        ReviewPhotoSource = ImageSource.FromFile(LastPhotoPath);
        ShowPhotoReview = true;
    }

    [RelayCommand]
    private void ClosePhotoReview()
    {
        ShowPhotoReview = false;
        ReviewPhotoSource = null;
    }

    public void UpdateCameraCapabilities(CommunityToolkit.Maui.Core.CameraInfo camera)
    {
        // A null camera leaves all existing state as it was.
        if (camera is null)
            return;

        // The range must be set before BuildZoomPresets, which filters against it, and before the
        // final clamp.
        MinZoomFactor = camera.MinimumZoomFactor;
        MaxZoomFactor = camera.MaximumZoomFactor;

        IsFlashSupported = camera.IsFlashSupported;
        // Every camera change exits torch mode and resets flash to Off, whatever it was before.
        IsTorchMode = false;
        IsTorchOn = false;
        FlashMode = CameraFlashMode.Off;

        // Reset exposure
        ExposureCompensation = 0f;
        ShowExposureSlider = false;

        BuildZoomPresets();
        // For a range of 2 to 10 this sets zoom to 2; for 0.5 to 5 it sets 1.
        ZoomFactor = Math.Clamp(1f, MinZoomFactor, MaxZoomFactor);
    }

    private void BuildZoomPresets()
    {
        // Cleared first so repeated camera switches do not accumulate pills.
        AvailableZoomPresets.Clear();

        var candidates = new[]
        {
            ("0.5x", 0.5f),
            ("1x",   1f),
            ("2x",   2f),
            ("5x",   5f)
        };

        foreach (var (label, value) in candidates)
        {
            // A range of 1 to 10 keeps 1x, 2x and 5x; a range of 0.5 to 2 keeps 0.5x, 1x and 2x.
            if (value >= MinZoomFactor && value <= MaxZoomFactor)
            {
                AvailableZoomPresets.Add(new ZoomPreset(label, value));
            }
        }

        // When no candidate fits, e.g. a range of 1.2 to 1.8, a single "1x" pill is added whose
        // value is clamped to 1.2.
        if (AvailableZoomPresets.Count == 0)
        {
            AvailableZoomPresets.Add(new ZoomPreset("1x", Math.Clamp(1f, MinZoomFactor, MaxZoomFactor)));
        }
    }

    // ===== Permission Denied State =====
    [ObservableProperty]
    private bool _isPermissionDenied;

    [ObservableProperty]
    private string _permissionTitle = "Camera Permission Required";

    [ObservableProperty]
    private string _permissionMessage = "This app needs camera access to take photos.";

    [ObservableProperty]
    private bool _showRetryButton = true;

    [ObservableProperty]
    private bool _showOpenSettingsButton = true;

    public void ShowPermissionDenied(
        Microsoft.Maui.ApplicationModel.PermissionStatus status,
        bool isWindowsNoCamera = false)
    {
        IsPermissionDenied = true;

        // The Windows flag takes priority over the status argument.
        if (isWindowsNoCamera)
        {
            PermissionTitle = "Camera Access Denied";
            PermissionMessage = "Camera access is disabled in Windows Settings. Please enable camera access for this app to take photos.";
            ShowRetryButton = true;
            ShowOpenSettingsButton = true;
            return;
        }

        switch (status)
        {
            case Microsoft.Maui.ApplicationModel.PermissionStatus.Denied:
                PermissionTitle = "Camera Permission Required";
                PermissionMessage = "Camera access was denied. You can try again or open Settings to grant permission manually.";
                ShowRetryButton = true;
                ShowOpenSettingsButton = true;
                break;

            case Microsoft.Maui.ApplicationModel.PermissionStatus.Restricted:
                PermissionTitle = "Camera Access Restricted";
                PermissionMessage = "Camera access is restricted on this device. Please contact your device administrator.";
                // Restricted is the only status that hides the retry button.
                ShowRetryButton = false;
                ShowOpenSettingsButton = true;
                break;

            // Any other status, including ones that are not a denial, gets the generic text.
            default:
                PermissionTitle = "Camera Permission Required";
                PermissionMessage = "This app needs camera access to take photos. Please grant camera permission to continue.";
                ShowRetryButton = true;
                ShowOpenSettingsButton = true;
                break;
        }
    }

    public void HidePermissionDenied()
    {
        // Titles, messages and button flags keep their last values; the next ShowPermissionDenied
        // overwrites all of them.
        IsPermissionDenied = false;
    }

    /// <summary>
    /// Only stores the values; ExposureCompensation is not clamped into the new range.
    /// </summary>
    public void UpdateExposureCapabilities(float min, float max, float step, bool supported)
    {
        MinExposure = min;
        MaxExposure = max;
        ExposureStep = step;
        IsExposureSupported = supported;
    }

    public void SetLastPhoto(string filePath)
    {
        LastPhotoPath = filePath;
        LastPhotoThumbnail = ImageSource.FromFile(filePath);
        // The count rises on every call and is not reset anywhere here.
        PhotoCount++;
    }

    private void UpdateActiveZoomPill(float zoom)
    {
        if (AvailableZoomPresets.Count == 0)
        {
            ActiveZoomPill = "1x";
            return;
        }

        // Picks the preset nearest to the zoom; with 1, 2 and 5 and zoom 3.4 the distances are
        // 2.4, 1.4 and 1.6, so "2x" wins, and an exact tie keeps the earlier preset because
        // OrderBy is stable.
        var closest = AvailableZoomPresets
            .OrderBy(p => Math.Abs(p.Value - zoom))
            .First();

        ActiveZoomPill = closest.Label;
    }

    // ===== Flash Indicator (overlay icon / label / color) =====
    public string FlashModeIcon => IsTorchMode
        ? FA.Flashlight                 // Torch
        : FlashMode switch
        {
            CameraFlashMode.Off => FA.BoltSlash,
            CameraFlashMode.Auto => FA.Bolt,
            CameraFlashMode.On => FA.Bolt,
            _ => FA.BoltSlash
        };

    public string FlashModeLabel => IsTorchMode
        ? "Torch"
        : FlashMode switch
        {
            CameraFlashMode.Off => "Off",
            CameraFlashMode.Auto => "Auto",
            CameraFlashMode.On => "On",
            _ => "Off"
        };

    /// <summary>
    /// Off uses translucent white, Auto and On yellow, and torch orange.
    /// </summary>
    public Color FlashModeColor => IsTorchMode
        ? Colors.Orange
        : FlashMode switch
        {
            CameraFlashMode.Off => Color.FromArgb("#99FFFFFF"),
            CameraFlashMode.Auto or CameraFlashMode.On => Colors.Yellow,
            _ => Color.FromArgb("#99FFFFFF")
        };

    private void NotifyFlashProperties()
    {
        OnPropertyChanged(nameof(FlashModeIcon));
        OnPropertyChanged(nameof(FlashModeLabel));
        OnPropertyChanged(nameof(FlashModeColor));
    }

    // Camera name display (shown for 2s)
    [ObservableProperty]
    private string _cameraName = "";

    [ObservableProperty]
    private bool _showCameraName;

    /// <summary>
    /// Token source for the pending hide of the current toast; it is replaced on every toast.
    /// </summary>
    private System.Threading.CancellationTokenSource? _cameraNameCts;

    public void ShowCameraNameToast(string name)
    {
        // Cancelling the earlier hide stops it from closing the new toast early; toasts at 0s and
        // 1.5s stay visible until 3.5s.
        _cameraNameCts?.Cancel();
        _cameraNameCts = new System.Threading.CancellationTokenSource();

        CameraName = name;
        ShowCameraName = true;

        // The hide runs without being awaited, so this method returns immediately.
        _ = HideCameraNameAfterDelay(_cameraNameCts.Token);
    }

    private async Task HideCameraNameAfterDelay(System.Threading.CancellationToken ct)
    {
        try
        {
            // A cancelled delay throws TaskCanceledException, which skips the hide below.
            await Task.Delay(2000, ct);
            ShowCameraName = false;
        }
        catch (TaskCanceledException)
        {
            // Replaced by a newer toast; ignore
        }
    }

    // Landscape/Portrait switcher
    [ObservableProperty]
    private bool _isLandscape;

    /// <summary>
    /// IsPortrait is derived from IsLandscape, so its change has to be raised here.
    /// </summary>
    partial void OnIsLandscapeChanged(bool value)
    {
        OnPropertyChanged(nameof(IsPortrait));
    }
}

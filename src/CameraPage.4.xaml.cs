using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Camera;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using LorraTix.ViewModels;
using Microsoft.Maui.Controls;

namespace LorraTix;

/// <summary>
/// Lightweight, stable camera page built on CommunityToolkit.Maui's Camera control.
/// Navigated to with: await Shell.Current.GoToAsync(nameof(CameraPage))
///
/// Register this route in AppShell.xaml:
/// <code>
///   &lt;ShellContent
///       Route="CameraPage"
///       ContentTemplate="{DataTemplate local:CameraPage}" /&gt;
/// </code>
/// </summary>
public partial class CameraPage : ContentPage, IDisposable
{
    // ---------------------------------------------------------------
    // Private state
    // ---------------------------------------------------------------

    private CancellationTokenSource? _captureCts;

    // Serial queue so SetZoom calls never overlap
    private readonly SemaphoreSlim _zoomSemaphore = new(1, 1);

    // Pre-built zoom preset list (range: 0.5 → 5.0, capped by device max)
    private List<ZoomPreset> _zoomPresets = new();

    // ---------------------------------------------------------------
    // Constructor
    // ---------------------------------------------------------------
    private readonly ScanningViewModel _viewModel;

    /// <summary>
    /// Optional callback invoked after a frame is captured and saved to a temp file.
    /// </summary>
    public Func<string, Task<bool>>? OnCapturedToSavePath { get; set; }

    /// <summary>
    /// Gets or sets the continuous capture loop's cancellation token source.
    /// </summary>
    public CancellationTokenSource? CaptureLoopCts { get; set; }

    /// <summary>
    /// Gets or sets whether the continuous capture loop is currently running.
    /// </summary>
    public bool IsCaptureLoopRunning { get; set; }

    /// <summary>
    /// Gets or sets the capacity the loop has been pre-authorized up to.
    /// </summary>
    public int AllowedCaptureCapacity { get; set; } = 0;

    /// <summary>
    /// Initializes a new instance of the <see cref="CameraPage"/> class.
    /// </summary>
    public CameraPage()
    {
        // Named elements such as CameraQualityPicker are only assigned inside InitializeComponent,
        // so it must run first.
        InitializeComponent();

        // ---- Default quality for video/frame grabs ----
        CameraQualityPicker.SelectedItem = CameraQuality.High;
    }

    /// <summary>
    /// Gets the view model driving the scanning experience shown on this page.
    /// </summary>
    public ScanningViewModel ViewModel => _viewModel;

    /// <summary>
    /// Populate zoom presets, _cameraView.ZoomFactor and the zoom strip capped to device hardware.
    /// </summary>
    public async Task PopulateZoomRangesAsync()
    {
        // ZoomFactor is set to this same value, so the preview starts at the baseline the strip is
        // trimmed to.
        float availableZoom = await _cameraView.GetAvailableZoomAsync();

        // Available zoom is 1.0 for standard camera lenses, To achieve zoom above 1 there is an option of toggling
        // between actual lenses already supported by device
        _cameraView.ZoomFactor = availableZoom;

        // Build zoom presets based on this baseline and print them on the strip
        PrintZoomPresets(availableZoom);
    }

    private void PrintZoomPresets(float availZoom)
    {
        // Use lens steps as presets: 0.5×, 1×, 1.3×, 1.7×, 2×, 3×, 5×
        List<float> zoomFactors = new() { 0.5f, 1f, 1.3f, 1.7f, 2f, 3f, 5f};

        // Filter out presets that exceed both what the device and camera can offer
        var maxFactor = Math.Min(availZoom, _cameraView.MaxZoomFactor);
        // With availZoom 3 and MaxZoomFactor 2, maxFactor is 2 and the kept steps are 0.5, 1, 1.3,
        // 1.7 and 2.
        var presets = zoomFactors.Where(f => f <= maxFactor).ToList();


        // Keep or prepend lowest value so the list is not empty — ensures at least one button
        if (_cameraView.MinZoomFactor >= 0 && !presets.Contains(_cameraView.MinZoomFactor))
        {
            // Index 0 puts the minimum at the front of the strip. Whenever MinZoomFactor is 0 or
            // more, the list cannot be empty after this step.
            presets.Insert(0, _cameraView.MinZoomFactor);
        }
        else if (maxFactor < 0 && !presets.Contains(maxFactor))
        {
            presets.Add(maxFactor);
        }

        // Fallback to ensure at least one button is displayed
        if (presets.Count == 0)
        {
            // This is reached only when both earlier branches left the list empty.
            presets.Add(availZoom);
        }

        // The field is replaced rather than appended to, so calling this again does not duplicate
        // buttons. With F1, 1.3 reads "1.3×" and 2 reads "2.0×", while exactly 1 reads "1×".
        _zoomPresets = presets
            .Select(factor => new ZoomPreset
            {
                Label = factor == 1.0f ? "1×" : $"{factor:F1}×",
                Value = factor,
            })
            .ToList();

        CameraZoomStrip.ItemsSource = _zoomPresets;
    }

}

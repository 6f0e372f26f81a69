/*
 * A Blazor button that sends the selected checksheets of a catalog out as a transfer workpack,
 * either by uploading to an endpoint read from a QR code or by saving a file the user places
 * through the system file saver. A click first checks the selection, then opens a popup where the
 * user picks the method. Both methods get the archive stream from
 * WorkpackTransferService.TransferAsync and show a modal overlay driven by IsLoading and
 * LoadingText while they work. After an upload succeeds, or a saved file passes its size checks,
 * the selected checksheets are flagged as transferred in the database and OnTransfer tells the
 * parent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using CommunityToolkit.Maui.Storage;

using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.Misc;
using LorraTix.Services.Navigation;
using LorraTix.Services.Workpack;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

using Sentry;

using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.FontIcons;

namespace LorraTix.Components.Workpacks;

public class TransferWorkpackButton : ComponentBase
{
    /// <summary>
    /// Bound two ways to the method popup: set here to open it, and cleared by the popup's
    /// VisibleChanged, its Close action or either upload button.
    /// </summary>
    private bool _isPopupVisible = false;

    /// <summary>
    /// Sequence numbers are fixed literals, so Blazor's diff can match frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Loading overlay
        builder.OpenComponent<TelerikWindow>(0);
        // Has no window actions and no VisibleChanged, so only IsLoading can hide the overlay; the
        // user cannot close it.
        builder.AddComponentParameter(1, "Visible", IsLoading);
        builder.AddComponentParameter(2, "Centered", true);
        builder.AddComponentParameter(3, "Modal", true);
        builder.AddComponentParameter(4, "Draggable", false);
        builder.AddComponentParameter(5, "Resizable", false);
        builder.AddComponentParameter(6, "Width", "300px");
        builder.AddComponentParameter(7, "Class", "tw-z-[9999]");
        builder.AddComponentParameter(8, "WindowTitle", (RenderFragment)(title =>
        {
            title.AddMarkupContent(9, "<strong>Transfer</strong>");
        }));
        builder.AddComponentParameter(10, "WindowContent", (RenderFragment)(content =>
        {
            content.OpenElement(11, "div");
            content.AddAttribute(12, "class", "tw-flex tw-flex-col tw-items-center tw-gap-4 tw-p-4");

            content.OpenComponent<TelerikLoader>(13);
            content.AddComponentParameter(14, "Type", LoaderType.ConvergingSpinner);
            content.AddComponentParameter(15, "Size", "lg");
            content.CloseComponent();

            content.OpenElement(16, "span");
            content.AddAttribute(17, "class", "tw-text-sm tw-text-center");
            content.AddContent(18, LoadingText);
            content.CloseElement();

            content.CloseElement();
        }));
        builder.CloseComponent();

        // Transfer button
        builder.OpenComponent<TelerikButton>(19);
        builder.AddComponentParameter(20, "FillMode", "flat");
        builder.AddComponentParameter(21, "Size", "large");
        builder.AddComponentParameter(22, "Class", "tw-py-2");
        builder.AddComponentParameter(23, "Enabled", Enabled);
        builder.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Transfer_OnClicked));
        builder.AddComponentParameter(25, "ChildContent", (RenderFragment)(content =>
        {
            content.AddContent(26, ChildContent);
        }));
        builder.CloseComponent();

        // Upload method popup
        builder.OpenComponent<TelerikWindow>(27);
        builder.AddComponentParameter(28, "Width", "min(100%, 500px)");
        builder.AddComponentParameter(29, "Class", "tw-max-h-[85vh]");
        builder.AddComponentParameter(30, "Centered", true);
        builder.AddComponentParameter(31, "Draggable", false);
        builder.AddComponentParameter(32, "Resizable", false);
        builder.AddComponentParameter(33, "Modal", true);
        builder.AddComponentParameter(34, "Visible", _isPopupVisible);
        builder.AddComponentParameter(35, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value =>
        {
            _isPopupVisible = value;
        }));
        builder.AddComponentParameter(36, "WindowTitle", (RenderFragment)(title =>
        {
            title.AddMarkupContent(37, "<strong>Select Upload Method</strong>");
        }));
        builder.AddComponentParameter(38, "WindowActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<WindowAction>(39);
            actions.AddComponentParameter(40, "Name", "Close");
            actions.AddComponentParameter(41, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                _isPopupVisible = false;
            }));
            actions.CloseComponent();
        }));
        builder.AddComponentParameter(42, "WindowContent", (RenderFragment)(content =>
        {
            content.OpenElement(43, "div");
            content.AddAttribute(44, "class", "tw-flex tw-flex-wrap tw-justify-around tw-gap-4 tw-p-4 tw-overflow-y-auto");

            content.OpenComponent<TelerikButton>(45);
            content.AddComponentParameter(46, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, UploadByQrCode));
            content.AddComponentParameter(47, "Class", "tw-w-48 tw-h-48 tw-flex tw-flex-col tw-shrink-0");
            content.AddComponentParameter(48, "Icon", (FontIcon)196);
            content.AddComponentParameter(49, "FillMode", "outline");
            content.AddComponentParameter(50, "ThemeColor", "primary");
            content.AddComponentParameter(51, "ChildContent", (RenderFragment)(label =>
            {
                label.AddContent(52, "Upload by QRCode");
            }));
            content.CloseComponent();

            content.OpenComponent<TelerikButton>(53);
            content.AddComponentParameter(54, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateFile));
            content.AddComponentParameter(55, "Class", "tw-w-48 tw-h-48 tw-flex tw-flex-col tw-shrink-0");
            content.AddComponentParameter(56, "FillMode", "outline");
            content.AddComponentParameter(57, "Icon", (FontIcon)552);
            content.AddComponentParameter(58, "ThemeColor", "base");
            content.AddComponentParameter(59, "ChildContent", (RenderFragment)(label =>
            {
                label.AddContent(60, "Create .iwpt File");
            }));
            content.CloseComponent();

            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    [CascadingParameter] public DialogFactory Dialogs { get; set; }

    [Parameter] public Guid CatalogId { get; set; }
    [Parameter] public IEnumerable<Checksheet> SelectedChecksheets { get; set; }
    [Parameter] public bool Enabled { get; set; }
    [Parameter] public EventCallback OnTransfer { get; set; }
    [Parameter] public RenderFragment ChildContent { get; set; }

    private bool IsLoading { get; set; }

    /// <summary>
    /// Checks run in order. An empty or null selection alerts. A selection whose first item is
    /// already transferred sets every selected item back to not transferred, with no popup.
    /// Otherwise every item must be completed before the popup opens.
    /// </summary>
    private async Task Transfer_OnClicked()
    {
        if (SelectedChecksheets is null || !SelectedChecksheets.Any())
        {
            await Dialogs.AlertAsync("Please select at least 1 checksheet to transfer.", "No checksheet selected");
        }
        else if (SelectedChecksheets.First().IsTransferred)
        {
            // Only the first item's flag picks this branch, but the update below applies to the
            // whole selection.
            await this.UpdateChecksheetsTransferStatus(isTransferred: false);
        }
        else if (!SelectedChecksheets.All(ics => ics.Status.IsCompleted()))
        {
            // With 5 selected and 2 not completed, the alert reads "You have selected 2 incomplete
            // checksheet."
            var incompleteCount = SelectedChecksheets.Count(ics => !ics.Status.IsCompleted());
            await Dialogs.AlertAsync($"You have selected {incompleteCount} incomplete checksheet. Please complete or exclude them from the transfer.", "Incomplete checksheets");
        }
        else
        {
            _isPopupVisible = true;
        }
    }

    /// <summary>
    /// The popup is hidden before scanning starts. After the scanner's await, later state changes
    /// need explicit StateHasChanged calls.
    /// </summary>
    private async Task UploadByQrCode()
    {
        _isPopupVisible = false;

        var endpoint = await QrCodeScannerSvc.ScanAsync();

        // A null scan result ends the flow with no message.
        if (endpoint is null)
        {
            return;
        }

        if (!TagBrowserUriValidator.ValidateUrl(endpoint))
        {
            await Dialogs.AlertAsync("Invalid URL. Please scan the QR Code generated by the Tag Browser.", "Invalid URL");
            return;
        }

        IsLoading = true;
        LoadingText = "Preparing metadata...";

        // PrepareForTransferAsync replaces the text with "Creating transfer workpack..." and makes
        // the first render that shows the overlay.
        await Task.Run(async () => await this.PrepareForTransferAsync());

        LoadingText = "Uploading to endpoint...";

        StateHasChanged();

        // The overlay stays up until the upload and its result dialog finish.
        await this.UploadToEndpoint(endpoint);

        IsLoading = false;
        StateHasChanged();
    }

    /// <summary>
    /// The delay is the handler's first await, so Blazor renders after it and the overlay shows
    /// "Preparing metadata..." before the transfer work starts.
    /// </summary>
    private async Task CreateFile()
    {
        _isPopupVisible = false;

        IsLoading = true;
        LoadingText = "Preparing metadata...";

        await Task.Delay(100);

        await Task.Run(async () => await this.PrepareForTransferAsync());

        await this.SaveTransferWorkpack();

        IsLoading = false;
        StateHasChanged();
    }

    /// <summary>
    /// Runs on the thread pool when called through Task.Run, so the render goes through InvokeAsync
    /// to reach the component's dispatcher.
    /// </summary>
    private async Task PrepareForTransferAsync()
    {
        LoadingText = "Creating transfer workpack...";

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Builds the archive, asks the user where to save it, and then re-reads the saved file to
    /// check its size. The finally block disposes the stream on every return path inside the try.
    /// </summary>
    private async Task SaveTransferWorkpack()
    {
        CancellationToken cancellationToken = new();

        var stream = await Task.Run(async () => await WorkpackTransferSvc.TransferAsync(CatalogId, SelectedChecksheets));

        try
        {
            long? expectedSize = null;

            try
            {
                // expectedSize stays null for streams without a length, and the size checks here
                // and in verification are then skipped.
                expectedSize = stream.Length;
            }
            catch (NotSupportedException)
            {
                // Some streams (e.g. unseekable) don't expose a length.
            }

            // A length of 0 stops the save with an alert. The finally block still disposes the
            // stream.
            if (expectedSize.HasValue && expectedSize.Value <= 0)
            {
                await Dialogs.AlertAsync("Unable to create the transfer package. The generated archive is empty.", "Transfer Failed");
                return;
            }

            // Rewinding makes the saver read from the start, whatever position TransferAsync left
            // the stream at.
            if (stream.CanSeek)
            {
                stream.Seek(0, SeekOrigin.Begin);
            }

            await using var context = await DbFactory.CreateDbContextAsync();

            // Read-only lookup for the file name. First throws if no catalog has CatalogId.
            var catalog = context.Catalogs.AsNoTracking().First(cat => cat.Id == CatalogId);

            LoadingText = "Waiting for user to save...";
            await InvokeAsync(StateHasChanged);

            // Produces a name like transfer_<catalog name>_yyyyMMdd_HHmmss.iwt from local time.
            var fileSaverResult = await FileSaver.Default.SaveAsync(
                $"transfer_{catalog.Name}_{DateTime.Now:yyyyMMdd_HHmmss}.iwt",
                stream,
                cancellationToken
            );

            // The transfer flag is set only after verification passes, not just after the saver
            // reports success.
            if (fileSaverResult.IsSuccessful)
            {
                var verificationResult = await VerifySavedTransferFileAsync(
                    fileSaverResult.FilePath,
                    expectedSize,
                    cancellationToken);

                if (verificationResult.Success)
                {
                    await Dialogs.AlertAsync(
                        "Transfer created at `" + fileSaverResult.FilePath + "` successfully",
                        "Workpack transferred");

                    await UpdateChecksheetsTransferStatus(isTransferred: true);
                }
                else
                {
                    // Falls back to a generic text when the result carries no message.
                    var message = verificationResult.ErrorMessage ??
                        "The saved transfer file could not be verified.";

                    await Dialogs.AlertAsync(
                        message + "\n\nPlease choose a different location and try saving again.",
                        "File Verification Failed");
                }
            }
            else if (fileSaverResult.FilePath is not null)
            {
                await Dialogs.AlertAsync(
                    "Unsuccessful with error: " + fileSaverResult.Exception.Message,
                    "Error"
                );
            }
        }
        finally
        {
            if (stream is not null)
            {
                await stream.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Every error is shown to the user and sent to Sentry instead of being thrown. The stream is
    /// nullable so the finally block can handle a failure in TransferAsync itself.
    /// </summary>
    private async Task UploadToEndpoint(string endpoint)
    {
        Stream? stream = null;

        try
        {
            stream = await Task.Run(async () => await WorkpackTransferSvc.TransferAsync(CatalogId, SelectedChecksheets));

            // Forces full collections and waits for finalizers on the thread pool, after the
            // archive is built and before the upload reads it.
            await Task.Run(() =>
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            });

            // MinValue makes the first report always pass the 100 ms test.
            var lastReportTime = DateTime.MinValue;
            // Progress<T> runs this callback on the context it was created in. Reports are
            // throttled to one per 100 ms, but 100% always shows: reports 40 ms after the last
            // shown one are dropped, and one at 100% is drawn at once.
            var progress = new Progress<double>(percentage =>
            {
                if (percentage >= 100 || (DateTime.Now - lastReportTime).TotalMilliseconds >= 100)
                {
                    LoadingText = $"Uploading... {percentage:F2}%";
                    _ = InvokeAsync(StateHasChanged);
                    lastReportTime = DateTime.Now;
                }
            });

            var result = await Task.Run(async () => await WorkpackTransferSvc.UploadToEndpointAsync(endpoint, stream, progress));

            if (result.Success)
            {
                await Dialogs.AlertAsync("Workpack uploaded successfully", "Upload Successful");
                await this.UpdateChecksheetsTransferStatus(isTransferred: true);
            }
            else
            {
                await Dialogs.AlertAsync($"Upload failed: {result.ErrorMessage}", "Upload Failed");
            }
        }
        catch (Exception ex)
        {
            await Dialogs.AlertAsync($"An unexpected error occurred during upload: {ex.Message}", "Error");
            SentrySdk.CaptureException(ex);
        }
        finally
        {
            stream?.Close();

            if (stream is not null)
            {
                await stream.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Entities are attached before they are changed. AttachRange marks them Unchanged, so change
    /// tracking then sees the new IsTransferred values at SaveChangesAsync. Attaching after the
    /// change would save nothing.
    /// </summary>
    private async Task UpdateChecksheetsTransferStatus(bool isTransferred)
    {
        await using var context = await DbFactory.CreateDbContextAsync();

        context.AttachRange(SelectedChecksheets);

        foreach (var checksheet in SelectedChecksheets)
        {
            checksheet.IsTransferred = isTransferred;
        }

        await context.SaveChangesAsync();

        // Runs only after the save succeeds, so the parent reloads data that already holds the new
        // flags.
        await OnTransfer.InvokeAsync();
    }

    /// <summary>
    /// Has no awaits and runs synchronously. Any exception from the file checks becomes a failed
    /// result carrying its message, so callers only inspect Success.
    /// </summary>
    private static async Task<FileVerificationResult> VerifySavedTransferFileAsync(
        string filePath,
        long? expectedSize,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return new FileVerificationResult(
                Success: false,
                "The system file picker did not return a file path.");
        }

        try
        {
            return VerifyUsingFileInfo(filePath, expectedSize);
        }
        catch (Exception ex)
        {
            return new FileVerificationResult(
                Success: false,
                "Failed to verify saved file. " + ex.Message);
        }
    }

    /// <summary>
    /// Checks that the file exists, that it is not empty, and, when a positive expected size is
    /// known, that the sizes match exactly. With an expected 2048 bytes and a file of 2000, it
    /// fails with "Saved file size (2,000 bytes) does not match the expected size (2,048 bytes)."
    /// The thousands separator follows the current culture.
    /// </summary>
    private static FileVerificationResult VerifyUsingFileInfo(string filePath, long? expectedSize)
    {
        var fileInfo = new FileInfo(filePath);

        if (!fileInfo.Exists)
        {
            return new FileVerificationResult(
                Success: false,
                "The saved transfer file could not be found.");
        }

        if (fileInfo.Length <= 0)
        {
            return new FileVerificationResult(
                Success: false,
                "The saved transfer file is empty.");
        }

        if (expectedSize is { } size && size > 0 && fileInfo.Length != size)
        {
            return new FileVerificationResult(
                Success: false,
                $"Saved file size ({fileInfo.Length:N0} bytes) does not match the expected size ({size:N0} bytes).");
        }

        // A null ErrorMessage means success. Callers check only Success.
        return new FileVerificationResult(true, null);
    }

    [Inject] private QrCodeScannerService QrCodeScannerSvc { get; set; }
    [Inject] private IDbContextFactory<InspectionContext> DbFactory { get; set; }
    [Inject] private WorkpackTransferService WorkpackTransferSvc { get; set; }

    /// <summary>
    /// Starts empty and is reused by both transfer methods. Each flow sets it before the overlay
    /// shows.
    /// </summary>
    private string LoadingText { get; set; } = "";

    /// <summary>
    /// A small value type pairing the outcome with an optional error message for the user.
    /// </summary>
    private readonly record struct FileVerificationResult(bool Success, string? ErrorMessage);
}

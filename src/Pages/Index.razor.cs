/*
 * Renders the start page: a list of imported inspection workpacks with a toolbar to scan, pick or
 * remove one, and a detail pane for the selected one. Workpacks arrive by three paths: a QR scan
 * that downloads the file over HTTP, the platform file picker, or files queued in
 * FileActivationService. All three end in ProcessWorkpackFilesAsync, which extracts each file
 * under the app data folder, loads it through a resolved loader and then reloads the list from the
 * database. Catalogs and SelectedCatalog are the shared state that the render methods read.
 * ReloadCatalogAsync refreshes the first and resets the second to an empty placeholder, so any
 * selection has to be made after it. Long-running steps set IsLoading and LoadingText for the
 * loader and report failures through the dialog captured during rendering.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraTix.Components;
using LorraTix.Components.Common;
using LorraTix.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.FontIcons;
using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Messages.Navigation;
using LorraTix.Services.Device;
using LorraTix.Services.IO;
using LorraTix.Services.Navigation;
using LorraTix.Services.UI;
using LorraTix.Services.Workpack;
using LorraTix.Inspection.Manager.IO;
using LorraTix.Utilities.IO;
namespace LorraTix.Pages;

[Route("/")]
public class Index : ComponentBase, IDisposable
{
    /// <summary>
    /// Shared CSS classes: the first sizes the three icon buttons of the workpack toolbar, and the
    /// second styles both card headings in the detail pane.
    /// </summary>
    private const string ToolbarButtonClass = "tw-px-3 tw-py-2 tw-flex-shrink-0";
    private const string CardHeaderClass = "tw-text-lg tw-font-semibold tw-mb-4 tw-text-gray-800";

    [Inject] private IKeepAwakeService KeepAwakeService { get; set; } = null!;
    [Inject] private FileActivationService FileActivationService { get; set; } = null!;
    [Inject] private WorkpackImportWarningService WorkpackImportWarningService { get; set; } = null!;
    [Inject] private ExampleWorkpackPreloadService ExampleWorkpackPreloadService { get; set; } = null!;
    [Inject] private TutorialService TutorialService { get; set; } = null!;
    [CascadingParameter] public DialogFactory? Dialogs { get; set; }

    [Inject] private IWindowsManagementService WindowsManagementService { get; set; } = null!;
    [Inject] private QrCodeScannerService QrCodeScannerService { get; set; } = null!;

    /// <summary>
    /// Public copy of the injected NavigationManager. It stays null until OnInitialized assigns it,
    /// and Workpack_OnDoubleClick navigates through it.
    /// </summary>
    public NavigationManager Navigation = null!;
    
    [Inject] private NavigationManager NavManager { get; set; } = null!;
    
    /// <summary>
    /// Every catalog row loaded by ReloadCatalogAsync. It is null until the first load, which is
    /// why SelectExampleWorkpackAsync reads it with a null-conditional.
    /// </summary>
    public Catalog[] Catalogs { get; set; } = null!;

    /// <summary>
    /// Placeholder selection with a Project attached, so the detail pane can read
    /// SelectedCatalog.Project fields before any row is chosen. RemoveWorkpack_OnClicked treats an
    /// Id of Guid.Empty as nothing selected, and ReloadCatalogAsync restores this same shape after
    /// every reload.
    /// </summary>
    public Catalog SelectedCatalog { get; set; } = new()
    {
        Project = new Project()
    };

    [Inject] private InspectionContext Db { get; set; } = null!;
    [Inject] private LoadWorkpackServiceResolver LoadWorkpackServiceResolver { get; set; } = null!;

    /// <summary>
    /// Set by the reference capture in BuildRenderTree, so it is null until the page has rendered;
    /// every alert and confirmation goes through it.
    /// </summary>
    private MobileDialog dialog = null!;
    
    /// <summary>
    /// Starts true, so the side menu stays out of the tree until the header's left button toggles
    /// it.
    /// </summary>
    private bool IsMenuHidden { get; set; } = true;

    /// <summary>
    /// IsLoading drives the loader's visibility and LoadingText its caption; the import, download
    /// and removal steps set both and clear IsLoading when they finish or fail.
    /// </summary>
    private bool IsLoading { get; set; }
    
    private string LoadingText { get; set; } = "";

    /// <summary>
    /// Lays out a header over a row that holds the optional side menu and the main content. The
    /// content places the loader, the workpack list and the detail pane side by side on large
    /// screens and stacked otherwise, while the dialog and tutorial overlay are added after the
    /// outer div closes.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tw-flex tw-flex-col tw-h-full tw-max-h-full tw-w-full tw-overflow-hidden tw-min-h-0");

        builder.OpenComponent<AppHeader>(2);
        builder.AddComponentParameter(3, "LeftButtonIcon", FontIcon.Menu);
        // Because the callback is created with this page as receiver, the page re-renders after
        // the toggle without an explicit StateHasChanged.
        builder.AddComponentParameter(4, "OnLeftButtonClicked", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            IsMenuHidden = !IsMenuHidden;
        }));
        builder.AddComponentParameter(5, "data-tutorial", "menu-button");
        builder.CloseComponent();

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "tw-flex-1 tw-flex tw-flex-row tw-overflow-hidden");

        // The menu is only added to the tree while shown, so hiding it removes the component
        // rather than just hiding its markup.
        if (!IsMenuHidden)
        {
            builder.OpenComponent<IndexMenu>(8);
            // The menu gets the current selection's Id, and its reload callback lets it refresh
            // this page's list and reselect the example workpack.
            builder.AddComponentParameter(9, "SelectedCatalogId", SelectedCatalog.Id);
            builder.AddComponentParameter(10, "OnExampleWorkpackReloaded", EventCallback.Factory.Create(this, OnExampleWorkpackReloaded));
            builder.CloseComponent();
        }

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "tw-flex-1 tw-flex tw-flex-col lg:tw-flex-row tw-min-h-0 tw-gap-4 tw-p-4");

        builder.OpenComponent<TelerikLoaderContainer>(13);
        // Loader visibility and text follow IsLoading and LoadingText, which the long-running
        // handlers update before each re-render.
        builder.AddComponentParameter(14, "Visible", IsLoading);
        builder.AddComponentParameter(15, "Text", LoadingText);
        builder.AddComponentParameter(16, "LoaderPosition", LoaderPosition.Start);
        builder.AddComponentParameter(17, "LoaderType", LoaderType.ConvergingSpinner);
        builder.CloseComponent();

        // Workpack list and toolbar
        builder.OpenRegion(18);
        // Regions give each helper its own sequence numbering, so the numbers that restart at 0
        // inside RenderWorkpackList and RenderWorkpackDetails don't collide with this method's
        // numbers during diffing.
        RenderWorkpackList(builder);
        builder.CloseRegion();

        // Details of the selected workpack
        builder.OpenRegion(19);
        RenderWorkpackDetails(builder);
        builder.CloseRegion();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<MobileDialog>(20);
        // Stores the rendered MobileDialog instance in the dialog field that the handlers use for
        // alerts and confirmations.
        builder.AddComponentReferenceCapture(21, value => dialog = (MobileDialog)value);
        builder.CloseComponent();

        builder.OpenComponent<TutorialOverlay>(22);
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the toolbar (label button, scan, add and remove) above a single-selection grid of
    /// Catalogs that shows only the Name column with its header hidden.
    /// </summary>
    private void RenderWorkpackList(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tw-flex tw-flex-col tw-w-full lg:tw-w-80 lg:tw-min-w-80 lg:tw-max-w-80 tw-min-h-0 tw-gap-3 tw-h-1/2 lg:tw-h-full");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "tw-flex tw-flex-col sm:tw-flex-row tw-gap-2");

        builder.OpenComponent<TelerikButton>(4);
        builder.AddComponentParameter(5, "Class", "tw-w-full sm:tw-flex-1 tw-text-sm tw-px-3 tw-py-2 tw-min-w-0 tw-truncate tw-overflow-hidden");
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Inspection Work Pack")));
        builder.CloseComponent();

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "tw-flex tw-gap-2");

        builder.OpenElement(9, "div");
        // The scan and add buttons sit inside plain divs that carry their data-tutorial markers as
        // HTML attributes; the remove button has no marker.
        builder.AddAttribute(10, "data-tutorial", "scan-qr");
        builder.OpenComponent<TelerikButton>(11);
        builder.AddComponentParameter(12, "Icon", FontIcon.Camera);
        builder.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ScanForWorkpack_OnClicked));
        builder.AddComponentParameter(14, "Class", ToolbarButtonClass);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "data-tutorial", "add-workpack");
        builder.OpenComponent<TelerikButton>(17);
        builder.AddComponentParameter(18, "Icon", FontIcon.Plus);
        builder.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PickWorkpack_OnClicked));
        builder.AddComponentParameter(20, "Class", ToolbarButtonClass);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<TelerikButton>(21);
        builder.AddComponentParameter(22, "Icon", FontIcon.Minus);
        builder.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveWorkpack_OnClicked));
        builder.AddComponentParameter(24, "Class", ToolbarButtonClass);
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "tw-flex-1 tw-min-h-0 tw-min-h-[200px]");
        builder.OpenComponent<TelerikGrid<Catalog>>(27);
        builder.AddComponentParameter(28, "Class", "tw-h-full");
        builder.AddComponentParameter(29, "Data", Catalogs);
        builder.AddComponentParameter(30, "SelectionMode", GridSelectionMode.Single);
        // A single click only updates SelectedCatalog for the detail pane; a double-click
        // navigates to the workpack page.
        builder.AddComponentParameter(31, "OnRowClick", EventCallback.Factory.Create<GridRowClickEventArgs>(this, Catalog_OnClick));
        builder.AddComponentParameter(32, "OnRowDoubleClick", EventCallback.Factory.Create<GridRowClickEventArgs>(this, Workpack_OnDoubleClick));
        builder.AddComponentParameter(33, "GridColumns", (RenderFragment)(columns =>
        {
            columns.OpenComponent<GridColumn>(0);
            columns.AddComponentParameter(1, "Field", nameof(Catalog.Name));
            // Each Name cell gets its class from DisableTextWrap, and the column header is hidden
            // through HeaderClass.
            columns.AddComponentParameter(2, "OnCellRender", (Action<GridCellRenderEventArgs>)DisableTextWrap);
            columns.AddComponentParameter(3, "HeaderClass", "tw-hidden");
            columns.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Renders two cards for SelectedCatalog: project fields as read-only inputs, and a completion
    /// status component given the selected Id, which is Guid.Empty while only the placeholder is
    /// selected.
    /// </summary>
    private void RenderWorkpackDetails(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tw-flex tw-flex-col tw-flex-1 tw-min-w-0 tw-gap-4 tw-h-1/2 lg:tw-h-full tw-overflow-y-auto");

        // Project information
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "tw-bg-white tw-rounded-lg tw-border tw-border-gray-200 tw-p-4 tw-flex-shrink-0");
        builder.AddMarkupContent(4, $"<h3 class=\"{CardHeaderClass}\">Project Information</h3>");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "tw-grid tw-grid-cols-1 sm:tw-grid-cols-2 tw-gap-4");
        // Each field gets its own sequence number, 7 to 10, because RenderReadOnlyField opens a
        // region at that number and numbers its own frames from 0 inside it.
        RenderReadOnlyField(builder, 7, "job-no", "Job No.", SelectedCatalog.Project.JobNo,
            value => SelectedCatalog.Project.JobNo = value);
        RenderReadOnlyField(builder, 8, "project-name", "Project", SelectedCatalog.Project.Name,
            value => SelectedCatalog.Project.Name = value);
        RenderReadOnlyField(builder, 9, "client", "Client", SelectedCatalog.Project.Client,
            value => SelectedCatalog.Project.Client = value);
        RenderReadOnlyField(builder, 10, "description", "Description", SelectedCatalog.Project.Description,
            value => SelectedCatalog.Project.Description = value);
        builder.CloseElement();
        builder.CloseElement();

        // Completion status
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "tw-bg-white tw-rounded-lg tw-border tw-border-gray-200 tw-p-4 tw-flex-1 tw-min-h-0 tw-min-h-[200px]");
        builder.AddMarkupContent(13, $"<h3 class=\"{CardHeaderClass}\">Completion Status</h3>");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "tw-h-full tw-flex tw-items-center tw-justify-center");
        builder.OpenComponent<CompletionStatusComponent>(16);
        builder.AddComponentParameter(17, "CatalogId", SelectedCatalog.Id);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Builds a labelled read-only input in the same shape as a generated bind. The value is
    /// formatted with BindConverter, an onchange binder passes new text to setValue, and
    /// SetUpdatesAttributeName marks value as an attribute the browser may change itself. The id
    /// ties the label's for attribute to the input.
    /// </summary>
    private void RenderReadOnlyField(RenderTreeBuilder builder, int sequence, string id, string label, string value, Action<string?> setValue)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tw-space-y-2");
        builder.AddMarkupContent(2, $"<label for=\"{id}\" class=\"tw-block tw-text-sm tw-font-medium tw-text-gray-700\">{label}</label>");
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "class", "form-control tw-w-full");
        builder.AddAttribute(5, "id", id);
        builder.AddAttribute(6, "readonly");
        builder.AddAttribute(7, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(8, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Copies the injected NavigationManager into the public Navigation field and hands it to
    /// WindowsManagementService before the asynchronous initialization runs.
    /// </summary>
    protected override void OnInitialized()
    {
        Navigation = NavManager; 
        
        WindowsManagementService.AssignNavigationManager(NavManager);
        
        base.OnInitialized();
    }


    /// <summary>
    /// The example is selected only after the last ReloadCatalogAsync, because each reload resets
    /// SelectedCatalog to the placeholder. If queued files are then imported, their reload clears
    /// that selection again. Queued files are drained before FilesReceived is subscribed, and the
    /// handler drains the same queue afterwards.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
        // Awaited first, so the list is loaded before the preload and selection below use it.
        await ReloadCatalogAsync();
        
        // Pre-load the example workpack
        if (await ExampleWorkpackPreloadService.PreloadExampleWorkpackAsync())
        {
            // Reload catalog to show the newly loaded workpack
            await ReloadCatalogAsync();
            // Select the example workpack
            await SelectExampleWorkpackAsync();
        }
        else
        {
            // Select the example workpack if it exists (even if already loaded)
            await SelectExampleWorkpackAsync();
        }

        // Drain any files that arrived before the page was ready
        await DrainPendingFileActivationsAsync();

        // Subscribe for subsequent arrivals (e.g. user double-clicks a second file)
        FileActivationService.FilesReceived += OnFileActivationReceived;

        // The main tutorial starts one second later, and only when TutorialService reports that it
        // should be shown.
        if (await TutorialService.ShouldShowTutorialAsync("main"))
        {
            await Task.Delay(1000);
            await TutorialService.SafeStartTutorialAsync("main", false);
        }
    }

    /// <summary>
    /// Sends WindowStartedMessage through the default WeakReferenceMessenger after every render,
    /// not only the first, since firstRender is not checked.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);
        WeakReferenceMessenger.Default.Send(new WindowStartedMessage(this));
    }

    /// <summary>
    /// Scans a QR code, checks it, downloads the file it points to into a fresh cache folder and
    /// imports it. A null scan result returns quietly, while a blank result or a URL rejected by
    /// TagBrowserUriValidator each gets an alert before any download.
    /// </summary>
    private async Task ScanForWorkpack_OnClicked(MouseEventArgs args)
    {
        var result = await QrCodeScannerService.ScanAsync();
        if(result == null)
            return;

        if (string.IsNullOrWhiteSpace(result))
        {
            await dialog.AlertAsync(
                "No QR code detected",
                "Error",
                MobileDialog.DialogStatus.Failed
            );
            return;
        }

        // Validate URL is from Tag Browser
        if (!TagBrowserUriValidator.ValidateUrlForWorkpackDownload(result))
        {
            await dialog.AlertAsync(
                "Invalid URL. Please scan the QR Code generated by the Tag Browser.",
                "Invalid URL",
                MobileDialog.DialogStatus.Failed
            );
            return;
        }

        // The loader is shown only after validation passes, so rejected scans never show it.
        IsLoading = true;
        LoadingText = "Downloading file...";
        StateHasChanged();

        try
        {
            string fileName;
            string filePath;
            
            // The keep-awake request is held through both download and import, and it is released
            // when the block exits, including by exception.
            using (KeepAwakeService.RequestActive())
            {
                var fileUrl = result;
                // Only the last segment of the URL path becomes the file name: a local path of
                // /files/pack.iwp yields pack.iwp, and a query string is left out because
                // LocalPath excludes it.
                fileName = Path.GetFileName(new Uri(fileUrl).LocalPath);
                
                // Use a temporary location for downloaded file
                var tempDownloadDir = Path.Combine(FileSystem.CacheDirectory, "DownloadedWorkpacks");
                // A new GUID subfolder under the cache's DownloadedWorkpacks folder for each scan
                // keeps two downloads with the same file name apart.
                var downloadGuid = Guid.NewGuid();
                var tempDownloadPath = Path.Combine(tempDownloadDir, downloadGuid.ToString());
                Directory.CreateDirectory(tempDownloadPath);
                filePath = Path.Combine(tempDownloadPath, fileName);

                // The download runs on the thread pool and updates LoadingText itself through
                // InvokeAsync while it streams.
                await Task.Run(async () => await DownloadFileAsync(fileUrl, filePath));

                // Now process it using the standard workpack import flow
                await ProcessWorkpackFilesAsync(new[] { filePath });
                
                // Errors thrown inside the import are caught and shown by
                // ProcessWorkpackFilesAsync and never reach the catch blocks below. This return
                // still passes through finally, which hides the loader.
                return;
            }
        }
        catch (HttpRequestException httpEx) when (httpEx.StatusCode == System.Net.HttpStatusCode.BadRequest)
        {
            // A 400 status comes from DownloadFileAsync, which raises it with StatusCode set so
            // this filter matches. It is reported as a QR code meant for uploading instead of
            // showing the raw message.
            IsLoading = false;
            await InvokeAsync(StateHasChanged);
            
            await dialog.AlertAsync(
                "This QR code is for uploading. Please create a transfer workpack instead.",
                "Wrong QR Code Type",
                MobileDialog.DialogStatus.Failed
            );
            return;
        }
        catch (Exception ex)
        {
            // Any other failure, including other HTTP error statuses, shows the exception's
            // message.
            IsLoading = false;
            await InvokeAsync(StateHasChanged);

            await dialog.AlertAsync(
                ex.Message,
                "Error",
                MobileDialog.DialogStatus.Failed
            );
            return;
        }
        finally
        {
            // Runs on every exit path, including the successful return, so the loader is always
            // hidden at the end.
            await InvokeAsync(() =>
            {
                IsLoading = false;
                StateHasChanged();
            });
        }
    }

    /// <summary>
    /// Streams the response body to filePath in 8 KB chunks instead of buffering the whole body,
    /// and reports progress when the server sends a Content-Length. A new HttpClient is created and
    /// disposed for each call.
    /// </summary>
    private async Task DownloadFileAsync(string fileUrl, string filePath)
    {
        using var httpClient = new HttpClient();
        HttpResponseMessage response;

        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body can be read as a
            // stream. ConfigureAwait(false) keeps the loop off the renderer's context, which is
            // why the UI updates below go through InvokeAsync.
            response = await httpClient.GetAsync(fileUrl, HttpCompletionOption.ResponseHeadersRead)
                .ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            throw;
        }

        // Status 400 becomes an HttpRequestException carrying the status code, which
        // ScanForWorkpack_OnClicked filters on; any other non-success status throws from
        // EnsureSuccessStatusCode.
        if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
        {
            throw new HttpRequestException(
                $"HTTP 400 Bad Request",
                null,
                response.StatusCode
            );
        }

        response.EnsureSuccessStatusCode();

        // A missing Content-Length becomes -1 and turns progress off, so the caption stays at
        // "Downloading file..." for the whole transfer.
        var totalBytes = response.Content.Headers.ContentLength ?? -1L;
        var canReportProgress = totalBytes != -1;
        var lastProgressReported = 0.0d;
        var lastUpdateTime = DateTime.UtcNow;

        await using var fileStream = new FileStream(
            filePath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 8192,
            useAsync: true
        );

        await using var httpStream = await response.Content.ReadAsStreamAsync()
            .ConfigureAwait(false);

        long totalRead = 0L;
        var buffer = new byte[8192];
        var isMoreToRead = true;

        do
        {
            // A zero-byte read marks the end of the stream; continue then jumps to the loop
            // condition, which is now false.
            var read = await httpStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
            if (read == 0)
            {
                isMoreToRead = false;
                continue;
            }

            await fileStream.WriteAsync(buffer, 0, read).ConfigureAwait(false);
            totalRead += read;

            if (!canReportProgress) continue;

            // Percentage of bytes written: 2,048,000 of 4,096,000 bytes gives 50.00. An update is
            // skipped unless progress rose by at least one point since the last report or 500 ms
            // have passed, so a move from 12.0 to 12.6 within 200 ms is skipped.
            double progress = totalRead * 1d / (totalBytes * 1d) * 100;
            if (progress - lastProgressReported < 1 && (DateTime.UtcNow - lastUpdateTime).TotalMilliseconds < 500)
                continue;

            lastProgressReported = progress;
            lastUpdateTime = DateTime.UtcNow;
            // A local copy of the value is captured by the lambda queued on the renderer.
            var progressCopy = progress;
            await InvokeAsync(() =>
            {
                LoadingText = $"Downloading file... {progressCopy:F2}%";
                StateHasChanged();
            });
        } while (isMoreToRead);
    }

    /// <summary>
    /// Lets the user pick one or more workpack files, passes each through
    /// Paths.CopyFileToAppSandboxIfNeededAsync and imports the returned paths as one batch. A null
    /// result or an empty list imports nothing.
    /// </summary>
    public async Task PickWorkpack_OnClicked()
    {
        var fileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
        {
            { DevicePlatform.WinUI, new[] { ".iwp", ".iwt", ".iwb" } },
            { DevicePlatform.Android, new[] { "*/*" } },
            { DevicePlatform.iOS, new[] { "com.belsano.iwp", "com.belsano.iwt", "com.belsano.iwb" } },
            { DevicePlatform.MacCatalyst, new[] { "com.belsano.iwp", "com.belsano.iwt", "com.belsano.iwb" } }
        });

        var results = await FilePicker.PickMultipleAsync(new PickOptions
        {
            PickerTitle = "Please select a BelsaNo Inspection package",
            FileTypes = fileTypes
        });

        if (results == null)
            return;

        var files = new List<string>();
        foreach (var result in results)
        {
            var persistedPath = await Paths.CopyFileToAppSandboxIfNeededAsync(result);
            files.Add(persistedPath);
        }

        if (!files.Any())
            return;

        await ProcessWorkpackFilesAsync(files.ToArray());
    }

    /// <summary>
    /// Imports files one at a time. Each is extracted into its own new GUID folder under
    /// AppData/Workpacks and then loaded by the service the resolver picks for that folder, which
    /// receives the GUID and the file name without extension. The list is reloaded once after the
    /// whole batch. Any exception stops the batch, shows its message and skips both the reload and
    /// the certificate warning.
    /// </summary>
    private async Task ProcessWorkpackFilesAsync(string[] files)
    {
        // Keep-awake is held until the method ends, including while the certificate warning is
        // open.
        using (KeepAwakeService.RequestActive())
        {
            IsLoading = true;
            LoadingText = $"Extracting IWP (0 of {files.Length})...";
            await InvokeAsync(StateHasChanged);
            var shouldShowMissingCertificateWarning = false;

            try
            {
                int i = 0;
                foreach (var file in files)
                {
                    var id = Guid.NewGuid();
                    var destPath = Path.Combine(FileSystem.AppDataDirectory, "Workpacks", id.ToString());
                    var filename = Path.GetFileNameWithoutExtension(file);
                    
                    // The pre-increment makes the count start at 1. With three files the captions
                    // run "Extracting IWP (1 of 3)...", "Loading metadata (1 of 3)...", then "(2
                    // of 3)" and so on.
                    LoadingText = $"Extracting IWP ({++i} of {files.Length})...";
                    await InvokeAsync(StateHasChanged);
                    
                    // Extraction and loading run on the thread pool, and each step is awaited
                    // before the next file starts.
                    await Task.Run(async () => await WorkpackFileService.ExtractAsync(file, destPath));

                    LoadingText = $"Loading metadata ({i} of {files.Length})...";
                    await InvokeAsync(StateHasChanged);

                    await Task.Run(async () =>
                    {
                        var service = LoadWorkpackServiceResolver.Resolve(destPath);
                        return await service.LoadAsync(id, filename, destPath);
                    });
                }
                
                LoadingText = "Refreshing data...";
                await InvokeAsync(StateHasChanged);
                // ReloadCatalogAsync also resets SelectedCatalog, so nothing is selected after an
                // import.
                await InvokeAsync(ReloadCatalogAsync);

                // Read only after the whole batch succeeds; the warning itself is shown after
                // finally has hidden the loader.
                shouldShowMissingCertificateWarning = WorkpackImportWarningService.TryConsumeMissingAssociatedDeviceCertificatesWarning();
            }
            catch (Exception ex)
            {
                IsLoading = false;
                await InvokeAsync(StateHasChanged);

                await dialog.AlertAsync(
                    ex.Message,
                    "Error",
                    MobileDialog.DialogStatus.Failed
                );
            }
            finally
            {
                IsLoading = false;
                await InvokeAsync(StateHasChanged);
            }

            if (shouldShowMissingCertificateWarning)
            {
                await dialog.AlertAsync(
                    "One or more associated equipment items in your project do not have certificates defined.  These items will not be visible in the BelsaNo app.",
                    "Warning",
                    MobileDialog.DialogStatus.Warning
                );
            }
        }
    }

    /// <summary>
    /// Deletes the selected workpack after confirmation: its catalog row, the documents and
    /// associated devices carrying its Id, and then its folder under AppData/Workpacks, before
    /// reloading the list.
    /// </summary>
    private async Task RemoveWorkpack_OnClicked()
    {
        // Guid.Empty is the Id of the placeholder selection, so this is the nothing-selected case.
        if (SelectedCatalog.Id == Guid.Empty)
        {
            await dialog.AlertAsync(
                "Please select a workpack to remove",
                "No workpack selected",
                MobileDialog.DialogStatus.Info
            );
            return;
        }

        if (!await dialog.ConfirmAsync(
                "Removing workpack is irreversible. Are you sure?",
                "Remove workpack"
            ))
            return;

        try
        {
            IsLoading = true;
            // First throws if the row is gone, and the catch below shows that exception.
            var cat = Db.Catalogs.First(c => c.Id == SelectedCatalog.Id);
            Db.Catalogs.Remove(cat);
            // Documents and devices have no foreign key to the catalog, so no cascade removes them.
            Db.Documents.RemoveRange(Db.Documents.Where(doc => doc.WorkpackId == cat.Id));
            Db.AssociatedDevices.RemoveRange(Db.AssociatedDevices.Where(device => device.CatalogId == cat.Id));
            // The rows are saved before the folder is deleted. If Directory.Delete throws, the
            // database changes are already committed and the error alert appears without a reload.
            await Db.SaveChangesAsync();

            // Recursive delete of the folder named after the catalog Id. The Id is read from
            // SelectedCatalog before ReloadCatalogAsync resets the selection.
            Directory.Delete(
                Path.Combine(
                    FileSystem.AppDataDirectory,
                    "Workpacks",
                    SelectedCatalog.Id.ToString()
                ),
                true
            );

            await ReloadCatalogAsync();

            IsLoading = false;
            await InvokeAsync(StateHasChanged);

            // cat was loaded before the reload, so its name is still available for the message.
            await dialog.AlertAsync(
                $"{cat.Name} removed",
                "Success",
                MobileDialog.DialogStatus.Success
            );
        }
        catch (Exception ex)
        {
            IsLoading = false;
            await InvokeAsync(StateHasChanged);

            await dialog.AlertAsync(
                ex.Message,
                "Error",
                MobileDialog.DialogStatus.Failed
            );
        }
    }

    /// <summary>
    /// Selecting a row replaces SelectedCatalog, which the detail pane and the menu read on the
    /// next render.
    /// </summary>
    private void Catalog_OnClick(GridRowClickEventArgs args)
    {
        var catalog = args.Item as Catalog;
        SelectedCatalog = catalog!;
    }
    
    private void Workpack_OnDoubleClick(GridRowClickEventArgs args)
    {
        var catalog = args.Item as Catalog;
        // Opens the workpack page for the row's Id; the clearFilter segment is part of the route.
        Navigation.NavigateTo($"/workpack/{catalog!.Id}/clearFilter");
    }

    /// <summary>
    /// Reads all catalogs into Catalogs and resets SelectedCatalog to a fresh placeholder, so
    /// callers that want a selection must set it afterwards.
    /// </summary>
    private async Task ReloadCatalogAsync()
    {
        Catalogs = await Db.Catalogs.ToArrayAsync();
            
        SelectedCatalog = new()
        {
            Project = new Project()
        };
        
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Selects the example workpack in the UI if it exists in the database
    /// </summary>
    private async Task SelectExampleWorkpackAsync()
    {
        try
        {
            // Matching is by exact name, and the first match wins if more than one catalog has it.
            var exampleWorkpack = Catalogs?.FirstOrDefault(c => 
                c.Name == "Example Workpack (Tutorial)");
            
            if (exampleWorkpack != null)
            {
                SelectedCatalog = exampleWorkpack;
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (Exception)
        {
            // Silently fail if we can't select it
        }
    }

    /// <summary>
    /// Reloads the catalog and selects the example workpack
    /// </summary>
    private async Task OnExampleWorkpackReloaded()
    {
        // Called back by IndexMenu. An error in either step is swallowed, leaving the page in
        // whatever state the failed step reached.
        try
        {
            await ReloadCatalogAsync();
            await SelectExampleWorkpackAsync();
        }
        catch (Exception)
        {
            // Silently fail if we couldn't reload
        }
    }
    
    /// <summary>
    /// The leading ! marks the break-words utility as important, so long names break inside words
    /// within the cell.
    /// </summary>
    private void DisableTextWrap(GridCellRenderEventArgs args)
    {
        args.Class = "!tw-break-words";
    }

    private void OnFileActivationReceived(string[] files)
    {
        // The event can be raised off the renderer's thread, so the import is run through
        // InvokeAsync. Errors inside it are caught and shown by ProcessWorkpackFilesAsync. The
        // raised batch is also queued, so it is taken from the queue: imported here, and not
        // again when a workpack list starts later.
        InvokeAsync(async () =>
        {
            await DrainPendingFileActivationsAsync();
        });
    }

    /// <summary>
    /// Processes files that were stashed in FileActivationService before this page
    /// started listening.
    /// </summary>
    private async Task DrainPendingFileActivationsAsync()
    {
        // Each dequeued batch is imported in turn until DequeueFiles returns null, so batches
        // queued while an earlier one is importing are picked up by the same loop.
        string[]? files;
        while ((files = FileActivationService.DequeueFiles()) != null)
        {
            await ProcessWorkpackFilesAsync(files);
        }
    }

    /// <summary>
    /// Unsubscribes from FilesReceived so the service no longer calls into this page once it is
    /// disposed.
    /// </summary>
    public void Dispose()
    {
        FileActivationService.FilesReceived -= OnFileActivationReceived;
    }
}

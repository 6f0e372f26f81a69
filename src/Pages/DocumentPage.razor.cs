using CommunityToolkit.Mvvm.Messaging;
using LorraTix.Components;
using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.Misc;
using LorraTix.Messages;
using LorraTix.Services.IO;
using LorraTix.Services.Navigation;
using LorraTix.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using Sentry;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.FontIcons;

namespace LorraTix.Pages;

#region Document page

/// <summary>
/// DocumentId is optional. Without it, the first document in NoIssued order is shown.
/// </summary>
[Route("/document/{WorkpackId:guid}")]
[Route("/document/{WorkpackId:guid}/{DocumentId}")]
public class DocumentPage : ComponentBase, IAsyncDisposable
{
    #region Parameters
    
    // Owning workpack this document belongs to
    [Parameter]
    public Guid WorkpackId { get; set; }

    // ID of the document to display
    [Parameter]
    public string? DocumentId { get; set; }
    #endregion

    #region Injected services
    
    // JS runtime for calling custom JS features
    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;

    // Navigation provider used for manually navigating to other pages
    [Inject] private NavigationManager NavManager { get; set; } = null!;

    // Entity Framework core database context factory
    [Inject] private IDbContextFactory<InspectionContext> DbFactory { get; set; } = null!;

    // Service used to manage opening/closing separate windows
    [Inject] private IWindowsManagementService WindowsManager { get; set; } = null!;

    // Service for managing file system paths
    [Inject] private IPathService PathService { get; set; } = null!;
    #endregion

    #region Variables for state
    private Document? _doc;
    private Document? _prevDoc;
    private Document? _nextDoc;
    private byte[] _docSource = [];
    private string _imageSource = string.Empty;
    private bool IsImage;
    private bool _isJsLoaded;
    private decimal ZoomLevel { get; set; } = 1m;
    private List<Document> Documents { get; set; } = new();

    // Reinitialize zoom/move handlers on next render (set when a new image is loaded)
    private bool _shouldResetZoom;

    // Guard against OnAfterRender triggering image loading during OnInitializedAsync
    private bool _suppressAutoLoad = false;

    // The checksheet the user drilled down from via @document/{Id}?csId=.
    // Null when the page is opened standalone (deep link, bookmark, etc.).
    private Guid? _sourceChecksheetId;

    // True when the source checksheet is a draft the user can still edit.
    // Drives whether the Delete Attachment button is enabled for external_doc.
    private bool _canModifyDocuments;

    // Tracks if the PDF viewer is in fullscreen mode
    private bool _isPdfFullscreen;

    // DotNetObjectReference for /C# callbacks
    private DotNetObjectReference<DocumentPage>? _dotNetRef;

    // JS object reference for disposing ImageViewer.js script, if required
    private IJSObjectReference? _imageViewerModule;
    #endregion

    #region Rendering

    // Scope attribute matching the page's isolated stylesheet
    private const string CssScope = "b-dpyxwgdfex";

    // Prev/next buttons are only useful when more than one document is loaded
    private bool ShouldShowNavigationButtons => Documents?.Count > 1;

    // The control bar is shown when there is navigation or a deletable attachment
    private bool ShouldShowControlBar => ShouldShowNavigationButtons || DisplayedDocument?.Type == "external_doc";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tw-flex tw-flex-col tw-h-full tw-w-full tw-overflow-hidden");
        // Every hand-built element and markup string carries the scope attribute; without it the
        // page's isolated stylesheet does not match these elements.
        builder.AddAttribute(2, CssScope);

        // Header bar with title, close button and document controls
        builder.OpenElement(3, "div");
        // The header is hidden while the PDF is full screen, leaving the viewer the whole window.
        builder.AddAttribute(4, "class", "doc-header-bar " + (_isPdfFullscreen ? "doc-header-bar--hidden" : ""));
        builder.AddAttribute(5, CssScope);

        builder.OpenComponent<AppHeader>(6);
        builder.AddComponentParameter(7, "Title", DisplayedDocument?.NoIssued);
        builder.AddComponentParameter(8, "LeftButtonIcon", FontIcon.ChevronDown);
        builder.AddComponentParameter(9, "OnLeftButtonClicked",
            EventCallback.Factory.Create<MouseEventArgs>(this, CloseWindow_OnClicked));
        builder.CloseComponent();

        builder.OpenComponent<TelerikStackLayout>(10);
        builder.AddComponentParameter(11, "Class", "p-2 solveren-menu-bar tw-flex sm:tw-flex-row tw-flex-col tw-gap-2");
        builder.AddAttribute(12, "ChildContent", (RenderFragment)RenderControlBar);
        builder.CloseComponent();

        builder.CloseElement();

        // Document content area
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "tw-flex-1 tw-flex tw-flex-col tw-max-h-full tw-min-h-0");
        builder.AddAttribute(15, CssScope);

        // IsImage is tested first because image bytes are also held in _docSource. Any other
        // non-empty bytes are shown as a PDF.
        if (IsImage)
        {
            RenderImageViewer(builder);
        }
        else if (_docSource is { Length: > 0 })
        {
            RenderPdfViewer(builder);
        }
        else
        {
            builder.AddMarkupContent(16,
                $"<div class=\"tw-flex tw-items-center tw-justify-center tw-h-full tw-w-full tw-text-sm tw-text-gray-500\" {CssScope}>Document not available.</div>");
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    // Navigation buttons and delete button shown in the header bar
    private void RenderControlBar(RenderTreeBuilder builder)
    {
        if (!ShouldShowControlBar) return;

        if (ShouldShowNavigationButtons)
        {
            // With exactly two documents, prev and next would both be the other document, so a
            // single toggle button replaces the pair.
            if (Documents.Count == 2)
            {
                // With two documents a single button toggles to the other one
                builder.OpenComponent<TelerikButton>(0);
                // GetOtherDocument runs when the button is clicked, not when it is rendered, so it
                // reflects the document shown at that moment.
                builder.AddComponentParameter(1, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => NavDocumentButton_OnClicked(GetOtherDocument())));
                builder.AddComponentParameter(2, "ThemeColor", "primary");
                builder.AddComponentParameter(3, "FillMode", "solid");
                builder.AddComponentParameter(4, "Class", "tw-flex tw-items-center tw-justify-center");
                builder.AddAttribute(5, "ChildContent",
                    (RenderFragment)(content => RenderNavButtonContent(content, GetOtherDocument()?.NoIssued, true, true)));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<TelerikButton>(6);
                builder.AddComponentParameter(7, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => NavDocumentButton_OnClicked(_prevDoc)));
                builder.AddComponentParameter(8, "ThemeColor", "primary");
                builder.AddComponentParameter(9, "FillMode", "solid");
                builder.AddComponentParameter(10, "Class", "tw-flex tw-items-center tw-justify-center");
                builder.AddAttribute(11, "ChildContent",
                    (RenderFragment)(content => RenderNavButtonContent(content, _prevDoc?.NoIssued, true, false)));
                builder.CloseComponent();

                builder.OpenComponent<TelerikButton>(12);
                builder.AddComponentParameter(13, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => NavDocumentButton_OnClicked(_nextDoc)));
                builder.AddComponentParameter(14, "ThemeColor", "primary");
                builder.AddComponentParameter(15, "FillMode", "solid");
                builder.AddComponentParameter(16, "Class", "tw-flex tw-items-center tw-justify-center");
                builder.AddAttribute(17, "ChildContent",
                    (RenderFragment)(content => RenderNavButtonContent(content, _nextDoc?.NoIssued, false, true)));
                builder.CloseComponent();
            }
        }

        if (DisplayedDocument?.Type == "external_doc")
        {
            builder.OpenComponent<TelerikButton>(18);
            builder.AddComponentParameter(19, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, DeleteAttachment_OnClick));
            builder.AddComponentParameter(20, "ThemeColor", "error");
            builder.AddComponentParameter(21, "FillMode", "outline");
            // The Delete button is rendered for every external_doc but only enabled while the
            // source checksheet allows changes.
            builder.AddComponentParameter(22, "Enabled", _canModifyDocuments);
            builder.AddComponentParameter(23, "Class", "tw-ml-auto");
            builder.AddAttribute(24, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(0, "span");
                content.AddAttribute(1, "class", "tw-flex tw-items-center");
                content.AddAttribute(2, CssScope);
                RenderIcon(content, 3, FontIcon.Trash, "tw-mr-1");
                content.AddMarkupContent(7, $"<span {CssScope}>Delete</span>");
                content.CloseElement();
            }));
            builder.CloseComponent();
        }
    }

    // Label of a navigation button with optional arrows on either side
    private static void RenderNavButtonContent(RenderTreeBuilder builder, string? label, bool showLeftArrow, bool showRightArrow)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "tw-flex tw-items-center");
        builder.AddAttribute(2, CssScope);

        if (showLeftArrow)
            RenderIcon(builder, 3, FontIcon.ArrowLeft, "tw-mr-1");

        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "tw-truncate");
        builder.AddAttribute(9, CssScope);
        builder.AddContent(10, label);
        builder.CloseElement();

        if (showRightArrow)
            RenderIcon(builder, 11, FontIcon.ArrowRight, "tw-ml-1");

        builder.CloseElement();
    }

    /// <summary>
    /// Uses sequence numbers from sequence to sequence + 2. Callers must leave these numbers free,
    /// as the 3 to 6 and 11 to 14 ranges do.
    /// </summary>
    private static void RenderIcon(RenderTreeBuilder builder, int sequence, FontIcon icon, string cssClass)
    {
        builder.OpenComponent<TelerikFontIcon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Icon", icon);
        builder.AddComponentParameter(sequence + 2, "Class", cssClass);
        builder.CloseComponent();
    }

    // Zoom toolbar and zoomable image
    private void RenderImageViewer(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tw-flex-1 tw-flex tw-flex-col tw-min-h-0");
        builder.AddAttribute(2, CssScope);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "tw-p-2 tw-flex tw-justify-between tw-w-full");
        builder.AddAttribute(5, CssScope);

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "tw-flex");
        builder.AddAttribute(8, CssScope);

        builder.OpenComponent<TelerikButton>(9);
        builder.AddComponentParameter(10, "Icon", FontIcon.ZoomOut);
        builder.AddComponentParameter(11, "ThemeColor", "primary");
        builder.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ZoomOut));
        builder.CloseComponent();

        builder.OpenElement(13, "input");
        builder.AddAttribute(14, "class", "form-control tw-text-xs sm:tw-text-base");
        // The value is shown as a truncated percentage; for example 1.25 is shown as "125%".
        builder.AddAttribute(15, "value", ((int)(ZoomLevel * 100)).ToString() + "%");
        builder.AddAttribute(16, "readonly");
        builder.AddAttribute(17, CssScope);
        builder.CloseElement();

        builder.OpenComponent<TelerikButton>(18);
        builder.AddComponentParameter(19, "Icon", FontIcon.ZoomIn);
        builder.AddComponentParameter(20, "ThemeColor", "primary");
        builder.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ZoomIn));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "tw-flex-1 tw-flex tw-flex-col tw-min-h-0");
        builder.AddAttribute(24, CssScope);

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "zoomable-image-container tw-flex-1 tw-overflow-hidden tw-h-full tw-w-full");
        builder.AddAttribute(27, "style", "position: relative; touch-action: none; overscroll-behavior: contain; contain: strict;");
        builder.AddAttribute(28, CssScope);

        // Canvas on top of the image captures pointer input for zoom/move
        builder.AddMarkupContent(29,
            "<canvas class=\"zoom-canvas\" style=\"position: absolute; inset: 0; width: 100%; height: 100%; pointer-events: auto; touch-action: none; background-color: transparent; z-index: 2;\" " + CssScope + "></canvas>");

        builder.OpenElement(30, "img");
        builder.AddAttribute(31, "src", _imageSource);
        builder.AddAttribute(32, "class", "zoomable-image");
        builder.AddAttribute(33, "alt", DisplayedDocument?.NoIssued);
        builder.AddAttribute(34, "draggable", "false");
        builder.AddAttribute(35, "style", "display: block; touch-action: none; user-select: none; -webkit-user-drag: none; -webkit-user-select: none; pointer-events: none; z-index: 1;");
        builder.AddAttribute(36, CssScope);
        // Keying the img by document Id makes Blazor replace the element when the document changes
        // instead of reusing the previous one.
        builder.SetKey(DisplayedDocument?.Id);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    // PDF viewer with fullscreen toggle button
    private void RenderPdfViewer(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pdf-fullscreen-wrapper");
        builder.AddAttribute(2, CssScope);

        builder.OpenComponent<PdfViewer>(3);
        builder.AddComponentParameter(4, "PdfData", _docSource);
        builder.CloseComponent();

        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "class", "pdf-fullscreen-toggle " + (_isPdfFullscreen ? "pdf-fullscreen-toggle--active" : ""));
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePdfFullscreen));
        builder.AddAttribute(8, "title", _isPdfFullscreen ? "Exit fullscreen" : "Enter fullscreen");
        builder.AddAttribute(9, CssScope);

        if (_isPdfFullscreen)
        {
            builder.AddMarkupContent(10,
                "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" " + CssScope + ">" +
                "<polyline points=\"4 14 10 14 10 20\" " + CssScope + "></polyline>" +
                "<polyline points=\"20 10 14 10 14 4\" " + CssScope + "></polyline>" +
                "<line x1=\"14\" y1=\"10\" x2=\"21\" y2=\"3\" " + CssScope + "></line>" +
                "<line x1=\"3\" y1=\"21\" x2=\"10\" y2=\"14\" " + CssScope + "></line></svg>");
        }
        else
        {
            builder.AddMarkupContent(11,
                "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" " + CssScope + ">" +
                "<polyline points=\"15 3 21 3 21 9\" " + CssScope + "></polyline>" +
                "<polyline points=\"9 21 3 21 3 15\" " + CssScope + "></polyline>" +
                "<line x1=\"21\" y1=\"3\" x2=\"14\" y2=\"10\" " + CssScope + "></line>" +
                "<line x1=\"3\" y1=\"21\" x2=\"10\" y2=\"14\" " + CssScope + "></line></svg>");
        }

        builder.CloseElement();
        builder.CloseElement();
    }
    #endregion

    #region OnParametersSet

    [CascadingParameter] public DialogFactory Dialogs {get; set;}

    // Read from the address; a change of the query alone also sets the parameters again.
    [SupplyParameterFromQuery(Name = "filters")] public string? Filters { get; set; }
    [SupplyParameterFromQuery(Name = "csId")] public string? CsId { get; set; }

    // Runs again when the window is sent to another document or only to another query
    // (WindowsManagementService.OpenWindow reuses an open window).
    protected override async Task OnParametersSetAsync()
    {
        // Parse optional source-checksheet context from query string
        // A missing or malformed csId leaves the source checksheet unset, and deleting stays
        // disabled.
        _sourceChecksheetId = null;
        if (Guid.TryParse(CsId, out var parsedCsId))
        {
            _sourceChecksheetId = parsedCsId;
        }

        // Query the DB for all document IDs from '?filters='
        // Skip any null, empty or duplicate results
        var ids = (Filters ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct()
            .ToArray();
        
        await using var db = await DbFactory.CreateDbContextAsync();
        
        // Only documents of this workpack whose Id was listed in the filter are loaded. For
        // example "a, b,,a" becomes the ids a and b. With no filter the list is empty. Ordering by
        // NoIssued fixes the prev/next cycle order.
        Documents = await db.Documents
            .Where(doc => ids.Contains(doc.Id) &&
                          doc.WorkpackId == WorkpackId)
            .OrderBy(doc => doc.NoIssued)
            .ToListAsync();
        
        // Fall back to the first document when DocumentId is absent or names a document outside
        // the filtered list. When the list is empty this yields null despite the null-forgiving
        // operator, and the placeholder path below runs.
        Document doc = Documents.FirstOrDefault(doc => !string.IsNullOrEmpty(DocumentId) && doc.Id == DocumentId) ?? Documents.FirstOrDefault()!;

        // Keep the setter from queuing its own load while the document is first assigned, because
        // the load is awaited explicitly below; without this flag the file would be read and
        // rendered twice. The finally block resets the flag even if the setter throws.
        _suppressAutoLoad = true;
        try { DisplayedDocument = doc; }
        finally { _suppressAutoLoad = false; }

        // Permission is evaluated before the first load and render, so the Delete button starts
        // with the right enabled state.
        await RefreshModifyPermissionAsync();

        // Load the doc directly, no need to check if component is rendered since we are in the init
        if (DisplayedDocument is not null)
        {
            await LoadDocumentAsync();
        }
        else
        {
            // Show an empty placeholder until a document becomes available
            await InvokeAsync(StateHasChanged);
        }
        
        await base.OnParametersSetAsync();
    }
    #endregion

    #region JSInvokables

    // Called when the PDF viewer changes its internal zoom via /C# messages
    [JSInvokable]
    public void SetZoomLevel(decimal zoomLevel)
    {
        // JS calls do not trigger a render by themselves, so the new zoom level is pushed to the
        // view explicitly.
        ZoomLevel = zoomLevel;
        StateHasChanged();
    }

    // Called by focusHandler.js when the browser window is focused again
    [JSInvokable]
    public async Task OnWindowFocused()
    {
        await RefreshModifyPermissionAsync();
        // Called from JS, so the render is dispatched through InvokeAsync. Focus returning may
        // follow a status change made in another window.
        await InvokeAsync(StateHasChanged);
    }
    #endregion

    #region Document handling

    // The Document currently being shown to the user.
    // This property wraps the private _doc field so that when the value is changed,
    // we can correctly:
    //   1. recalculate linked documents (_prevDoc and _nextDoc)
    //   2. trigger an update of the view
    //   3. trigger an asynchronous document load if the component is rendered.
    // The setter avoids unnecessary work by returning early if the new value is
    // identical to the existing one. This prevents redundant rendering and event firing.
    public Document? DisplayedDocument
    {
        get => _doc;
        set
        {
            // Short-circuit if the value hasn't actually changed.
            if (ReferenceEquals(_doc, value))
                return;
            
            _doc = value;
            
            // Update the previous and next document cross-references.
            SetPrevNextDoc(_doc);
            
            if (!_suppressAutoLoad)
            {
                // Queue an async call to the LoadDocumentAsync function
                _ = InvokeAsync(LoadDocumentAsync);
            }
        }
    }

    // Load the viewed document's bytes from disk and set the appropriate type flag.
    // If no document, reset displayed source.
    // Called when the page initializes and when the displayed document changes
    private async Task LoadDocumentAsync()
    {
        var document = DisplayedDocument;
        if (DisplayedDocument is null)
        {
            // Clear, placeholder
            _docSource = [];
            _imageSource = string.Empty;
            IsImage = false;
            _shouldResetZoom = false;
            await InvokeAsync(StateHasChanged);
            return;
        }

        var docPath = PathService.GetDocumentPath(WorkpackId, DisplayedDocument);

        if (!File.Exists(docPath))
        {
            // A missing file is reported to the user and then treated like an empty document, so
            // the placeholder replaces the previous document.
            await Dialogs.AlertAsync("The document you are trying to open does not exist." +
                "\r\nThis can happen in Transfer IWP or documents are opt-out when the IWP is built",
                "Document does not exist");
            _docSource = [];
            _imageSource = string.Empty;
            IsImage = false;
            _shouldResetZoom = false;
            await InvokeAsync(StateHasChanged);
            return;
        }
        
        // Load bytes and determine whether this is an image
        var bytes = await File.ReadAllBytesAsync(docPath);
        // Another document chosen while this one was read has its own load; this one is dropped.
        if (!ReferenceEquals(document, DisplayedDocument)) return;
        _docSource = bytes;

        var ext = Path.GetExtension(docPath).ToLowerInvariant();
        // The extension is lowercased, so ".JPG" counts as an image. Every other extension goes to
        // the PDF viewer.
        IsImage = ext is ".jpg" or ".jpeg" or ".png" or ".gif" or ".bmp" or ".webp";

        // Encode image as data URI for the /HTML img src
        if (IsImage)
        {
            // Default content type; adjust if more precise detection is needed.
            string contentType = ext switch
            {
                ".jpg" or ".jpeg" => "image/jpeg",
                ".png" => "image/png",
                ".gif" => "image/gif",
                ".bmp" => "image/bmp",
                ".webp" => "image/webp",
                _ => "image/*"
            };

            // Base64 makes the data URI about four thirds the size of the file, so a 3 MB image
            // becomes a roughly 4 MB src string.
            _imageSource = $"data:{contentType};base64,{Convert.ToBase64String(_docSource)}";
            ZoomLevel = 1.0m;
            // Resetting zoom to 100% and raising the flag makes OnAfterRenderAsync reinitialize
            // the viewer handlers once the new img exists in the DOM.
            _shouldResetZoom = true;
        }
        else
        {
            _imageSource = string.Empty;
            _shouldResetZoom = false;
        }

        await InvokeAsync(StateHasChanged);
    }

    // Calculate previous and next document by docNo; 
    // If no docs list is loaded or empty, clear both prop and nect.
    private void SetPrevNextDoc(Document doc)
    {
        if (Documents == null || Documents.Count == 0)
        {
            _prevDoc = null;
            _nextDoc = null;
            return;
        }

        // Matching is by Id rather than by reference, so an equal document from another context
        // instance is still found. An Id not in the list gives -1, which makes prev the last
        // document and next the first.
        int index = Documents.Select(d => d.Id).ToList().IndexOf(doc.Id);

        // Indices wrap around. With three documents, index 0 gives prev 2 and next 1, and index 2
        // gives prev 1 and next 0.
        int prevIndex = index - 1;
        if (prevIndex < 0)
        {
            prevIndex = Documents.Count - 1;
        }

        _prevDoc = Documents[prevIndex];

        int nextIndex = index + 1;
        if (nextIndex > Documents.Count - 1)
        {
            nextIndex = 0;
        }

        _nextDoc = Documents[nextIndex];
    }

    // Set the displayed document to the clicked button's target (prev or next)
    private void NavDocumentButton_OnClicked(Document? doc)
    {
        DisplayedDocument = doc;
    }

    // Return the sibling document when exactly two are loaded (otherwise null)
    private Document? GetOtherDocument()
    {
        if (Documents?.Count != 2) return null;

        return Documents.FirstOrDefault(d => d.Id != DisplayedDocument?.Id);
    }

    // Close the window
    private void CloseWindow_OnClicked()
    {
        WindowsManager.CloseWindow(NavManager);
    }

    // Toggles the fullscreen mode for the PDF viewer
    private void TogglePdfFullscreen()
    {
        // This is invoked through an EventCallback on this component, so Blazor re-renders
        // afterwards without an explicit StateHasChanged.
        _isPdfFullscreen = !_isPdfFullscreen;
    }

    // Permanently delete the currently displayed _source_document:
    //   1. confirm with the user
    //   2. delete bytes from storage
    //   3. remove DB links and the Document row
    //   4. update UI and clear viewer
    private async Task DeleteAttachment_OnClick()
    {
        if (DisplayedDocument?.Type != "external_doc")
            return;

        // Ask the user for confirmation
        if (!await Dialogs.ConfirmAsync(
                $"Delete attachment '{DisplayedDocument.NoIssued}'?",
                "Confirm Deletion"))
            return;

        try
        {
            // The file is removed before the database rows. A failure in either step ends up in
            // the catch block below.
            var path = PathService.GetDocumentPath(WorkpackId, DisplayedDocument);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            
            var docId = DisplayedDocument.Id;

            // Delete from DB
            await using (var db = await DbFactory.CreateDbContextAsync())
            {
                // The lookup is limited to this workpack, so an Id that also exists in another
                // workpack is left alone.
                var doc = await db.Documents
                    .Include(d => d.Checksheet)
                    .FirstOrDefaultAsync(d => d.Id == docId && d.WorkpackId == WorkpackId);
                if (doc is not null)
                {
                    // Detach from any checksheets
                    var linkedSheets = await db.Checksheets
                        .Include(c => c.Documents)
                        .Where(c => c.WorkpackId == WorkpackId && c.Documents.Any(d => d.Id == docId))
                        .ToListAsync();
                    // Removing the document from each checksheet's collection lets EF Core drop
                    // the link rows in the same SaveChanges as the Document row.
                    foreach (var sheet in linkedSheets)
                    {
                        var link = sheet.Documents.FirstOrDefault(d => d.Id == docId);
                        if (link is not null)
                            sheet.Documents.Remove(link);
                    }

                    db.Documents.Remove(doc);
                    await db.SaveChangesAsync();
                }

                // Remove from the @UI list
                var deletedIndex = Documents.FindIndex(d => d.Id == docId);
                if (deletedIndex >= 0)
                    Documents.RemoveAt(deletedIndex);
                else
                    Documents.RemoveAll(d => d.Id == docId);

                // Notify our open ChecksheetTabs windows to update their attacments count
                await using var dbw = await DbFactory.CreateDbContextAsync();
                // After SaveChanges no checksheet is linked to the document any more, so the
                // message goes to every checksheet in the workpack, each one keyed by its own Id.
                var sheets = await dbw.Checksheets
                    .AsNoTracking()
                    .Where(c => c.WorkpackId == WorkpackId)
                    .ToListAsync();

                foreach (var sheet in sheets)
                {
                    WeakReferenceMessenger.Default.Send(new DocumentDeletedMessage
                    {
                        ChecksheetId = sheet.Id,
                        DocumentId = docId,
                    });
                }


                // If there are no more documents to display, close window
                // Also if the document is the last one to display, close window
                if (Documents.Count == 0)
                {
                    // Close the window
                    CloseWindow_OnClicked();
                    return;
                }
                else
                {
                    // Select doc at same index else last available
                    int candidate = deletedIndex;
                    if (candidate >= Documents.Count)
                        candidate = Documents.Count - 1;

                    if (candidate >= 0 && candidate < Documents.Count)
                    {
                        // Assigning here goes through the setter, which recomputes prev/next
                        // against the shortened list and queues the load.
                        DisplayedDocument = Documents[candidate];
                    }
                    else
                    {
                        DisplayedDocument = Documents.First();
                    }
                }
            }


        }
        catch (Exception ex)
        {
            // Failures are reported to Sentry and also shown to the user; the page stays open.
            SentrySdk.CaptureException(ex);
            await Dialogs.AlertAsync($"Failed to delete attachment:\r\n{ex.Message}", "Error");
        }
    }
    #endregion

    #region Zooming

    // When a new image has loaded, initialize zoom/move states to defaults
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Register the .NET reference for focus events
        if (firstRender)
        {
            _dotNetRef ??= DotNetObjectReference.Create(this);
            await JSRuntime.InvokeVoidAsync("documentPage.registerFocusHandler", _dotNetRef);
        }
        
        // JS viewer work is done only after a new image has been loaded; PDFs and ordinary
        // re-renders skip it.
        if (!IsImage || !_shouldResetZoom) return;

        // Image viewer module was not loaded, go load it and initialize viewer
        if (!_isJsLoaded)
        {
            // Get reference to image viewer module
            _imageViewerModule ??= await JSRuntime.InvokeAsync<IJSObjectReference>(
                "import", "./Components/ImageViewer.razor.js");

            // Initialize the image viewer functions
            await JSRuntime.InvokeVoidAsync("imageViewer.initializeImageViewer", _dotNetRef);

            _isJsLoaded = true;
        }
        else
        {
            // Image viewer was loaded from before, just reinitialize it
            await JSRuntime.InvokeVoidAsync("imageViewer.reinitialize");
        }

        // Clearing the flag stops later renders from reinitializing the viewer and losing the
        // user's zoom and position.
        _shouldResetZoom = false;
    }

    // Image viewer js function ZoomIn
    private async Task ZoomIn()
    {
        if (!_isJsLoaded || !IsImage) return;
        // The zoom changes in steps of 0.25; for example 1.00 becomes 1.25, and ZoomOut turns 1.00
        // into 0.75.
        ZoomLevel += 0.25m;

        await JSRuntime.InvokeVoidAsync("imageViewer.setZoom", ZoomLevel);
    }

    // Image viewer js function ZoomOut
    private async Task ZoomOut()
    {
        if (!_isJsLoaded || !IsImage) return;
        ZoomLevel -= 0.25m;

        await JSRuntime.InvokeVoidAsync("imageViewer.setZoom", ZoomLevel);
    }
    #endregion

    #region Source checksheet permission

    // Re-evaluate whether delete is allowed for the current source checksheet.
    // Reflects edits made elsewhere (e.g. user submits the draft from the
    // checksheet grid while this window is open).
    private async Task RefreshModifyPermissionAsync()
    {
        // A page opened without a csId has no draft to edit, so deleting is never allowed.
        if (_sourceChecksheetId is null)
        {
            _canModifyDocuments = false;
            return;
        }

        await using var db = await DbFactory.CreateDbContextAsync();
        var status = await db.Checksheets
            .AsNoTracking()
            .Where(c => c.Id == _sourceChecksheetId.Value)
            .Select(c => c.Status)
            .FirstOrDefaultAsync();

        _canModifyDocuments = status.IsInspecting();
    }

    // Dispose the JS object reference and the JS image viewer module reference
    public async ValueTask DisposeAsync()
    {
        try
        {
            // The JS call can fail while the page is being torn down. Errors are swallowed so the
            // .NET reference and the module are still disposed.
            await JSRuntime.InvokeVoidAsync("documentPage.removeFocusHandler");
        }
        catch { /* ignored */ }
        
        // The focus handler is removed before the reference is disposed, so JS does not call back
        // into a disposed object.
        _dotNetRef?.Dispose();
        if (_imageViewerModule is not null)
        {
            await _imageViewerModule.DisposeAsync();
        }
    }
    #endregion
}
#endregion

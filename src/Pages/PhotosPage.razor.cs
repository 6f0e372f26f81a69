/*
 * Shows the photos of one checksheet, with a strip of thumbnails, a zoomable viewer for the
 * selected photo and a delete button in the header. OnParametersSetAsync loads the checksheet with
 * its photos ordered by time taken. It then starts LoadImages without awaiting it, which reads
 * each photo file into a base64 data URL in PhotoCache and re-renders after each one. PhotoIndex
 * points into Checksheet.Photos and picks the photo in the viewer; thumbnail clicks and deletes
 * change it and set _isChangingPhoto. A JavaScript image viewer is loaded after the first render
 * and reinitialized whenever that flag is set. The viewer reports zoom changes through
 * SetZoomLevel, and the zoom buttons push changes to it.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.Misc;
using LorraTix.Messages;
using LorraTix.Services.IO;
using LorraTix.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using Sentry;
namespace LorraTix.Pages;
using LorraTix.Services.Navigation;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.FontIcons;
using Photo = LorraTix.Inspection.Manager.Models.Workpack.Photo;

/// <summary>
/// Both route segments must parse as guids, or the route does not match; they fill WorkpackId and
/// ChecksheetId.
/// </summary>
[Route("/photos/{WorkpackId:guid}/{ChecksheetId:guid}")]
public class PhotosPage : ComponentBase
{
    /// <summary>
    /// This attribute is added to every element the page builds, so the page's scoped styles apply
    /// to them.
    /// </summary>
    private const string CssScope = "b-3o1wfwilwo";

    [Inject] private IJSRuntime JSRuntime { get; set; }
    [Inject] private IDbContextFactory<InspectionContext> DbFactory { get; set; }
    [Inject] private NavigationManager NavigationManager { get; set; }
    [Inject] private IWindowsManagementService WindowsManager { get; set; }
    [Inject] private IPathService PathService { get; set; }
    private Checksheet Checksheet { get; set; } = new();
    /// <summary>
    /// Keys are the Photo objects held in Checksheet.Photos, and values are data URLs. Entries are
    /// added in list order as files are read, and a photo whose file fails is never added.
    /// </summary>
    private Dictionary<Photo, string> PhotoCache { get; set; } = new();
    private bool _isJsLoaded;

    /// <summary>
    /// 1 means 100%. The value is changed by the zoom buttons and overwritten by the viewer through
    /// SetZoomLevel.
    /// </summary>
    private decimal ZoomLevel { get; set; } = 1;
    /// <summary>
    /// Set whenever the shown photo or checksheet changes. OnAfterRenderAsync clears it after
    /// reinitializing the viewer.
    /// </summary>
    private bool _isChangingPhoto;
    [CascadingParameter] public DialogFactory Dialogs { get; set; }
    [Parameter] public Guid WorkpackId { get; set; }
    [Parameter] public Guid ChecksheetId { get; set; }
    /// <summary>
    /// Index into Checksheet.Photos, not into PhotoCache, so the two can differ while loading or
    /// after a delete.
    /// </summary>
    private int PhotoIndex { get; set; }

    /// <summary>
    /// Kept only so Dispose can attach to it; nothing awaits it.
    /// </summary>
    private Task? _loadImagesTask;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position, so Blazor can diff renders; elements
        // built inside the loop reuse the same numbers each iteration.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tw-flex tw-flex-col tw-h-full tw-w-full tw-min-h-0 tw-overflow-hidden");
        builder.AddAttribute(2, CssScope);

        builder.OpenComponent<AppHeader>(3);
        builder.AddComponentParameter(4, "Title", Checksheet.TagNo);
        builder.AddComponentParameter(5, "LeftButtonIcon", FontIcon.ChevronLeft);
        // The back chevron closes the window through WindowsManager rather than navigating back.
        builder.AddComponentParameter(6, "OnLeftButtonClicked",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => WindowsManager.CloseWindow(NavigationManager)));
        // The header extras are passed as a RenderFragment, which runs on its own builder when
        // AppHeader renders it.
        builder.AddAttribute(7, "Extras", (RenderFragment)(extras =>
        {
            extras.OpenElement(8, "div");
            extras.AddAttribute(9, CssScope);
            extras.OpenComponent<TelerikButton>(10);
            extras.AddComponentParameter(11, "Class", "header-button");
            extras.AddComponentParameter(12, "Icon", FontIcon.Trash);
            extras.AddComponentParameter(13, "FillMode", "flat");
            extras.AddComponentParameter(14, "Size", "md");
            // Deleting is allowed only while the checksheet status reports inspecting.
            extras.AddComponentParameter(15, "Enabled", Checksheet.Status.IsInspecting());
            extras.AddComponentParameter(16, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DeletePhoto));
            extras.CloseComponent();
            extras.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "tw-flex-1 tw-flex tw-flex-col tw-h-full tw-min-h-0");
        builder.AddAttribute(20, CssScope);

        // Thumbnail strip
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "tw-flex tw-flex-nowrap tw-my-1 tw-overflow-x-auto tw-overflow-y-hidden tw-w-full");
        builder.AddAttribute(23, CssScope);
        // The strip walks PhotoCache, so only photos that have been read appear, in the order they
        // finished loading.
        foreach (var photo in PhotoCache)
        {
            var isActive = ReferenceEquals(Checksheet.Photos[PhotoIndex], photo.Key);
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "tw-w-32 tw-max-h-24 tw-mx-1.5 tw-shrink-0");
            builder.AddAttribute(26, CssScope);
            builder.OpenElement(27, "img");
            builder.AddAttribute(28, "class", "demo cursor tw-max-w-full tw-max-h-full tw-align-middle " + (isActive ? "active" : ""));
            builder.AddAttribute(29, "src", photo.Value);
            // Each foreach iteration has its own photo variable, so each thumbnail's handler
            // selects its own photo.
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowCurrentPhoto(photo.Key)));
            builder.AddAttribute(31, CssScope);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "tw-flex-1 tw-flex tw-flex-col tw-min-h-0");
        builder.AddAttribute(35, CssScope);
        if (PhotoCache.Any())
        {
            // Zoom controls
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "tw-p-2 tw-flex tw-justify-between tw-w-full");
            builder.AddAttribute(38, CssScope);
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "tw-flex");
            builder.AddAttribute(41, CssScope);

            builder.OpenComponent<TelerikButton>(42);
            builder.AddComponentParameter(43, "Icon", FontIcon.ZoomOut);
            builder.AddComponentParameter(44, "ThemeColor", "primary");
            builder.AddComponentParameter(45, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ZoomOut));
            builder.CloseComponent();

            builder.OpenElement(47, "input");
            builder.AddAttribute(48, "class", "form-control tw-text-xs sm:tw-text-base");
            // The cast truncates: 1.25 gives "125%", and 0.333 would give "33%".
            builder.AddAttribute(49, "value", ((int)(ZoomLevel * 100)).ToString() + "%");
            builder.AddAttribute(50, "readonly");
            builder.AddAttribute(51, CssScope);
            builder.CloseElement();

            builder.OpenComponent<TelerikButton>(53);
            builder.AddComponentParameter(54, "Icon", FontIcon.ZoomIn);
            builder.AddComponentParameter(55, "ThemeColor", "primary");
            builder.AddComponentParameter(56, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ZoomIn));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();

            // Zoomable viewer
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "zoomable-image-container tw-flex-1 tw-overflow-hidden tw-h-full tw-w-full");
            builder.AddAttribute(60, "style", "position: relative; touch-action: none; overscroll-behavior: contain; contain: strict;");
            builder.AddAttribute(61, CssScope);
            // The canvas sits above the image (z-index 2 against 1). The image has pointer-events
            // off, so touch and mouse gestures reach the canvas and the script.
            builder.AddMarkupContent(62, "<canvas class=\"zoom-canvas\" style=\"position: absolute; inset: 0; width: 100%; height: 100%; pointer-events: auto; touch-action: none; background-color: transparent; z-index: 2;\" b-3o1wfwilwo></canvas>\r\n                    ");
            builder.OpenElement(63, "img");
            builder.AddAttribute(64, "class", "zoomable-image");
            // Only reached once PhotoCache has an entry. The selected photo may not be cached yet
            // (after a delete, or when its file could not be read); its src is then left out.
            builder.AddAttribute(65, "src", PhotoCache.GetValueOrDefault(Checksheet.Photos[PhotoIndex]));
            builder.AddAttribute(66, "alt", "Photograph");
            builder.AddAttribute(67, "draggable", "false");
            builder.AddAttribute(68, "style", "display: block; touch-action: none; user-select: none; -webkit-user-drag: none; -webkit-user-select: none; pointer-events: none; z-index: 1;");
            builder.AddAttribute(69, CssScope);
            // Keying by photo Id makes Blazor replace the img element, instead of updating its
            // src, when the selection changes.
            builder.SetKey(Checksheet.Photos[PhotoIndex].Id);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    // Runs again when the window is sent to another checksheet (WindowsManagementService.OpenWindow
    // reuses an open window), so the page starts over from an empty cache and the first photo.
    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync();
        PhotoCache = new();
        PhotoIndex = 0;
        _isChangingPhoto = true;

        // The context is disposed when this method returns, so the loaded checksheet and photos
        // are used detached. FirstAsync throws if no checksheet has this id.
        await using var db = await DbFactory.CreateDbContextAsync();
        Checksheet = await db.Checksheets
            .Include(ics => ics.Photos.OrderBy(photo => photo.TakenDt))
            .FirstAsync(ics => ics.Id == ChecksheetId);

        // Not awaited, so the page renders with an empty cache straight away and thumbnails appear
        // as each file is read.
        _loadImagesTask = LoadImages();
    }

    /// <summary>
    /// Based on: https://stackoverflow.com/questions/23151283/decoding-and-displaying-huge-base64-strings
    /// </summary>
    private async Task LoadImages()
    {
        // A load still running for the previous checksheet fills its own cache, not the new one.
        var photoCache = PhotoCache;
        // A copy, because DeletePhoto can remove from the list meanwhile; a deleted photo is
        // skipped, and a file that cannot be read leaves out only its own thumbnail.
        foreach (var photo in Checksheet.Photos.ToList())
        {
            // Skips photos removed from the live list since the copy was taken.
            if (!Checksheet.Photos.Contains(photo)) continue;
            string imgString;
            try { imgString = await GetImageBaseString(photo); }
            catch (Exception ex)
            {
                // A read failure is reported to Sentry, and that photo gets no cache entry.
                SentrySdk.CaptureException(ex);
                continue;
            }
            photoCache.Add(photo, imgString);
            // Goes through the component's dispatcher, because this loop runs outside the event
            // that started it.
            await InvokeAsync(StateHasChanged);
            // Pauses 100 ms after each photo before reading the next file.
            await Task.Delay(100);
        }
    }

    private async Task<string> GetImageBaseString(Photo photo)
    {
        var imgPath = PathService.GetPhotoPath(WorkpackId, photo);
        var imgBytes = await File.ReadAllBytesAsync(imgPath);
        var imgString = Convert.ToBase64String(imgBytes);
        // The MIME subtype comes from the file extension. For example, "a.jpg" gives
        // "data:image/jpg;base64,…". The whole file is held in memory as a string.
        return "data:image/" + Path.GetExtension(photo.Filename).TrimStart('.') + ";base64," + imgString;
    }

    private void ShowCurrentPhoto(Photo photo)
    {
        _isChangingPhoto = true;
        // Matching is by Id, not by reference. An unknown photo leaves PhotoIndex as it was, but
        // the viewer is still reinitialized.
        var index = Checksheet.Photos.FindIndex(p => p.Id == photo.Id);
        if (index >= 0)
        {
            PhotoIndex = index;
        }
    }

    private async Task DeletePhoto()
    {
        var dialogResult = await Dialogs.ConfirmAsync("This cannot be undone. Are you sure?", "Are you sure?");
        if (!dialogResult)
        {
            return;
        }

        // Removing the photo from the list and the cache first lets the next render drop it,
        // whether or not the database and file steps succeed.
        var curPhoto = Checksheet.Photos[PhotoIndex];
        Checksheet.Photos.Remove(curPhoto);
        // Whether they saved it or not, remove it now cuz this is basically Undo
        PhotoCache.Remove(curPhoto);
        await using (var db = await DbFactory.CreateDbContextAsync())
        {
            // A stub with only the key fields lets EF Core delete the row without loading it
            // first.
            var photoToRemove = new ChecksheetPhoto { Id = curPhoto.Id, WorkpackId = Checksheet.WorkpackId };
            db.Remove(photoToRemove);
            await db.SaveChangesAsync();
        }
        File.Delete(PathService.GetPhotoPath(WorkpackId, curPhoto));

        // Notify dashboard the photocard changed
        WeakReferenceMessenger.Default.Send(new PhotoTakenMessage(Checksheet));

        // Hide the page and go back to the dashboard since user isnt going to want to see deleted photos
        if (Checksheet.Photos.Count == 0)
        {
            WindowsManager.CloseWindow(NavigationManager);
            return;
        }

        // The previous photo is shown next. Deleting index 2 of 4 shows index 1; deleting index 0
        // clamps to 0, which is now the former second photo.
        PhotoIndex = PhotoIndex - 1;
        if (PhotoIndex < 0)
        {
            PhotoIndex = 0;
        }

        _isChangingPhoto = true;

        StateHasChanged();
    }

    // Call init function
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // The module's returned reference is not kept. Later calls go through the global
            // imageViewer object.
            await JSRuntime.InvokeAsync<IJSObjectReference>("import", "./Components/ImageViewer.razor.js");
            // The DotNetObjectReference lets the script call SetZoomLevel on this instance.
            await JSRuntime.InvokeVoidAsync("imageViewer.initializeImageViewer", DotNetObjectReference.Create(this));
            _isJsLoaded = true;
        }
        else if (_isJsLoaded && _isChangingPhoto)
        {
            // Only later renders that follow a photo or checksheet change rebind the viewer to the
            // newly keyed image.
            await JSRuntime.InvokeVoidAsync("imageViewer.reinitialize");
            _isChangingPhoto = false;
        }
    }

    [JSInvokable]
    public void SetZoomLevel(decimal zoomLevel)
    {
        // Re-renders so the read-only percentage box shows the zoom the viewer reached, for
        // example after a pinch.
        ZoomLevel = zoomLevel;
        StateHasChanged();
    }

    /// <summary>
    /// Increase zoom by 25%
    /// </summary>
    private async Task ZoomIn()
    {
        // Each click adds 0.25, so 1 becomes 1.25 (125%). The new value is then sent to the
        // viewer.
        ZoomLevel += .25m;
        await JSRuntime.InvokeVoidAsync("imageViewer.setZoom", ZoomLevel);
    }

    /// <summary>
    /// Decrease zoom by 25%
    /// </summary>
    private async Task ZoomOut()
    {
        // Each click takes 0.25 away, so 1 becomes 0.75 (75%). The new value is then sent to the
        // viewer.
        ZoomLevel -= .25m;
        await JSRuntime.InvokeVoidAsync("imageViewer.setZoom", ZoomLevel);
    }

    public void Dispose()
    {
        // The running image load is not cancelled. The continuation only reads whether the task
        // faulted.
        _loadImagesTask?.ContinueWith(t =>
        {
            _ = t.IsFaulted;
        });
    }
}

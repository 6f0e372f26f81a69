/*
 * Renders the checksheet editing page for a Guid route and keeps the loaded checksheet saved while
 * the user works on it. OnInitialized loads the checksheet by blocking on the state manager, then
 * starts a 10-second auto-save loop and a navigation hook, and both call SaveAsync; the camera,
 * photo and save-and-exit actions also save first. The render methods build a header, a left
 * section-navigation panel, the main form and a right document panel. On narrow windows the two
 * panels are kept mutually exclusive, and their toggle buttons hide while the user scrolls down. A
 * JavaScript module loaded after the first render reports scroll direction back through
 * OnScrollDirectionChanged and performs scrolling and panel clicks. Dispose marks the page as
 * disposed and hands the final save, the detach step and module disposal to a background task.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using CommunityToolkit.Mvvm.Messaging;
using LorraTix.Components.Common;
using LorraTix.Components.Inspections;
using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.ADHD;
using LorraTix.Inspection.Manager.Models.Workpack.Data;
using LorraTix.Inspection.Manager.Models.Workpack.Misc;
using LorraTix.Messages;
using LorraTix.Messages.Inspection;
using LorraTix.Messages.UI;
using LorraTix.Models.Inspections;
using LorraTix.Models.UI;
using LorraTix.Services.Navigation;
using LorraTix.Services.UI;
using LorraTix.Services.Workpack;
using LorraTix.Shared;
using LorraTix.Utilities.Workpack;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.FontIcons;

namespace LorraTix.Pages;
/// <summary>
/// The router matches this page only when the segment parses as a Guid, which it binds to
/// ChecksheetId. IDisposable makes the framework call Dispose when the page leaves the render tree.
/// </summary>
[Route("/checksheet/{ChecksheetId:guid}")]
public class ChecksheetPage : ComponentBase, IDisposable
{
    /// <summary>
    /// Task of the auto-save loop started in OnInitialized; Dispose waits on it for at most 10
    /// seconds before the final save.
    /// </summary>
    private Task? _autoSaveTask;
    /// <summary>
    /// Handle returned by RegisterLocationChangingHandler; disposing it in Dispose stops
    /// HandleLocationChangingAsync from running on later navigations.
    /// </summary>
    private IDisposable? _locationChangingRegistration;
    /// <summary>
    /// Module imported after the first render that scrolls to sections and fields; it is null
    /// before that and after Dispose, and ScrollToAsync checks for this.
    /// </summary>
    private IJSObjectReference? _scrollToIdModule;
    /// <summary>
    /// Page module used for scroll detection, panel-bar clicks, the scroll hint flag and textarea
    /// resizing. Dispose sets it to null, so every caller must test it before use.
    /// </summary>
    private IJSObjectReference? _pageJs;
    /// <summary>
    /// Set first thing in Dispose; the JS-calling handlers return early when it is true because
    /// messenger or JS callbacks can still arrive afterwards.
    /// </summary>
    private bool _disposed;

    [Inject]
    private TutorialService TutorialService { get; set; } = null!;
    [Inject]
    private WindowSizeService WindowSizeService { get; set; } = null!;
    [Inject]
    private ChecksheetAttachmentService attachmentService { get; set; } = null!;
    [Inject]
    private ChecksheetStateManager stateManager { get; set; } = null!;
    [Inject]
    private ChecksheetSaveManager autoSaveManager { get; set; } = null!;
    [Inject]
    private InspectionContext Db { get; set; } = null!;
    [Inject]
    private NavigationManager NavManager { get; set; } = null!;
    [Inject]
    private IWindowsManagementService WindowsMgmtService { get; set; } = null!;
    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    [Parameter]
    public Guid ChecksheetId { get; set; }

    /// <summary>
    /// Records whose CatalogId equals the checksheet's WorkpackId and whose DossierId equals its
    /// DossierId as a string. They are loaded once in OnInitialized and cascaded to the form, and
    /// the array is never null.
    /// </summary>
    public AdhdDetail[] AdhdDetails { get; set; } = [];

    /// <summary>
    /// Builds the page as a full-height column: the header first, then a row with the optional
    /// scroll hint and the three panels. The modal attach window and the tutorial overlay follow
    /// the column. The integer arguments are fixed sequence numbers that Blazor compares across
    /// renders to match frames, so each must stay unique and unchanged; reusing or computing them
    /// breaks diffing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tw-flex tw-flex-col tw-h-full tw-max-h-full tw-w-full tw-overflow-hidden tw-relative tw-min-h-0");
        RenderHeader(builder);

        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "tw-flex tw-flex-1 tw-max-h-full tw-min-h-0 tw-relative");
        // The hint appears only after OnAfterRenderAsync finds a narrow window and no stored seen
        // flag, and disappears once DismissScrollHint clears ShowScrollHint.
        if (ShowScrollHint)
        {
            RenderScrollHint(builder);
        }
        RenderNavigationPanel(builder);
        RenderMainContent(builder);
        RenderDocumentPanel(builder);
        builder.CloseElement();

        builder.CloseElement();

        RenderAttachWindow(builder);

        builder.OpenComponent<TutorialOverlay>(206);
        builder.CloseComponent();
    }

    /// <summary>
    /// Header whose back button saves before leaving; the attach, camera and photo-count buttons
    /// are passed in as the Extras fragment.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AppHeader>(3);
        builder.AddComponentParameter(4, "Title", Checksheet.DisplayedTagNo);
        builder.AddComponentParameter(5, "LeftButtonIcon", FontIcon.ChevronLeft);
        builder.AddComponentParameter(6, "OnLeftButtonClicked", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAndExit_Clicked));
        builder.AddComponentParameter(7, "data-tutorial", "back-button");
        builder.AddComponentParameter(8, "Extras", (RenderFragment)(extras =>
        {
            // Computed inside the fragment, so it is re-evaluated each time the extras render.
            // Attach and camera are enabled only while the status is inspecting and the checksheet
            // is neither deleted nor transferred.
            var canEdit = Checksheet.Status.IsInspecting() && !Checksheet.IsDeleted && !Checksheet.IsTransferred;

            extras.OpenElement(9, "div");
            extras.AddAttribute(10, "class", "tw-flex tw-items-center");

            extras.OpenElement(12, "div");
            extras.AddAttribute(13, "data-tutorial", "attach-document");
            extras.AddAttribute(14, "class", "tw-ml-1");
            extras.OpenComponent<TelerikButton>(16);
            extras.AddComponentParameter(17, "Class", "header-button");
            extras.AddComponentParameter(18, "Icon", FontIcon.Paperclip);
            extras.AddComponentParameter(19, "FillMode", "flat");
            extras.AddComponentParameter(20, "Size", "md");
            extras.AddComponentParameter(21, "Enabled", canEdit);
            extras.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AttachDocument_OnClicked));
            extras.CloseComponent();
            extras.CloseElement();

            extras.OpenElement(24, "div");
            extras.AddAttribute(25, "data-tutorial", "camera-button");
            extras.OpenComponent<TelerikButton>(27);
            extras.AddComponentParameter(28, "Class", "header-button");
            extras.AddComponentParameter(29, "Icon", FontIcon.Camera);
            extras.AddComponentParameter(30, "FillMode", "flat");
            extras.AddComponentParameter(31, "Size", "md");
            extras.AddComponentParameter(32, "Enabled", canEdit);
            extras.AddComponentParameter(33, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, StartCameraAsync));
            extras.CloseComponent();
            extras.CloseElement();

            extras.OpenElement(35, "div");
            extras.AddAttribute(36, "data-tutorial", "photo-count");
            extras.OpenComponent<TelerikButton>(38);
            extras.AddComponentParameter(39, "Class", "header-button");
            extras.AddComponentParameter(40, "Size", "md");
            // The photo button has no Enabled rule; ViewPhoto_OnClicked decides whether to open
            // photos, show an alert or offer the camera.
            extras.AddComponentParameter(41, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ViewPhoto_OnClicked));
            // The label is a synchronous count query against Db that runs on each render of this
            // fragment. The count therefore updates after any rerender, such as the one the
            // PhotoTakenMessage handler triggers.
            extras.AddComponentParameter(42, "ChildContent", (RenderFragment)(content =>
                content.AddContent(43, Db.Photos.AsNoTracking()
                    .Count(photo => ((ChecksheetPhoto)photo).ChecksheetId == Checksheet.Id))));
            extras.CloseComponent();
            extras.CloseElement();

            extras.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Fixed notice for narrow screens (md:tw-hidden hides it from the md breakpoint up) that
    /// explains the auto-hiding buttons; its close button calls DismissScrollHint.
    /// </summary>
    private void RenderScrollHint(RenderTreeBuilder builder)
    {
        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "tw-fixed tw-bottom-4 tw-left-4 tw-right-4 tw-z-[100] tw-bg-blue-600 tw-text-white tw-rounded-lg tw-shadow-lg tw-p-4 md:tw-hidden tw-animate-in tw-fade-in tw-slide-in-from-bottom");
        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "tw-flex tw-items-start tw-gap-3");
        builder.AddMarkupContent(54, "<div class=\"tw-flex-shrink-0\"><svg class=\"tw-w-6 tw-h-6\" fill=\"none\" stroke=\"currentColor\" viewBox=\"0 0 24 24\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"M13 16h-1v-4h-1m1-4h.01M21 12a9 9 0 11-18 0 9 9 0 0118 0z\"></path></svg></div>");
        builder.AddMarkupContent(55, "<div class=\"tw-flex-1\"><p class=\"tw-font-semibold tw-mb-1\">Navigation Buttons Auto-Hide</p><p class=\"tw-text-sm tw-opacity-90\">Scroll down to hide the navigation buttons. Scroll up to show them again.</p></div>");
        builder.OpenElement(56, "button");
        builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissScrollHint));
        builder.AddAttribute(58, "class", "tw-flex-shrink-0 tw-p-1 hover:tw-bg-blue-500 tw-rounded");
        builder.AddMarkupContent(60, "<svg class=\"tw-w-5 tw-h-5\" fill=\"none\" stroke=\"currentColor\" viewBox=\"0 0 24 24\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"M6 18L18 6M6 6l12 12\"></path></svg>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Left panel: a floating toggle button, a backdrop on small screens, and the panel itself with
    /// the section tree and the next-inspection, grade and tutorial buttons.
    /// </summary>
    private void RenderNavigationPanel(RenderTreeBuilder builder)
    {
        // Buttons fade out only on narrow windows; on a wide window AreNavButtonsHidden is ignored
        // here even if it is set.
        var hideButtons = AreNavButtonsHidden && !WindowSizeService.IsWideWindow;

        builder.OpenElement(61, "div");
        // While the panel is open the toggle shifts 300px from the left, matching the panel's
        // tw-w-[300px], so it sits at the panel's edge. Hidden buttons also stop taking clicks
        // through tw-pointer-events-none.
        builder.AddAttribute(62, "class",
            "tw-absolute tw-left-0 tw-top-8 tw-z-[80] " +
            (IsNavigationPanelVisible ? "tw-left-[300px]" : "tw-left-0") +
            " tw-transition-all tw-duration-300 tw-ease-in-out tw-w-fit tw-h-fit " +
            (hideButtons ? "tw-opacity-0 tw-pointer-events-none tw--translate-y-4" : "tw-opacity-100 tw-translate-y-0"));
        builder.AddAttribute(63, "data-tutorial", "navigation-panel-toggle");
        builder.OpenComponent<TelerikButton>(65);
        builder.AddComponentParameter(66, "ButtonType", ButtonType.Button);
        builder.AddComponentParameter(67, "Icon", IsNavigationPanelVisible ? FontIcon.ChevronLeft : FontIcon.Menu);
        builder.AddComponentParameter(68, "ThemeColor", "light");
        builder.AddComponentParameter(69, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleNavigationPanel));
        builder.AddComponentParameter(70, "Class", "tw-shadow-md");
        builder.AddComponentParameter(71, "Size", "lg");
        builder.CloseComponent();
        builder.CloseElement();

        // The backdrop shows only while the panel is open and only below the md breakpoint;
        // clicking it calls ToggleNavigationPanel, which closes the panel.
        if (IsNavigationPanelVisible)
        {
            builder.OpenElement(72, "div");
            builder.AddAttribute(73, "class", "tw-fixed tw-inset-0 tw-bg-black tw-bg-opacity-30 tw-z-[70] md:tw-hidden");
            builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleNavigationPanel));
            builder.CloseElement();
        }

        builder.OpenElement(76, "div");
        // Below md the panel is absolutely positioned and slides off-screen by translation. From
        // md up it becomes a static column shown or hidden with block or hidden, so the same flag
        // drives both layouts.
        builder.AddAttribute(77, "class",
            "tw-transition-transform tw-duration-300 tw-ease-in-out tw-w-[300px] tw-overflow-y-auto tw-overflow-x-hidden " +
            "tw-bg-white tw-shadow-lg tw-z-[80] tw-isolate tw-absolute tw-top-0 tw-left-0 tw-bottom-0 " +
            (IsNavigationPanelVisible ? "tw-translate-x-0" : "tw--translate-x-full") +
            " md:tw-static md:tw-translate-x-0 " +
            (IsNavigationPanelVisible ? "md:tw-block" : "md:tw-hidden"));

        builder.OpenElement(79, "div");
        builder.AddAttribute(80, "data-tutorial", "sections-navigation");
        // Section tree bound to Checksheet.Sections; clicking any item scrolls the form to that
        // section through OnChecksheetSectionClick.
        builder.OpenComponent<TelerikPanelBar>(82);
        builder.AddComponentParameter(83, "Data", Checksheet.Sections);
        builder.AddComponentParameter(84, "OnItemClick", EventCallback.Factory.Create<PanelBarItemClickEventArgs>(this, OnChecksheetSectionClick));
        builder.AddComponentParameter(85, "PanelBarBindings", (RenderFragment)(bindings =>
        {
            // A binding without a Level applies to the levels that have no explicit binding, using
            // Name as the text and Sections as the children.
            bindings.OpenComponent<PanelBarBinding>(86);
            bindings.AddComponentParameter(87, "TextField", "Name");
            bindings.AddComponentParameter(88, "ItemsField", "Sections");
            bindings.CloseComponent();

            // Second-level items get a header template whose text class comes from
            // ChecksheetNavigationHelper.GetSectionColorCode for that section within this
            // checksheet.
            bindings.OpenComponent<PanelBarBinding>(90);
            bindings.AddComponentParameter(91, "Level", 1);
            bindings.AddComponentParameter(92, "TextField", "Name");
            bindings.AddComponentParameter(93, "ItemsField", "Sections");
            bindings.AddComponentParameter(94, "HeaderTemplate", (RenderFragment<object>)(context => header =>
            {
                // The template receives the bound item as object and casts it back to
                // ChecksheetSection.
                var section = context as ChecksheetSection;
                header.OpenElement(95, "span");
                header.AddAttribute(96, "class", "k-link");
                header.OpenElement(98, "span");
                header.AddAttribute(99, "class", "k-panelbar-item-text " + ChecksheetNavigationHelper.GetSectionColorCode(section, Checksheet));
                header.AddContent(101, section.Name);
                header.CloseElement();
                header.CloseElement();
            }));
            bindings.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(103, "div");
        builder.AddAttribute(104, "class", "tw-flex tw-flex-col");

        builder.OpenElement(106, "div");
        builder.AddAttribute(107, "data-tutorial", "next-inspection");
        builder.OpenComponent<TelerikButton>(109);
        builder.AddComponentParameter(110, "Icon", FontIcon.ArrowRight);
        builder.AddComponentParameter(111, "Class", "tw-h-12 tw-w-full");
        // Scrolls to the next field still to do for the current grade; nothing happens when none
        // remains.
        builder.AddComponentParameter(112, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, NextInspection_OnClicked));
        builder.AddComponentParameter(113, "ChildContent", (RenderFragment)(content => content.AddContent(114, "Next Inspection")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(116, "div");
        builder.AddAttribute(117, "data-tutorial", "inspection-grade");
        builder.OpenComponent<TelerikButton>(119);
        builder.AddComponentParameter(120, "Icon", FontIcon.ArrowRotateCw);
        builder.AddComponentParameter(121, "Class", "tw-h-12 tw-w-full");
        // Grade changes are blocked once the checksheet is completed or in review, and for deleted
        // or transferred checksheets; the label shows the display name of the current grade.
        builder.AddComponentParameter(122, "Enabled", !Checksheet.Status.IsCompleted() && !Checksheet.Status.IsInReview() && !Checksheet.IsDeleted && !Checksheet.IsTransferred);
        builder.AddComponentParameter(123, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RotateInspectionType));
        builder.AddComponentParameter(124, "ChildContent", (RenderFragment)(content => content.AddContent(125, InspectionGrade.GetDisplayName(Checksheet.Grade))));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(127, "div");
        builder.AddAttribute(128, "class", "tw-mt-4 tw-pb-4");
        builder.OpenComponent<TutorialButton>(130);
        builder.AddComponentParameter(131, "TutorialId", "checksheet");
        builder.AddComponentParameter(132, "Class", "tw-w-full tw-h-12");
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Scrollable centre area. AdhdDetails is cascaded by type, so descendants receive it through a
    /// cascading parameter of type AdhdDetail[] rather than a direct parameter.
    /// </summary>
    private void RenderMainContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(134, "div");
        builder.AddAttribute(135, "class", "tw-flex-1 tw-overflow-auto tw-transition-all tw-duration-300 tw-ease-in-out tw-p-2 min-w-0 checksheet-main-scroll-area");
        builder.AddAttribute(136, "data-tutorial", "main-form");
        builder.OpenComponent<CascadingValue<AdhdDetail[]>>(138);
        builder.AddComponentParameter(139, "Value", AdhdDetails);
        builder.AddComponentParameter(140, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<ChecksheetForm>(141);
            content.AddComponentParameter(142, "Checksheet", Checksheet);
            // The form raises OnLockStateChanged to rerender this page, so the enabled states
            // derived from Checksheet are recomputed.
            content.AddComponentParameter(143, "OnLockStateChanged", EventCallback.Factory.Create(this, StateHasChanged));
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Mirror of the navigation panel on the right side, holding the DocumentList for this
    /// checksheet; the same narrow-window hiding and backdrop rules apply.
    /// </summary>
    private void RenderDocumentPanel(RenderTreeBuilder builder)
    {
        var hideButtons = AreNavButtonsHidden && !WindowSizeService.IsWideWindow;

        builder.OpenElement(145, "div");
        // When hidden, this toggle slides down (tw-translate-y-4) while the left one slides up.
        // While the list is open the button sits 300px from the right edge, at the panel's border.
        builder.AddAttribute(146, "class",
            "tw-absolute tw-right-0 tw-top-24 tw-z-[80] " +
            (IsDocumentListVisible ? "tw-right-[300px]" : "tw-right-0") +
            " tw-transition-all tw-duration-300 tw-ease-in-out tw-w-fit tw-h-fit " +
            (hideButtons ? "tw-opacity-0 tw-pointer-events-none tw-translate-y-4" : "tw-opacity-100 tw-translate-y-0"));
        builder.AddAttribute(147, "data-tutorial", "document-panel-toggle");
        builder.OpenComponent<TelerikButton>(149);
        builder.AddComponentParameter(150, "ButtonType", ButtonType.Button);
        builder.AddComponentParameter(151, "Icon", IsDocumentListVisible ? FontIcon.ChevronRight : FontIcon.File);
        builder.AddComponentParameter(152, "ThemeColor", "light");
        builder.AddComponentParameter(153, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDocumentList));
        builder.AddComponentParameter(154, "Class", "tw-shadow-md");
        builder.AddComponentParameter(155, "Size", "lg");
        builder.CloseComponent();
        builder.CloseElement();

        if (IsDocumentListVisible)
        {
            builder.OpenElement(156, "div");
            builder.AddAttribute(157, "class", "tw-fixed tw-inset-0 tw-bg-black tw-bg-opacity-30 tw-z-[70] md:tw-hidden");
            builder.AddAttribute(158, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDocumentList));
            builder.CloseElement();
        }

        builder.OpenElement(160, "div");
        builder.AddAttribute(161, "class",
            "tw-transition-transform tw-duration-300 tw-ease-in-out tw-w-[300px] tw-overflow-y-auto tw-overflow-x-hidden " +
            "tw-bg-white tw-shadow-lg tw-z-[80] tw-isolate tw-absolute tw-top-0 tw-right-0 tw-bottom-0 " +
            (IsDocumentListVisible ? "tw-translate-x-0" : "tw-translate-x-full") +
            " md:tw-static md:tw-translate-x-0 " +
            (IsDocumentListVisible ? "md:tw-block" : "md:tw-hidden"));
        builder.OpenElement(163, "div");
        builder.AddAttribute(164, "data-tutorial", "document-list");
        builder.OpenComponent<DocumentList>(166);
        // Only the checksheet Id is passed. HandleAttachmentResultAsync opens this panel after a
        // successful attach.
        builder.AddComponentParameter(167, "ChecksheetId", Checksheet.Id);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Modal attach dialog whose visibility is two-way bound to _isAttachPopupVisible.
    /// VisibleChanged and the Close action write the field, and AttachDocument_OnClicked sets it to
    /// true.
    /// </summary>
    private void RenderAttachWindow(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TelerikWindow>(169);
        builder.AddComponentParameter(170, "Width", "min(100%, 500px)");
        builder.AddComponentParameter(171, "Class", "tw-max-h-[85vh]");
        builder.AddComponentParameter(172, "Centered", true);
        builder.AddComponentParameter(173, "Draggable", false);
        builder.AddComponentParameter(174, "Resizable", false);
        builder.AddComponentParameter(175, "Modal", true);
        builder.AddComponentParameter(176, "Visible", _isAttachPopupVisible);
        builder.AddComponentParameter(177, "VisibleChanged", EventCallback.Factory.Create<bool>(this, (bool value) => { _isAttachPopupVisible = value; }));
        builder.AddComponentParameter(178, "WindowTitle", (RenderFragment)(title =>
            title.AddMarkupContent(179, "<strong>Attach to Checksheet</strong>")));
        builder.AddComponentParameter(180, "WindowActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<WindowAction>(181);
            actions.AddComponentParameter(182, "Name", "Close");
            actions.AddComponentParameter(183, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _isAttachPopupVisible = false; }));
            actions.CloseComponent();
        }));
        builder.AddComponentParameter(184, "WindowContent", (RenderFragment)(content =>
        {
            content.OpenElement(185, "div");
            content.AddAttribute(186, "class", "tw-flex tw-flex-wrap tw-justify-around tw-gap-4 tw-p-4 tw-overflow-y-auto");

            // Each tile's handler closes the dialog before starting its picker, so the modal is
            // gone while the picker runs.
            content.OpenComponent<TelerikButton>(188);
            content.AddComponentParameter(189, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AttachPhotoTile_OnClicked));
            content.AddComponentParameter(190, "Class", "tw-w-48 tw-h-48 tw-flex tw-flex-col tw-shrink-0");
            content.AddComponentParameter(191, "Icon", FontIcon.Image);
            content.AddComponentParameter(192, "FillMode", "outline");
            content.AddComponentParameter(193, "ThemeColor", "primary");
            content.AddComponentParameter(194, "ChildContent", (RenderFragment)(text => text.AddContent(195, "Photo from Gallery")));
            content.CloseComponent();

            content.OpenComponent<TelerikButton>(197);
            content.AddComponentParameter(198, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AttachDocumentTile_OnClicked));
            content.AddComponentParameter(199, "Class", "tw-w-48 tw-h-48 tw-flex tw-flex-col tw-shrink-0");
            content.AddComponentParameter(200, "Icon", FontIcon.File);
            content.AddComponentParameter(201, "FillMode", "outline");
            content.AddComponentParameter(202, "ThemeColor", "base");
            content.AddComponentParameter(203, "ChildContent", (RenderFragment)(text => text.AddContent(204, "Document from Files")));
            content.CloseComponent();

            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The first render dereferences Checksheet throughout, so the checksheet must be loaded before
    /// it. Blocking on LoadChecksheetAsync with .Result here does that, where awaiting in
    /// OnInitializedAsync would not. Field visibility is updated before the form first renders, as
    /// RotateInspectionType also does after each grade change.
    /// </summary>
    protected override void OnInitialized()
    {
        Checksheet = stateManager.LoadChecksheetAsync(ChecksheetId).Result;
        InspectionQuestionHelper.UpdateFieldVisibility(Checksheet);

        AdhdDetails = Db.AdhdDetails.AsNoTracking()
            .Where(adhd => adhd.CatalogId == Checksheet.WorkpackId && adhd.DossierId == Checksheet.DossierId.ToString())
            .ToArray();

        // Starts the background auto-save with SaveAsync as the callback and a 10-second interval,
        // and keeps the task so Dispose can wait for it. The location-changing handler then saves
        // on each client-side navigation.
        _autoSaveTask = autoSaveManager.StartAutoSaveAsync(SaveAsync, TimeSpan.FromSeconds(10));
        _locationChangingRegistration = NavManager.RegisterLocationChangingHandler(HandleLocationChangingAsync);
    }

    /// <summary>
    /// Runs after OnInitialized. Once the window size is known, the navigation panel starts open
    /// only on wide windows. Dispose removes the HandleResize subscription.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();

        await WindowSizeService.InitializeAsync();
        IsNavigationPanelVisible = WindowSizeService.IsWideWindow;
        WindowSizeService.OnResize += HandleResize;

        // When the service reports the "checksheet" tutorial should be shown, it starts after a
        // one-second delay.
        if (await TutorialService.ShouldShowTutorialAsync("checksheet"))
        {
            await Task.Delay(1000);
            await TutorialService.SafeStartTutorialAsync("checksheet", false);
        }
    }

    /// <summary>
    /// Set once in OnInitialized from the state manager and edited in place by the form and the
    /// grade button. Auto-save, the location handler and Dispose all save this same instance.
    /// </summary>
    public Checksheet Checksheet { get; set; } = null!;

    /// <summary>
    /// Dialog helper supplied by an ancestor as a cascading value; used for alerts and
    /// confirmations.
    /// </summary>
    [CascadingParameter]
    public DialogFactory Dialogs { get; set; } = null!;

    /// <summary>
    /// On narrow windows at most one of the two panels is open, which the toggles, HandleResize and
    /// ResizeTextArea enforce; wide windows allow both.
    /// </summary>
    private bool IsNavigationPanelVisible { get; set; }
    private bool IsDocumentListVisible { get; set; }
    /// <summary>
    /// True while scrolling goes down on a narrow window; the render methods fade both toggle
    /// buttons out while it is set.
    /// </summary>
    private bool AreNavButtonsHidden { get; set; }
    /// <summary>
    /// Shows the scroll hint; set in OnAfterRenderAsync and cleared by DismissScrollHint.
    /// </summary>
    private bool ShowScrollHint { get; set; }

    /// <summary>
    /// When the window becomes narrow with both panels open, the document list closes and the
    /// navigation panel stays, restoring the one-panel rule. StateHasChanged runs on every resize
    /// because this event is not a Blazor event callback and would not rerender otherwise.
    /// </summary>
    private void HandleResize(bool isWideWindow, WindowDimensions dimensions)
    {
        if (!isWideWindow && IsNavigationPanelVisible && IsDocumentListVisible)
        {
            IsDocumentListVisible = false;
        }
        StateHasChanged();
    }

    /// <summary>
    /// Bound as an event callback, so Blazor rerenders after it returns. Opening the navigation
    /// panel on a narrow window closes the document list; closing it leaves the other panel
    /// unchanged.
    /// </summary>
    private void ToggleNavigationPanel()
    {
        IsNavigationPanelVisible = !IsNavigationPanelVisible;

        if (IsNavigationPanelVisible && !WindowSizeService.IsWideWindow)
        {
            IsDocumentListVisible = false;
        }
    }

    /// <summary>
    /// Matches ToggleNavigationPanel: opening the list on a narrow window closes the navigation
    /// panel.
    /// </summary>
    private void ToggleDocumentList()
    {
        IsDocumentListVisible = !IsDocumentListVisible;

        if (IsDocumentListVisible && !WindowSizeService.IsWideWindow)
        {
            IsNavigationPanelVisible = false;
        }
    }

    /// <summary>
    /// The page JavaScript module calls this through the DotNetObjectReference passed to
    /// setupScrollDetection. Example: on a narrow window, a scroll-down report with the buttons
    /// shown sets AreNavButtonsHidden to true and rerenders; a second scroll-down report changes
    /// nothing and skips the rerender.
    /// </summary>
    [JSInvokable]
    public void OnScrollDirectionChanged(bool isScrollingDown)
    {
        // Wide windows always show the buttons, so any hidden state left over from a narrow width
        // is cleared here.
        if (WindowSizeService.IsWideWindow)
        {
            if (AreNavButtonsHidden)
            {
                AreNavButtonsHidden = false;
                // InvokeAsync runs StateHasChanged on the component's dispatcher, since this
                // method is entered from JavaScript rather than from a Blazor event.
                InvokeAsync(StateHasChanged);
            }
            return;
        }

        var shouldHide = isScrollingDown;
        if (AreNavButtonsHidden != shouldHide)
        {
            AreNavButtonsHidden = shouldHide;
            InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Hides the hint at once and asks the module to remember that it was seen, so later visits on
    /// narrow windows skip it. If the module is missing or disposed, only this page's flag changes.
    /// </summary>
    private async Task DismissScrollHint()
    {
        ShowScrollHint = false;
        if (!_disposed && _pageJs != null)
        {
            try
            {
                await _pageJs.InvokeVoidAsync("markScrollHintSeen");
            }
            catch (ObjectDisposedException)
            {
                // JS module already disposed
            }
        }
        // Explicit rerender after the awaited JS call; the hint is hidden even when an
        // ObjectDisposedException was swallowed.
        StateHasChanged();
    }

    /// <summary>
    /// JS interop is available only after rendering. The module imports, messenger registration and
    /// scroll setup therefore happen once, on the first render.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _pageJs = await JS.InvokeAsync<IJSObjectReference>("import",
                "./Pages/ChecksheetPage.razor.js");
            _scrollToIdModule = await JS.InvokeAsync<IJSObjectReference>("import",
                "./js/scrollToId.js");

            // All handlers use this page as recipient and are removed by UnregisterAll in Dispose.
            // A taken photo triggers a rerender, so the header recounts photos. A size-allocation
            // message resizes text areas. A protection type change triggers a rerender.
            WeakReferenceMessenger.Default.Register<PhotoTakenMessage>(this, (recipient, message) => StateHasChanged());
            WeakReferenceMessenger.Default.Register<OnSizeAllocatedMessage>(this, ResizeTextArea);
            WeakReferenceMessenger.Default.Register<ProtectionTypeChangedMessage>(this, UpdateIqsList);

            // Opens the first panel-bar item, then connects scroll detection that calls back into
            // OnScrollDirectionChanged.
            await _pageJs.InvokeVoidAsync("clickFirstPanelBarItem");
            var dotNetRef = DotNetObjectReference.Create(this);
            await _pageJs.InvokeVoidAsync("setupScrollDetection", dotNetRef);

            // The hint is considered only on narrow windows. StateHasChanged is needed because
            // changes made in OnAfterRenderAsync do not trigger a render on their own.
            if (!WindowSizeService.IsWideWindow)
            {
                var hasSeenHint = await _pageJs.InvokeAsync<bool>("hasSeenScrollHint");
                if (!hasSeenHint)
                {
                    ShowScrollHint = true;
                    StateHasChanged();
                }
            }
        }
    }

    /// <summary>
    /// Messenger handlers return void, so this method is async void and must not let exceptions
    /// escape; each failure is reported to Sentry instead.
    /// </summary>
    private async void ResizeTextArea(object recipient, OnSizeAllocatedMessage message)
    {
        if (_disposed || _pageJs == null)
        {
            return;
        }
        try
        {
            await _pageJs.InvokeVoidAsync("resizeTextArea");
            // Applies the same one-panel rule as HandleResize, since a size change can leave both
            // panels open on a narrow window.
            if (!WindowSizeService.IsWideWindow && IsNavigationPanelVisible && IsDocumentListVisible)
            {
                IsDocumentListVisible = false;
            }
            StateHasChanged();
        }
        catch (Exception ex)
        {
            // PushScope confines the Warning level to this one capture; disposing the scope
            // restores the previous level for later events.
            using (Sentry.SentrySdk.PushScope())
            {
                Sentry.SentrySdk.ConfigureScope(scope => scope.Level = Sentry.SentryLevel.Warning);
                Sentry.SentrySdk.CaptureException(ex);
            }
        }
    }

    /// <summary>
    /// Rerenders the page on a protection type change; the message content is not read.
    /// </summary>
    private void UpdateIqsList(object recipient, ProtectionTypeChangedMessage message)
    {
        StateHasChanged();
    }

    /// <summary>
    /// Scrolls the form to the element with the given id. Every exception is swallowed, so a failed
    /// scroll is silent and never reaches the click handlers that call it.
    /// </summary>
    private async Task ScrollToAsync(string id)
    {
        if (_disposed || _scrollToIdModule == null)
        {
            return;
        }
        try
        {
            await _scrollToIdModule.InvokeVoidAsync("ChecksheetScrollToSection", id);
        }
        catch (ObjectDisposedException) { }
        catch (JSDisconnectedException) { }
        catch (Exception) { }
    }

    /// <summary>
    /// The lookup uses both the section tree and the current grade; the field's Id string is the
    /// scroll target.
    /// </summary>
    private async Task NextInspection_OnClicked()
    {
        var field = ChecksheetNavigationHelper.GetNextTodoInspection(Checksheet.Sections, Checksheet.Grade);
        if (field != null)
        {
            await ScrollToAsync(field.Id.ToString());
        }
    }

    /// <summary>
    /// The clicked item is cast to ChecksheetSection, and its Id string is the element id to scroll
    /// to.
    /// </summary>
    private async Task OnChecksheetSectionClick(PanelBarItemClickEventArgs args)
    {
        var section = args.Item as ChecksheetSection;
        await ScrollToAsync(section.Id.ToString());
    }

    /// <summary>
    /// Advances to the next grade from ChecksheetNavigationHelper and recomputes field visibility.
    /// For grade "D" only, it then clicks the inspection-questions item through JavaScript.
    /// </summary>
    private async Task RotateInspectionType()
    {
        Checksheet.Grade = ChecksheetNavigationHelper.GetNextGrade(Checksheet.Grade);
        InspectionQuestionHelper.UpdateFieldVisibility(Checksheet);
        await ScrollIfDetailed(Checksheet.Grade);
    }

    /// <summary>
    /// Returns without calling JS when the grade is anything but "D" or the module is gone; only
    /// ObjectDisposedException is caught.
    /// </summary>
    private async Task ScrollIfDetailed(string grade)
    {
        if (grade != "D" || _disposed || _pageJs == null)
        {
            return;
        }
        try
        {
            await _pageJs.InvokeVoidAsync("clickInspectionQuestionsItem");
        }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Only InvalidOperationException is caught and reported. Other exceptions propagate to the
    /// caller: the auto-save loop, the navigation handler or a button handler.
    /// </summary>
    private async Task SaveAsync()
    {
        try
        {
            await autoSaveManager.SaveAsync(Checksheet);
        }
        catch (InvalidOperationException ex)
        {
            Sentry.SentrySdk.CaptureException(ex);
        }
    }

    /// <summary>
    /// Navigates to the workpack only if SaveAsync returns without throwing. The navigation also
    /// triggers HandleLocationChangingAsync, so the checksheet is saved a second time.
    /// </summary>
    private async Task SaveAndExit_Clicked()
    {
        try
        {
            await SaveAsync();
            NavManager.NavigateTo($"/workpack/{Checksheet.WorkpackId}");
        }
        catch (Exception ex)
        {
            Sentry.SentrySdk.CaptureException(ex);
        }
    }

    /// <summary>
    /// Saves on each client-side navigation but never calls PreventNavigation, so navigation always
    /// goes ahead even when the save fails; failures are only reported to Sentry.
    /// </summary>
    private async ValueTask HandleLocationChangingAsync(LocationChangingContext context)
    {
        // Skips the save when no checksheet is set.
        if (Checksheet == null)
        {
            return;
        }
        try
        {
            await SaveAsync();
        }
        catch (Exception ex)
        {
            Sentry.SentrySdk.CaptureException(ex);
        }
    }

    /// <summary>
    /// Saves first and then passes the checksheet and the current URI to the camera. If the save
    /// throws anything but InvalidOperationException, the camera is not started.
    /// </summary>
    private async Task StartCameraAsync()
    {
        await SaveAsync();
        WindowsMgmtService.StartCamera(Checksheet, NavManager.Uri);
    }

    /// <summary>
    /// Three outcomes: with photos, it saves and opens the photo window. With no photos and a
    /// non-inspecting status, it shows only an alert. With no photos while inspecting, it offers to
    /// start the camera.
    /// </summary>
    private async Task ViewPhoto_OnClicked()
    {
        var photosExist = await Db.Photos.AsNoTracking()
            .AnyAsync(photo => ((ChecksheetPhoto)photo).ChecksheetId == Checksheet.Id);
        if (photosExist)
        {
            await SaveAsync();
            // The window path is built from the catalog Id and the checksheet Id.
            WindowsMgmtService.OpenWindow($"/photos/{Checksheet.Catalog.Id}/{Checksheet.Id}");
        }
        else
        {
            if (!Checksheet.Status.IsInspecting())
            {
                await Dialogs.AlertAsync("No photos have been taken for this checksheet.", "No photos");
            }
            else if (await Dialogs.ConfirmAsync("Do you want to take some photos?", "No photos"))
            {
                await StartCameraAsync();
            }
        }
    }
    /// <summary>
    /// Visibility of the attach dialog; RenderAttachWindow reads it on each render.
    /// </summary>
    private bool _isAttachPopupVisible = false;

    /// <summary>
    /// Bound as an event callback, so setting the flag is enough: Blazor rerenders and the window
    /// opens.
    /// </summary>
    private void AttachDocument_OnClicked()
    {
        _isAttachPopupVisible = true;
    }

    /// <summary>
    /// Closes the dialog before the gallery picker starts, then passes the result to
    /// HandleAttachmentResultAsync.
    /// </summary>
    private async Task AttachPhotoTile_OnClicked()
    {
        _isAttachPopupVisible = false;

        var result = await attachmentService.AttachPhotoFromGalleryAsync(Checksheet);
        await HandleAttachmentResultAsync(result);
    }

    private async Task AttachDocumentTile_OnClicked()
    {
        _isAttachPopupVisible = false;

        var result = await attachmentService.AttachDocumentFromFilesAsync(Checksheet);
        await HandleAttachmentResultAsync(result);
    }

    /// <summary>
    /// A cancelled result does nothing, and a failure shows the result's own message and title. On
    /// success the document list opens and the page rerenders before the success alert, because the
    /// alert waits for the user.
    /// </summary>
    private async Task HandleAttachmentResultAsync(AttachmentResult result)
    {
        if (result.IsCancelled)
        {
            return;
        }

        if (!result.IsSuccess)
        {
            await Dialogs.AlertAsync(result.ErrorMessage, result.ErrorTitle);
            return;
        }

        IsDocumentListVisible = true;
        StateHasChanged();

        await Dialogs.AlertAsync("Attachment added successfully.", "Success");
    }

    /// <summary>
    /// The synchronous part marks the page disposed and unsubscribes from navigation, messenger and
    /// resize events. It also moves the JS module references into locals, so any handler still
    /// running reads null fields. The rest runs on a background task that Dispose does not wait
    /// for: stop and drain auto-save, final save, detach, JS cleanup, then module disposal.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;

        _locationChangingRegistration?.Dispose();
        WeakReferenceMessenger.Default.UnregisterAll(this);
        WindowSizeService.OnResize -= HandleResize;

        var pageJs = _pageJs;
        var scrollToIdModule = _scrollToIdModule;

        _pageJs = null;
        _scrollToIdModule = null;

        // The task is discarded, so Dispose returns immediately; Task.Run keeps the async cleanup
        // off the caller's thread.
        _ = Task.Run(async () =>
        {
            try
            {
                // Stops the timer loop and waits at most 10 seconds for the running loop to
                // finish. Only then does the final save run; a loop still saving after that holds
                // the save semaphore, so the final save waits for it and does not overlap.
                autoSaveManager.StopAutoSave();
                if (_autoSaveTask != null && !_autoSaveTask.IsCompleted)
                {
                    try
                    {
                        await _autoSaveTask.WaitAsync(TimeSpan.FromSeconds(10));
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }

                // Final save of the in-memory checksheet after the loop has stopped; an
                // ObjectDisposedException or InvalidOperationException skips it without
                // rethrowing.
                if (Checksheet != null)
                {
                    try
                    {
                        await autoSaveManager.SaveAsync(Checksheet);
                    }
                    catch (ObjectDisposedException)
                    {
                        // DbContext already disposed, can't save
                    }
                    catch (InvalidOperationException)
                    {
                        // Discard rather than crash background thread
                    }
                }

                // Detaching runs only after the final save has finished or failed.
                if (Checksheet != null)
                {
                    try
                    {
                        await stateManager.DetachChecksheetAsync(Checksheet);
                    }
                    catch (ObjectDisposedException)
                    {
                        // Context already disposed
                    }
                }

                // Scroll detection is cleaned up before the module is disposed, since the cleanup
                // call needs a live module reference.
                if (pageJs != null)
                {
                    try
                    {
                        await pageJs.InvokeVoidAsync("cleanupScrollDetection");
                    }
                    catch (ObjectDisposedException)
                    {
                        // Renderer already disposed, JSRuntime can't complete cleanup
                    }
                    catch (JSDisconnectedException)
                    {
                        // Circuit disconnected
                    }
                    // Disposal is attempted even when the cleanup call threw one of the caught
                    // exceptions.
                    try
                    {
                        await pageJs.DisposeAsync();
                    }
                    catch (ObjectDisposedException)
                    {
                        // JSRuntime already disposed
                    }
                }

                if (scrollToIdModule != null)
                {
                    try
                    {
                        await scrollToIdModule.DisposeAsync();
                    }
                    catch (ObjectDisposedException)
                    {
                        // JSRuntime already disposed
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                // Renderer disposed before we could do async cleanup - discard silently
            }
        });
    }
}

using CommunityToolkit.Mvvm.Messaging;
using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.Misc;
using LorraTix.Messages;
using LorraTix.Models.UI;
using LorraTix.Services.Navigation;
using LorraTix.Services.UI;
using LorraTix.Utilities;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using System.Linq.Expressions;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.DataSource;
using Telerik.DataSource.Extensions;
using Telerik.FontIcons;

namespace LorraTix.Components.Workpacks;

/// <summary>
/// Implements IDisposable so that Dispose can unregister the messenger and resize handlers and save
/// grid and selection state when the component leaves the page.
/// </summary>
public class ChecksheetsGrid : ComponentBase, IDisposable
{
    // --- State & parameters ---
    private IEnumerable<Checksheet> _selectedChecksheets = [];
    // Stable selection state: persisted IDs (accurate across paginated reads & Select‑All)
    private HashSet<Guid> _selectedChecksheetIds = [];
    /// <summary>
    /// When true, Tag No cells clip from the start, so the end of a long tag stays visible; the
    /// button in the column header toggles it.
    /// </summary>
    private bool _trimTagNoFromLeft;
    /// <summary>
    /// Distinct Area values for the whole workpack, used by the Area filter combo box; loaded when
    /// the catalog changes and in OnGridStateInit while it is still empty.
    /// </summary>
    private IEnumerable<string> _allAreas = [];

    // Selection state
    private bool _isAllSelected;
    /// <summary>
    /// Total row count from the latest OnGridRead. It stays zero before the first read, and in that
    /// case select-all is never reported as complete.
    /// </summary>
    private int _totalFilteredCount;
    /// <summary>
    /// Each read uses AsNoTracking and returns new instances, so page selections are compared by Id
    /// through this comparer rather than by reference.
    /// </summary>
    private readonly ChecksheetEqualityComparer _checksheetComparer = new();

    /// <summary>
    /// Backing field for IsShowingSelection; the property setter rebinds the grid when the value
    /// changes.
    /// </summary>
    private bool _isShowingSelection;

    /// <summary>
    /// Parameter values seen by the previous OnParametersSetAsync, compared with the current ones
    /// to decide whether to rebind; Guid.Empty means no catalog has been seen yet.
    /// </summary>
    private Guid _lastCatalogId;
    private bool _lastIsDocumentFilterOn;
    private bool _lastIsAssociatedDeviceFilterOn;
    private bool _lastIsViewingTrashcan;
    private bool _lastIsViewingTransferred;

    /// <summary>
    /// The semaphore is static, so OnGridRead runs one at a time across every instance of this
    /// component, not only within one grid. With a count of one, each read waits until the previous
    /// read and its photo-count query finish.
    /// </summary>
    private static readonly SemaphoreSlim _onReadSemaphore = new(1, 1);

    /// <summary>
    /// While true, row double-clicks are ignored; the timer's Elapsed handler sets it back to
    /// false.
    /// </summary>
    private bool _checkboxClicked = false;
    private System.Timers.Timer? _resetCheckboxClickTimer;

    /// <summary>
    /// Entities of the page returned by the latest read. Selection sync uses it to know which rows
    /// are visible, and UpdatePhotoStatus uses it to refresh a row's photos.
    /// </summary>
    private List<Checksheet> GridData { get; set; } = [];
    /// <summary>
    /// Photo counts per checksheet Id for the current page. Ids without photos have no entry
    /// because the counts come from a GroupBy over photos; UpdatePhotoStatus adds or overwrites
    /// entries.
    /// </summary>
    private Dictionary<Guid, int> _currentPagePhotoCounts = new();
    /// <summary>
    /// Set after each rebind so the next OnAfterRenderAsync pass runs the telerikGridSafariFix
    /// script once and then clears the flag.
    /// </summary>
    private bool _pendingSafariFix = false;

    /// <summary>
    /// Snapshot shown in the banner above the grid; null hides the banner.
    /// </summary>
    private LastChecksheetPreview? _lastPreview;

    /// <summary>
    /// These two flags only choose the banner's CSS classes in GetBannerClass, and selected takes
    /// precedence over hover.
    /// </summary>
    private bool _bannerHover;
    private bool _bannerSelected;

    /// <summary>Compare checksheets by Id only, ignoring EF tracking state</summary>
    public class ChecksheetEqualityComparer : IEqualityComparer<Checksheet>
    {
        /// <summary>
        /// Returns true for the same reference, including two nulls. Returns false when only one
        /// side is null. Otherwise only Id decides, so a reloaded instance matches the earlier one.
        /// </summary>
        public bool Equals(Checksheet? x, Checksheet? y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x is null || y is null) return false;
            return x.Id == y.Id;
        }
        /// <summary>
        /// Hashes the Id alone, so the hash agrees with Equals.
        /// </summary>
        public int GetHashCode(Checksheet obj) => obj.Id.GetHashCode();
    }

    /// <summary>
    /// Holds only the columns the banner needs, copied from a projection in
    /// LoadLastOpenedPreviewAsync, so the banner keeps no entity from the context.
    /// </summary>
    private sealed class LastChecksheetPreview
    {
        public Guid Id { get; set; }
        public string TagNo { get; set; } = "";
        public string DisplayedTagNo { get; set; } = "";
        public string Description { get; set; } = "";
        public string Area { get; set; } = "";
        public string Location { get; set; } = "";
        public ChecksheetStatus Status { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsTransferred { get; set; }
        /// <summary>
        /// Set from a database count when the preview loads, and updated in place by
        /// UpdatePhotoStatus when a photo for this Id arrives.
        /// </summary>
        public int PhotosCount { get; set; }
    }

    /// <summary>
    /// Workpack whose checksheets are listed. Every checksheet query filters WorkpackId by it, and
    /// changing it clears the selection in OnParametersSetAsync.
    /// </summary>
    [Parameter]
    public Guid CatalogId { get; set; }

    /// <summary>
    /// When true, any saved grid state is ignored and the default status filter is used, both on
    /// first render and in OnGridStateInit.
    /// </summary>
    [Parameter]
    public bool IsClearFilter { get; set; }

    /// <summary>
    /// Sets the HTML hidden attribute on the root div, so the grid stays rendered and keeps its
    /// state while hidden.
    /// </summary>
    [Parameter] public bool IsHidden { get; set; }
    [Parameter] public bool IsAllColumnsVisible { get; set; }

    /// <summary>
    /// Filters only when SelectedDocsForFilter also has items. A change of this flag triggers a
    /// rebind in OnParametersSetAsync.
    /// </summary>
    [Parameter] public bool IsDocumentFilterOn { get; set; }
    [Parameter] public IEnumerable<Document>? SelectedDocsForFilter { get; set; }

    /// <summary>
    /// Works like the document filter: it needs a non-empty device list, and a change of the flag
    /// causes a rebind.
    /// </summary>
    [Parameter] public bool IsAssociatedDeviceFilterOn { get; set; }
    [Parameter] public IEnumerable<AssociatedDevice>? SelectedAssociatedDevicesForFilter { get; set; }

    /// <summary>
    /// Two-way bound selection for the parent; a parent can bind it with
    /// SelectedChecksheetsChanged.
    /// </summary>
    [Parameter]
    public List<Checksheet> SelectedChecksheets
    {
        // Returns a new list on each read, so callers cannot change the internal sequence through
        // it.
        get => _selectedChecksheets?.ToList() ?? [];
        set
        {
            // SequenceEqual uses the type's default equality here, not the Id comparer. An equal
            // sequence returns early, so a value the parent echoes back does not rebuild the id
            // set.
            if (_selectedChecksheets?.SequenceEqual(value ?? Enumerable.Empty<Checksheet>()) == true)
                return;
            _selectedChecksheets = value ?? Enumerable.Empty<Checksheet>();
            // The id set is replaced by the incoming list's Ids, so ids the parent's list does not
            // contain are dropped from the selection.
            _selectedChecksheetIds = _selectedChecksheets.Select(cs => cs.Id).ToHashSet();
            // Before the first read the count is zero and the select-all flag keeps its value.
            // Example: with 50 filtered rows, 50 ids gives true and 49 gives false.
            if (_totalFilteredCount > 0)
            {
                _isAllSelected = _selectedChecksheetIds.Count == _totalFilteredCount;
                // Update checkbox state asynchronously (don't block)
                _ = Task.Run(async () => await UpdateAllSelectedState());
            }
        }
    }
    /// <summary>
    /// Raised with rows loaded by Id under the current filters, or with an empty list when the
    /// selection is cleared or the catalog changes.
    /// </summary>
    [Parameter] public EventCallback<List<Checksheet>> SelectedChecksheetsChanged { get; set; }

    [CascadingParameter] public DialogFactory Dialogs { get; set; }

    [CascadingParameter] public DialogService DialogService { get; set; }

    /// <summary>
    /// Changing the value rebinds, because BuildFilteredQuery limits rows to the selected ids while
    /// this is true and the set is not empty; setting the same value does nothing.
    /// </summary>
    [Parameter]
    public bool IsShowingSelection
    {
        get => _isShowingSelection;
        set
        {
            if (_isShowingSelection == value) return;
            _isShowingSelection = value;
            GridRef?.Rebind();
        }
    }

    // --- Services / injected ---
    [Inject] private WindowSizeService WindowSizeService { get; set; } = default!;
    [Inject] private InspectionStateService InspectionStateService { get; set; } = default!;
    /// <summary>
    /// One EF context serves every query in the component; queries use AsNoTracking, so each read
    /// produces new entity instances.
    /// </summary>
    [Inject] private InspectionContext Db { get; set; }
    [Inject] private NavigationManager Navigation { get; set; }
    [Inject] private IWindowsManagementService WindowsManagementService { get; set; }
    [Inject] private IJSRuntime JS { get; set; } = default!;

    // --- UI rendering / lifecycle ---
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The JavaScript helpers find the grid through this id, as the "#checksheets-grid-root"
        // selector passed to them.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", "checksheets-grid-root");
        builder.AddAttribute(2, "class", "tw-relative tw-flex-1 tw-min-h-0 tw-h-full tw-min-w-0 tw-w-full");
        builder.AddAttribute(3, "hidden", IsHidden);

        // Last opened checksheet banner
        if (_lastPreview != null)
        {
            // The banner root handles hover, single click and double click; its child controls
            // stop double clicks so that they do not reopen the checksheet.
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", GetBannerClass());
            builder.AddAttribute(7, "title", "Single-click highlights. Double-click anywhere to reopen.");
            // Callbacks created with this component as receiver make it render again after they
            // run, so the click handler below needs no explicit StateHasChanged.
            builder.AddAttribute(8, "onmouseover", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                _bannerHover = true;
                StateHasChanged();
            }));
            builder.AddAttribute(9, "onmouseout", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                _bannerHover = false;
                StateHasChanged();
            }));
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                _bannerSelected = true;
            }));
            // Reads _lastPreview.Id when the double click happens, not when the banner renders.
            builder.AddAttribute(11, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => QuickOpen(_lastPreview.Id)));
            builder.AddMarkupContent(13, "<span class=\"tw-text-xs tw-font-medium tw-text-gray-500 tw-uppercase tw-flex-shrink-0\">Last</span>");

            builder.OpenElement(14, "input");
            builder.AddAttribute(15, "type", "checkbox");
            builder.AddAttribute(16, "class", "k-checkbox k-grid-checkbox telerik-blazor k-rounded-md k-checkbox-md tw-flex-shrink-0");
            // Checked from the id set, so the box matches selections made on pages that are not
            // loaded.
            builder.AddAttribute(17, "checked", _selectedChecksheetIds.Contains(_lastPreview.Id));
            // A checkbox change event carries a boolean in e.Value; any other value counts as
            // unchecked.
            builder.AddAttribute(18, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => QuickToggleSelection(_lastPreview.Id, e.Value as bool? ?? false)));
            // Stops the double click on the checkbox from reaching the banner, so clicking the box
            // quickly does not also navigate.
            builder.AddEventStopPropagationAttribute(19, "ondblclick", true);
            builder.CloseElement();

            builder.OpenElement(22, "span");
            builder.AddAttribute(23, "class", "tw-flex-shrink-0");
            builder.AddEventStopPropagationAttribute(24, "ondblclick", true);
            builder.OpenComponent<TelerikButton>(26);
            builder.AddComponentParameter(27, "Size", "large");
            // Passes a new Checksheet that holds only the Id; ViewPhotos reads nothing else from
            // it.
            builder.AddComponentParameter(28, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => ViewPhotos(new Checksheet { Id = _lastPreview.Id })));
            builder.AddAttribute(29, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(30, "span");
                content.AddAttribute(31, "class", "tw-inline-block tw-min-w-[2.5rem] tw-text-center tw-font-semibold");
                // Shows the count stored in the preview, which UpdatePhotoStatus keeps current.
                content.AddContent(33, _lastPreview.PhotosCount);
                content.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(35, "span");
            builder.AddAttribute(36, "class", "tw-flex-shrink-0");
            // Like the photo button, the camera button stops double clicks so that they do not
            // reopen the checksheet.
            builder.AddEventStopPropagationAttribute(37, "ondblclick", true);
            builder.OpenComponent<TelerikButton>(39);
            builder.AddComponentParameter(40, "Icon", FontIcon.Camera);
            builder.AddComponentParameter(41, "Size", "large");
            builder.AddComponentParameter(42, "FillMode", "flat");
            // The entity passed to the camera holds the Id and WorkpackId only, with WorkpackId
            // taken from CatalogId.
            builder.AddComponentParameter(43, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => StartCamera(new Checksheet { Id = _lastPreview.Id, WorkpackId = CatalogId })));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(45, "span");
            builder.AddAttribute(46, "class", "tw-text-base tw-font-semibold tw-text-gray-800 tw-truncate tw-flex-1 tw-min-w-0");
            builder.AddContent(48, _lastPreview.DisplayedTagNo);
            builder.CloseElement();

            builder.CloseElement();
        }

        // Checksheets grid
        builder.OpenComponent<TelerikGrid<Checksheet>>(49);
        // Each rebind, sort, filter or scroll to a new block goes through OnGridRead; the grid
        // holds no data source of its own.
        builder.AddComponentParameter(50, "OnRead", EventCallback.Factory.Create<GridReadEventArgs>(this, OnGridRead));
        builder.AddComponentParameter(51, "Class", "font-size");
        builder.AddComponentParameter(52, "Size", "sm");
        builder.AddComponentParameter(53, "Sortable", true);
        builder.AddComponentParameter(54, "SelectionMode", GridSelectionMode.Multiple);
        // Holds only entities of the loaded page. Rows on other pages stay selected through the id
        // set, and RestoreSelectionForCurrentPage marks them again when their page loads.
        builder.AddComponentParameter(55, "SelectedItems", _selectedChecksheets);
        builder.AddComponentParameter(56, "SelectedItemsChanged", EventCallback.Factory.Create<IEnumerable<Checksheet>>(this, OnSelectedItemsChanged));
        builder.AddComponentParameter(57, "OnRowDoubleClick", EventCallback.Factory.Create<GridRowClickEventArgs>(this, Checksheet_OnDoubleClick));
        builder.AddComponentParameter(58, "FilterMode", GridFilterMode.FilterRow);
        // Virtual scrolling loads blocks of PageSize rows as the user scrolls, and the fixed
        // RowHeight of 50 lets the grid compute scroll positions.
        builder.AddComponentParameter(59, "ScrollMode", GridScrollMode.Virtual);
        builder.AddComponentParameter(60, "RowHeight", 50m);
        // SetSkipForTargetAsync assumes this same size of 50 when it centres the last opened row.
        builder.AddComponentParameter(61, "PageSize", 50);
        builder.AddComponentParameter(62, "Height", "100%");
        builder.AddComponentParameter(63, "Width", "100%");
        // Each state change is written to InspectionStateService, so filters, sorts and position
        // survive navigation.
        builder.AddComponentParameter(64, "OnStateChanged", EventCallback.Factory.Create<GridStateEventArgs<Checksheet>>(this, OnGridStateChanged));
        // Runs before the grid's first read and can replace the initial state with the saved or
        // the default filter.
        builder.AddComponentParameter(65, "OnStateInit", EventCallback.Factory.Create<GridStateEventArgs<Checksheet>>(this, OnGridStateInit));

        builder.AddAttribute(66, "GridToolBarTemplate", (RenderFragment)(toolbar =>
        {
            toolbar.OpenComponent<StatusFilterToolbar>(67);
            toolbar.AddComponentParameter(68, "IsWideWindow", IsWideWindow);
            toolbar.AddComponentParameter(69, "IsAllColumnsVisible", IsAllColumnsVisible);
            toolbar.AddComponentParameter(70, "VisibilityChanged", EventCallback.Factory.Create<bool>(this, visible =>
            {
                IsAllColumnsVisible = visible;
            }));
            toolbar.AddComponentParameter(71, "OnViewingTrashcanChanged", EventCallback.Factory.Create<bool>(this, UpdateTrashView));
            toolbar.AddComponentParameter(72, "OnViewingTransferredChanged", EventCallback.Factory.Create<bool>(this, UpdateTransferredView));
            toolbar.AddComponentParameter(73, "IsShowingSelection", IsShowingSelection);
            // Counts the id set, so the toolbar's number includes selected rows outside the loaded
            // page.
            toolbar.AddComponentParameter(74, "SelectedCount", _selectedChecksheetIds?.Count ?? 0);
            toolbar.AddComponentParameter(75, "ShowSelectionChanged", EventCallback.Factory.Create<bool>(this, show =>
            {
                IsShowingSelection = show;
            }));
            toolbar.CloseComponent();
        }));

        builder.AddAttribute(76, "GridColumns", (RenderFragment)(columns =>
        {
            // Status indicator
            columns.OpenComponent<GridCommandColumn>(77);
            // Status indicator column: a flat circle button whose CSS class encodes the row's
            // state.
            columns.AddComponentParameter(78, "Resizable", false);
            columns.AddComponentParameter(79, "Width", "40px");
            columns.AddComponentParameter(80, "Title", "");
            columns.AddAttribute(81, "ChildContent", (RenderFragment<object>)(dataItem => cell =>
            {
                var checksheet = (Checksheet)dataItem;
                // Deleted takes precedence over transferred, and either one over the Status-based
                // class built from the enum name.
                var statusClass = checksheet.IsDeleted
                    ? "status-button-deleted"
                    : checksheet.IsTransferred
                        ? "status-button-transferred"
                        : "status-button-" + StringCaseConverters.PascalToSnakeCase(checksheet.Status.ToString());
                cell.OpenComponent<TelerikButton>(82);
                cell.AddComponentParameter(83, "Class", statusClass);
                cell.AddComponentParameter(84, "Size", "sm");
                cell.AddComponentParameter(85, "Icon", FontIcon.Circle);
                cell.AddComponentParameter(86, "FillMode", "flat");
                cell.CloseComponent();
            }));
            columns.CloseComponent();

            // Selection
            columns.OpenComponent<GridCheckboxColumn>(88);
            // The built-in select-all is off. Select-all goes through CheckAll, which JavaScript
            // can reach through the static SelectAllChecksheets, and updateCustomSelectAllCheckbox
            // sets the page's custom checkbox.
            columns.AddComponentParameter(89, "SelectAll", false);
            columns.AddComponentParameter(90, "Width", "50px");
            columns.AddComponentParameter(91, "Resizable", false);
            // Only the checkbox changes selection, so a row double click can open the checksheet
            // without toggling it.
            columns.AddComponentParameter(92, "CheckBoxOnlySelection", true);
            columns.CloseComponent();

            // Photos & camera
            columns.OpenComponent<GridCommandColumn>(94);
            columns.AddComponentParameter(95, "Width", "80px");
            columns.AddComponentParameter(96, "Title", "");
            columns.AddAttribute(97, "ChildContent", (RenderFragment<object>)(dataItem => cell =>
            {
                var checksheet = (Checksheet)dataItem;
                cell.OpenComponent<TelerikStackLayout>(98);
                cell.AddComponentParameter(99, "Orientation", StackLayoutOrientation.Horizontal);
                cell.AddComponentParameter(100, "Class", "photo-button-stack");
                cell.AddAttribute(101, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<TelerikButton>(102);
                    stack.AddComponentParameter(103, "Size", "large");
                    stack.AddComponentParameter(104, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ViewPhotos(checksheet)));
                    stack.AddAttribute(105, "ChildContent", (RenderFragment)(content =>
                    {
                        // For rows missing from the page cache, GetPhotoCount runs a synchronous
                        // database count during rendering.
                        content.AddContent(106, GetPhotoCount(checksheet.Id));
                    }));
                    stack.CloseComponent();

                    stack.OpenComponent<TelerikButton>(108);
                    stack.AddComponentParameter(109, "Icon", FontIcon.Camera);
                    stack.AddComponentParameter(110, "FillMode", "flat");
                    stack.AddComponentParameter(111, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartCamera(checksheet)));
                    stack.CloseComponent();
                }));
                cell.CloseComponent();
            }));
            columns.CloseComponent();

            // Tag No
            columns.OpenComponent<GridColumn>(113);
            columns.AddComponentParameter(114, "Field", "TagNo");
            columns.AddComponentParameter(115, "DefaultFilterOperator", FilterOperator.Contains);
            // With all columns visible the Tag No column narrows to 200px to leave room for the
            // optional columns.
            columns.AddComponentParameter(116, "Width", IsAllColumnsVisible ? "200px" : "300px");
            columns.AddAttribute(117, "HeaderTemplate", (RenderFragment)(header =>
            {
                header.OpenElement(118, "div");
                header.AddAttribute(119, "class", "flex items-center gap-1");
                header.AddMarkupContent(121, "<span>Tag No</span>");
                header.OpenElement(122, "span");
                // Stops the toggle's click from reaching the column header, so the click does not
                // act as a click on this sortable header.
                header.AddEventStopPropagationAttribute(123, "onclick", true);
                header.OpenComponent<TelerikButton>(125);
                header.AddComponentParameter(126, "Icon", _trimTagNoFromLeft ? FontIcon.ArrowLeft : FontIcon.ArrowRight);
                header.AddComponentParameter(127, "FillMode", "flat");
                header.AddComponentParameter(128, "Size", "sm");
                header.AddComponentParameter(129, "Title", _trimTagNoFromLeft
                    ? "Showing end of tag (click to show start)"
                    : "Showing start of tag (click to show end)");
                header.AddComponentParameter(130, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    // No explicit StateHasChanged is needed: the callback's receiver is this
                    // component, so every cell template renders again with the new direction.
                    _trimTagNoFromLeft = !_trimTagNoFromLeft;
                }));
                header.CloseComponent();
                header.CloseElement();
                header.CloseElement();
            }));
            columns.AddAttribute(131, "Template", (RenderFragment<object>)(context => cell =>
            {
                var displayedTagNo = (context as Checksheet)?.DisplayedTagNo;
                // Right-to-left direction puts the clipped side at the start, so text-overflow
                // places the ellipsis before the text and the end of the tag stays visible.
                if (_trimTagNoFromLeft)
                {
                    cell.OpenElement(132, "div");
                    cell.AddAttribute(133, "style", "direction: rtl; text-align: left; overflow: hidden; text-overflow: ellipsis; white-space: nowrap;");
                    cell.OpenElement(135, "bdi");
                    // The bdi element keeps the tag's characters in their own order inside the
                    // right-to-left container.
                    cell.AddContent(137, displayedTagNo);
                    cell.CloseElement();
                    cell.CloseElement();
                    return;
                }
                cell.OpenElement(138, "div");
                cell.AddAttribute(139, "style", "overflow: hidden; text-overflow: ellipsis; white-space: nowrap;");
                cell.AddContent(141, displayedTagNo);
                cell.CloseElement();
            }));
            columns.CloseComponent();

            // Optional columns
            columns.OpenComponent<HideOnSmallScreen>(143);
            columns.AddComponentParameter(144, "IsWideWindow", IsWideWindow);
            columns.AddComponentParameter(145, "IsAllColumnsVisible", IsAllColumnsVisible);
            columns.AddAttribute(146, "ChildContent", (RenderFragment)(optional =>
            {
                optional.OpenComponent<GridColumn>(147);
                optional.AddComponentParameter(148, "Field", "Description");
                optional.AddComponentParameter(149, "DefaultFilterOperator", FilterOperator.Contains);
                optional.AddComponentParameter(150, "Width", IsWideWindow ? "auto" : "500px");
                optional.CloseComponent();

                optional.OpenComponent<GridColumn>(152);
                optional.AddComponentParameter(153, "Field", "Area");
                optional.AddComponentParameter(154, "Width", IsWideWindow ? "auto" : "150px");
                optional.AddAttribute(155, "FilterCellTemplate", (RenderFragment<FilterCellTemplateContext>)(context => filterCell =>
                {
                    filterCell.OpenComponent<TelerikComboBox<string, string>>(156);
                    filterCell.AddComponentParameter(157, "Data", Areas);
                    filterCell.AddComponentParameter(158, "Value", Area);
                    filterCell.AddComponentParameter(159, "Filterable", true);
                    filterCell.AddComponentParameter(160, "FilterOperator", StringFilterOperator.Contains);
                    filterCell.AddComponentParameter(161, "ValueChanged", EventCallback.Factory.Create<string>(this, async (string value) =>
                    {
                        // The picked value goes into the first FilterDescriptor of the column's
                        // filter, so that descriptor must exist at index 0.
                        Area = value;
                        (context.FilterDescriptor.FilterDescriptors[0] as FilterDescriptor)!.Value = Area;
                        // A null or empty pick clears the column filter instead of filtering on an
                        // empty string.
                        if (string.IsNullOrEmpty(Area))
                        {
                            await context.ClearFilterAsync();
                        }
                        else
                        {
                            await context.FilterAsync();
                        }
                    }));
                    filterCell.CloseComponent();
                }));
                optional.CloseComponent();

                optional.OpenComponent<GridColumn>(163);
                optional.AddComponentParameter(164, "Field", "Location");
                optional.AddComponentParameter(165, "DefaultFilterOperator", FilterOperator.Contains);
                optional.AddComponentParameter(166, "Width", IsWideWindow ? "auto" : "400px");
                optional.CloseComponent();
            }));
            columns.CloseComponent();
        }));

        // GridRef is set only once the grid has rendered, so it is null in OnInitializedAsync and
        // in the first OnParametersSetAsync.
        builder.AddComponentReferenceCapture(167, value => GridRef = (TelerikGrid<Checksheet>)value);
        builder.CloseComponent();

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
        // The service is initialized first so IsWideWindow has a value before the first render.
        await WindowSizeService.InitializeAsync();
        IsWideWindow = WindowSizeService.IsWideWindow;

        // These static delegates point at this instance, so JavaScript calls to ShowStatusFilter
        // and SelectAllChecksheets reach whichever instance initialized last.
        ShowStatusFilterAction = OpenFilterSelectionWindow;
        CheckAllAction = CheckAll;
        // Dispose removes this handler.
        WindowSizeService.OnResize += HandleResize;

        // Initialize checkbox click debounce timer
        _resetCheckboxClickTimer = new System.Timers.Timer(500);
        // Runs on a timer thread. It clears the flag and stops the timer, so each start gives a
        // single reset 500 ms later.
        _resetCheckboxClickTimer.Elapsed += (sender, e) =>
        {
            _checkboxClicked = false;
            _resetCheckboxClickTimer?.Stop();
        };

        // Restore selection state from static service if available
        if (InspectionStateService.SelectedChecksheetIds != null &&
            InspectionStateService.SelectedChecksheetIds.Any() &&
            InspectionStateService.CatalogIdForSelectedChecksheetIds == CatalogId)
        {
            // Copied into a new set, so later edits here do not change the service's collection
            // until the selection is persisted again. Ids stored for another catalog are not
            // restored.
            _selectedChecksheetIds = new HashSet<Guid>(InspectionStateService.SelectedChecksheetIds);
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Registered once. The handler passes the message through InvokeAsync, so
            // UpdatePhotoStatus runs on the renderer's dispatcher whatever thread sends it.
            WeakReferenceMessenger.Default.Register<PhotoTakenMessage>(this, (recipient, message) => InvokeAsync(() => UpdatePhotoStatus(recipient, message)));
            await JS.InvokeAsync<IJSObjectReference>("import", "./Components/Workpacks/ChecksheetsGrid.razor.js");
            await JS.InvokeVoidAsync("injectButtons");
            // Errors from the iOS scroll script are swallowed so they cannot stop the rest of the
            // first-render setup.
            try { await JS.InvokeVoidAsync("attachIOSGridScrollClamp", "#checksheets-grid-root"); } catch { }

            // Restore persisted selection FIRST (before loading filter state, which might trigger grid read)
            if (_selectedChecksheetIds.Any())
            {
                // Loads the persisted rows that are still in this catalog and view and sends them
                // to the parent before any grid read happens.
                await RestorePersistedSelection();
            }

            // filter state
            if (InspectionStateService.IsDocumentFilterOn)
            {
                // Filter flags and selections come back from the service, and the entities are
                // reloaded so the filters work with current rows.
                IsDocumentFilterOn = true;
                if (InspectionStateService.SelectedDocumentIdsForFilter != null)
                {
                    // Documents are loaded by their stored Ids; Ids that no longer exist are
                    // simply not found.
                    SelectedDocsForFilter = Db.Documents
                        .Where(d => InspectionStateService.SelectedDocumentIdsForFilter.Contains(d.Id))
                        .ToList();
                }
            }

            if (InspectionStateService.IsAssociatedDeviceFilterOn)
            {
                IsAssociatedDeviceFilterOn = true;
                if (InspectionStateService.SelectedAssociatedDeviceKeysForFilter != null)
                {
                    // A two-stage match: the database query narrows by CatalogId, then the
                    // in-memory step keeps only devices whose Certificate and CatalogId pair
                    // equals a stored key.
                    SelectedAssociatedDevicesForFilter = Db.AssociatedDevices
                        .Where(ad => InspectionStateService.SelectedAssociatedDeviceKeysForFilter.Select(k => k.CatalogId).Contains(ad.CatalogId))
                        .ToList()
                        .Where(ad => InspectionStateService.SelectedAssociatedDeviceKeysForFilter.Any(key =>
                            key.Certificate == ad.Certificate && key.CatalogId == ad.CatalogId))
                        .ToList();
                }
            }

            // The banner loads before the grid state is applied, so both show on the first pass.
            await LoadLastOpenedPreviewAsync();

            // Uses the saved state unless the parent asked for a clear filter or nothing was
            // saved; otherwise the seven-status default filter applies.
            var initialState = (InspectionStateService.ChecksheetGridState is not null && !IsClearFilter)
                ? InspectionStateService.ChecksheetGridState
                : CreateDefaultFilter();

            if (InspectionStateService.LastOpenedChecksheetId.HasValue)
            {
                // Writes a Skip into initialState so the first read lands near the last opened
                // row. The stored Id is cleared afterwards even if the row is not found.
                await SetSkipForTargetAsync(initialState, InspectionStateService.LastOpenedChecksheetId!.Value);
            }

            // SetStateAsync comes before Rebind so that the first read uses the restored filters,
            // sorts and Skip.
            await GridRef!.SetStateAsync(initialState);
            GridRef.Rebind();
            // The Safari fix runs on the next render, after the grid has drawn the rebound rows.
            _pendingSafariFix = true;
        }
        else if (_pendingSafariFix)
        {
            // Any script error is swallowed, and the flag is cleared either way so the fix runs
            // once per rebind.
            try { await JS.InvokeVoidAsync("telerikGridSafariFix", "#checksheets-grid-root"); } catch { }
            _pendingSafariFix = false;
        }
    }

    /// <summary>
    /// Runs on each parameter update. The catalog counts as changed only when a previous catalog
    /// was recorded, so the first call only records values and keeps any selection restored in
    /// OnInitializedAsync.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync();

        // Reset selection when the catalog changes (user switches to another packlist)
        var catalogChanged = _lastCatalogId != Guid.Empty && _lastCatalogId != CatalogId;
        // On a catalog change, the stored selection, the selected ids and the grid's selected
        // entities are reset and the parent is told the list is empty.
        if (catalogChanged)
        {
            InspectionStateService.SelectedChecksheetIds = null;
            InspectionStateService.CatalogIdForSelectedChecksheetIds = null;
            _selectedChecksheets = [];
            _selectedChecksheetIds = [];
            _isAllSelected = false;
            // The parent gets an empty list so its copy of the selection matches the reset.
            await SelectedChecksheetsChanged.InvokeAsync(new List<Checksheet>());
        }

        // Only reload data if relevant parameters changed
        var shouldReload = catalogChanged ||
                          _lastIsDocumentFilterOn != IsDocumentFilterOn ||
                          _lastIsAssociatedDeviceFilterOn != IsAssociatedDeviceFilterOn ||
                          _lastIsViewingTrashcan != IsViewingTrashcan ||
                          _lastIsViewingTransferred != IsViewingTransferred;

        // Update tracking variables
        _lastCatalogId = CatalogId;
        _lastIsDocumentFilterOn = IsDocumentFilterOn;
        _lastIsAssociatedDeviceFilterOn = IsAssociatedDeviceFilterOn;
        _lastIsViewingTrashcan = IsViewingTrashcan;
        _lastIsViewingTransferred = IsViewingTransferred;

        // Pre-load distinct areas for filter on input (memory-efficient)
        if (catalogChanged)
            await LoadDistinctAreasAsync();

        // A rebind happens only when the catalog, either filter flag or either view flag changed.
        // The first call has no GridRef, and the first render does its own rebind. Areas are
        // reloaded only on a catalog change; OnGridStateInit does the first load.
        if (GridRef is not null && shouldReload)
        {
            GridRef.Rebind(); // Forces grid to reload → triggers OnRead
            _pendingSafariFix = true;
        }
    }

    /// <summary>
    /// Public entry for a parent to reload rows with the current grid state; GridRef must already
    /// be set.
    /// </summary>
    public async Task HandleRefreshRequested()
    {
        GridRef.Rebind();
        _pendingSafariFix = true;
        await Task.CompletedTask;
    }

    private async Task RefreshGridAsync()
    {
        //Grid is the real component — it exists and is ready to rebind. Rebind() forces OnRead to fire again with the current state.
        if (GridRef is not null)
        {
            GridRef.Rebind();
            _pendingSafariFix = true;
        }
        else
        {
            // Fallback: if Grid isn't available yet, recompute the data manually
            await OnParametersSetAsync();
        }

        StateHasChanged();
    }


    public void Dispose()
    {
        // Removes the PhotoTakenMessage registration made on first render, so no message reaches a
        // disposed component.
        WeakReferenceMessenger.Default.UnregisterAll(this);

        WindowSizeService.OnResize -= HandleResize;

        // Store grid state (filters, sorting, paging)
        if (GridRef is not null)
        {
            // Saved so that OnGridStateInit and the first render can restore filters, sorts and
            // Skip on return.
            InspectionStateService.ChecksheetGridState = GridRef.GetState();
        }

        // Store selection state (only if something is selected for this catalog)
        if (_selectedChecksheetIds != null && _selectedChecksheetIds.Any())
        {
            // Stores the selection together with its catalog; OnInitializedAsync restores it only
            // for the same CatalogId, and an empty selection clears both values.
            InspectionStateService.SelectedChecksheetIds = _selectedChecksheetIds;
            InspectionStateService.CatalogIdForSelectedChecksheetIds = CatalogId;
        }
        else
        {
            InspectionStateService.SelectedChecksheetIds = null;
            InspectionStateService.CatalogIdForSelectedChecksheetIds = null;
        }

        // Stops the checkbox reset timer; nothing restarts it after disposal.
        _resetCheckboxClickTimer?.Dispose();
    }

    // --- Selection handling ---
    private async Task OnSelectedItemsChanged(IEnumerable<Checksheet> selectedItems)
    {
        // Telerik tells us which items are currently checked/unchecked in the *current page only*
        var selectedList = selectedItems?.ToList() ?? new List<Checksheet>();
        // Ids the grid reports as checked. Ids missing from this set but present on the visible
        // page count as unchecked.
        var currentlyVisibleSelectedIds = selectedList.Select(cs => cs.Id).ToHashSet();

        // Only consider items that are visible right now (prevents clearing selections on other pages)
        var currentlyVisibleIds = GridData.Select(cs => cs.Id).ToHashSet();

        // Example: page rows A, B, C and an id set {A, B, X}; the grid reports {A, C}. B is
        // removed because it is visible and unchecked, C is added, and X from another page stays,
        // giving {A, C, X}.
        _selectedChecksheetIds.RemoveWhere(id => currentlyVisibleIds.Contains(id) && !currentlyVisibleSelectedIds.Contains(id));
        _selectedChecksheetIds.UnionWith(currentlyVisibleSelectedIds);

        // The grid's own entities are kept, so its checkboxes render as reported.
        _selectedChecksheets = selectedList;

        // Update Select All state based on filtered results
        await UpdateAllSelectedState();

        // Persist to static state for cross-navigation persistence
        if (_selectedChecksheetIds.Any())
        {
            InspectionStateService.SelectedChecksheetIds = _selectedChecksheetIds;
            InspectionStateService.CatalogIdForSelectedChecksheetIds = CatalogId;
        }
        else
        {
            InspectionStateService.SelectedChecksheetIds = null;
            InspectionStateService.CatalogIdForSelectedChecksheetIds = null;
        }

        // The parent receives rows loaded by Id under the current filters, which covers selections
        // on other pages and not only the visible entities.
        var result = await GetSelectedChecksheetsAsync();
        await SelectedChecksheetsChanged.InvokeAsync(result);

        // With show-selection on, rebinding drops rows the user just unchecked from the view.
        if (IsShowingSelection)
            GridRef.Rebind();

        StateHasChanged();
    }

    private async Task UpdateAllSelectedState()
    {
        if (_totalFilteredCount > 0)
        {
            // Example: 120 filtered rows with 120 ids gives checked. With 119 ids the flag is
            // false and GetSelectAllIndeterminate reports partial.
            _isAllSelected = _selectedChecksheetIds.Count == _totalFilteredCount;
        }
        else
        {
            // With no rows read yet, or none matching, select-all is always shown unchecked.
            _isAllSelected = false;
        }
        await UpdateCustomSelectAllCheckboxState();
    }

    private async Task RestorePersistedSelection()
    {
        // Query all persisted IDs of the current view from DB, including their photos
        var persistedIds = _selectedChecksheetIds;  // capture
        // Only persisted Ids still in this catalog and in the current trash and transferred view
        // are restored as entities. Other Ids stay in the set but produce no row.
        var restored = await Db.Checksheets
            .AsNoTracking()
            .Where(cs => cs.WorkpackId == CatalogId
                         && cs.IsDeleted == IsViewingTrashcan
                         && cs.IsTransferred == IsViewingTransferred
                         && persistedIds.Contains(cs.Id))
            .Include(cs => cs.Photos)
            .ToListAsync();

        // Only set if changed to avoid loops
        if (!_selectedChecksheets.SequenceEqual(restored, _checksheetComparer))
        {
            // Photos are included with the restored rows, and the parent is notified only when the
            // restored list differs by Id from the current one.
            _selectedChecksheets = restored;
            await SelectedChecksheetsChanged.InvokeAsync(_selectedChecksheets.ToList());
            StateHasChanged();
        }
    }

    private async Task UpdateCustomSelectAllCheckboxState()
    {
        try
        {
            var isAllSelected = GetSelectAllState();
            var isIndeterminate = GetSelectAllIndeterminate();
            // Passes the checked and partial states to the page script. Failures, such as the
            // script not being loaded yet, are only logged.
            await JS.InvokeVoidAsync("updateCustomSelectAllCheckbox", isAllSelected, isIndeterminate);
        }
        catch (Exception ex)
        {
            // Silently fail if JS interop isn't ready yet
            Console.WriteLine($"Error updating custom select all checkbox: {ex.Message}");
        }
    }



    // --- Queries / grid methods ---
    private IQueryable<Checksheet> BuildFilteredQuery(ICollection<IFilterDescriptor>? gridFilters = null)
    {
        // Base query: this workpack, and only rows whose IsDeleted and IsTransferred flags equal
        // the current trash and transferred views.
        var query = Db.Checksheets
            .AsNoTracking()
            .Where(ics => ics.WorkpackId == CatalogId
                       && ics.IsDeleted == IsViewingTrashcan
                       && ics.IsTransferred == IsViewingTransferred);

        // Apply "Show Selection Only" filter
        if (IsShowingSelection && _selectedChecksheetIds.Any())
        {
            // The id set is captured by the query and read when the query runs, so the rows follow
            // the selection at execution time.
            query = query.Where(cs => _selectedChecksheetIds.Contains(cs.Id));
        }

        // Apply Document Filter
        if (IsDocumentFilterOn && SelectedDocsForFilter?.Any() == true)
        {
            var documentIds = SelectedDocsForFilter.Select(d => d.Id).ToList();
            // The document subquery is not materialized; it composes into the outer checksheet
            // query so the database evaluates both together.
            var checksheetIds = Db.Documents
                .AsNoTracking()
                .Where(doc => documentIds.Contains(doc.Id))
                .SelectMany(doc => doc.Checksheet.Select(cs => cs.Id))
                .Distinct();
            query = query.Where(cs => checksheetIds.Contains(cs.Id));
        }

        // Apply Associated Device Filter
        if (IsAssociatedDeviceFilterOn && SelectedAssociatedDevicesForFilter?.Any() == true)
        {
            // Devices match by Certificate only, and the subquery below also limits them to this
            // catalog.
            var selectedCertificates = SelectedAssociatedDevicesForFilter.Select(ad => ad.Certificate).ToList();

            if (selectedCertificates.Count > 0)
            {
                var checksheetIds = Db.AssociatedDevices
                    .AsNoTracking()
                    .Where(ad => ad.CatalogId == CatalogId && selectedCertificates.Contains(ad.Certificate))
                    .SelectMany(ad => ad.Checksheets.Select(cs => cs.Id))
                    .Distinct();
                query = query.Where(cs => checksheetIds.Contains(cs.Id));
            }
        }

        // Apply grid filters (especially for the Area column)
        if (gridFilters != null && gridFilters.Any())
        {
            // Grid filter descriptors, including the Area combo box value, are turned into query
            // conditions by GridFilterUtility.
            query = GridFilterUtility.ApplyFiltering(query, gridFilters);
        }
        return query;
    }

    /// <summary>
    /// Get all filtered checksheets without pagination for bulk operations
    /// </summary>
    private async Task<IEnumerable<Checksheet>> GetAllFilteredChecksheets()
    {
        var state = GridRef?.GetState();
        var filters = state?.FilterDescriptors;
        return await BuildFilteredQuery(filters)
            .Include(cs => cs.Photos)
            .ToListAsync();
    }

    /// <summary>
    /// Gets checksheets that user selected in the grid.
    /// </summary>
    /// <returns>checksheets that user selected in the grid.</returns>
    private async Task<List<Checksheet>> GetSelectedChecksheetsAsync()
    {
        // An empty selection returns an empty list without a database query.
        if (_selectedChecksheetIds == null || !_selectedChecksheetIds.Any()) return new List<Checksheet>();
        var state = GridRef?.GetState();
        var filters = state?.FilterDescriptors;
        // Rows that are selected but no longer pass the current filters or view are left out,
        // though their Ids stay in the id set.
        return await BuildFilteredQuery(filters)
            .Where(cs => _selectedChecksheetIds.Contains(cs.Id))
            .AsNoTracking()
            .ToListAsync();
    }

    private bool IsSelected(Checksheet cs) => _selectedChecksheetIds.Contains(cs.Id);
    /// <summary>
    /// Selects or clears every row matching the current grid filters, persists the result, updates
    /// the custom checkbox and notifies the parent.
    /// </summary>
    private async Task CheckAll(bool isChecked)
    {
        if (isChecked)
        {
            // Get all matching checksheet IDs
            var state = GridRef?.GetState();
            var filters = state?.FilterDescriptors;
            // Ids of all rows that pass the grid's current filters across every page, not only the
            // loaded block.
            var allIds = await BuildFilteredQuery(filters).Select(cs => cs.Id).ToListAsync();

            // Replaces the set, so ids selected earlier that no longer pass the filters are
            // dropped. Only the loaded page's entities go into _selectedChecksheets.
            _selectedChecksheetIds = allIds.ToHashSet();

            // Rebuild _selectedChecksheets for visible items only
            _selectedChecksheets = GridData.Where(cs => _selectedChecksheetIds.Contains(cs.Id)).ToList();
            _isAllSelected = true;
        }
        else
        {
            // Unchecking clears both the entities and the id set, including selections on other
            // pages.
            _selectedChecksheets = Enumerable.Empty<Checksheet>();
            _selectedChecksheetIds.Clear();
            _isAllSelected = false;
        }

        // Persist and notify parent
        if (_selectedChecksheetIds.Any())
        {
            InspectionStateService.SelectedChecksheetIds = _selectedChecksheetIds;
            InspectionStateService.CatalogIdForSelectedChecksheetIds = CatalogId;
        }
        else
        {
            InspectionStateService.SelectedChecksheetIds = null;
            InspectionStateService.CatalogIdForSelectedChecksheetIds = null;
        }

        await UpdateCustomSelectAllCheckboxState();

        // Get all selected checksheets for the callback
        List<Checksheet> allChecksheets;
        if (_selectedChecksheetIds.Any())
        {
            allChecksheets = await GetSelectedChecksheetsAsync();
        }
        else
        {
            allChecksheets = new List<Checksheet>();
        }

        await SelectedChecksheetsChanged.InvokeAsync(allChecksheets);
        StateHasChanged();
    }

    private bool GetSelectAllState()
    {
        return _isAllSelected;
    }

    private bool GetSelectAllIndeterminate()
    {
        // Show indeterminate state when some (but not all) are selected
        return _selectedChecksheetIds.Count > 0 && !_isAllSelected;
    }

    private async Task OnSelectAllChanged(bool isChecked)
    {
        await CheckAll(isChecked);
    }

    private async Task LoadDistinctAreasAsync()
    {
        // Covers the whole workpack regardless of the trash and transferred views, sorted, so the
        // combo box lists every Area present.
        _allAreas = await Db.Checksheets
            .AsNoTracking()
            .Where(cs => cs.WorkpackId == CatalogId)
            .Select(cs => cs.Area)
            .Distinct()
            .OrderBy(area => area)
            .ToListAsync();
    }

    private async Task OnGridRead(GridReadEventArgs args)
    {
        // Waits on the shared static semaphore, so a read that starts while another is running
        // waits until that read finishes.
        await _onReadSemaphore.WaitAsync();
        try
        {
            // BuildFilteredQuery adds the view, selection, document and device conditions.
            // ToDataSourceResultAsync then applies the request's sorting, paging and descriptors
            // and returns the page with its Total.
            var result = await BuildFilteredQuery(args.Request.Filters)
                .ToDataSourceResultAsync(args.Request);

            args.Data = result.Data;
            args.Total = result.Total;
            // The total over all pages feeds the select-all state. The page entities and their
            // photo counts, fetched in one grouped query, are stored next.
            _totalFilteredCount = result.Total;

            // Store entities for this page
            GridData = result.Data.OfType<Checksheet>().ToList();

            // Prefetch photo counts for just this page
            _currentPagePhotoCounts = await Db.Photos.OfType<ChecksheetPhoto>().AsNoTracking()
                .Where(p => GridData.Select(cs => cs.Id).Contains(p.ChecksheetId))
                .GroupBy(p => p.ChecksheetId)
                .Select(g => new { ChecksheetId = g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.ChecksheetId, x => x.Count);

            // RESTORE SELECTION
            await RestoreSelectionForCurrentPage();
            // Selection is restored for the page first, so the select-all check compares the final
            // id set with the new total.
            await UpdateAllSelectedState();
        }
        finally
        {
            // Released in finally, so a failed query does not block later reads.
            _onReadSemaphore.Release();
        }
    }

    /// <summary>
    /// Restores grid selection state from the persisted _selectedChecksheetIds set for the current page.
    /// </summary>
    private async Task RestoreSelectionForCurrentPage()
    {
        if (_selectedChecksheetIds.Any())
        {
            // Entities on this page whose Ids are selected, so the grid checks them.
            var selectedOnPage = GridData.Where(cs => _selectedChecksheetIds.Contains(cs.Id)).ToList();
            // Compared by Id with the current entities, so the parent is notified and the
            // component re-renders only when the page's selection really differs.
            if (!_selectedChecksheets.SequenceEqual(selectedOnPage, _checksheetComparer))
            {
                _selectedChecksheets = selectedOnPage;
                var result = await GetSelectedChecksheetsAsync();
                await SelectedChecksheetsChanged.InvokeAsync(result);
                StateHasChanged();
            }
        }
        else if (_selectedChecksheets.Any())
        {
            // An empty id set with leftover entities clears them and sends the parent an empty
            // list.
            _selectedChecksheets = Enumerable.Empty<Checksheet>();
            await SelectedChecksheetsChanged.InvokeAsync(new List<Checksheet>());
            StateHasChanged();
        }
    }

    /// <summary>
    /// The page cache is tried first. Rows with no photos are missing from it, so they fall through
    /// to a direct count on each render.
    /// </summary>
    private int GetPhotoCount(Guid checksheetId)
    {
        // Fast path: from our last-page cache (which is synced to real DB state by UpdatePhotoStatus)
        if (_currentPagePhotoCounts != null &&
            _currentPagePhotoCounts.TryGetValue(checksheetId, out int count))
        {
            return count;
        }

        // Fallback: query DB directly (covers item not on current page, or new item without photos)
        try
        {
            // A synchronous count, because rendering cannot await.
            return Db.Photos
                .OfType<ChecksheetPhoto>()
                .AsNoTracking()
                .Count(p => p.ChecksheetId == checksheetId);
        }
        catch
        {
            // Any query failure shows a count of zero instead of breaking the render.
            return 0;
        }
    }

    // Single-row preview banner
    private async Task LoadLastOpenedPreviewAsync()
    {
        try
        {
            // The stored Id of the last opened checksheet; when there is none the banner is
            // hidden.
            var id = InspectionStateService.LastOpenedChecksheetId;
            if (!id.HasValue)
            {
                _lastPreview = null;
                return;
            }
            // Projects only the banner columns, so no full entity or photos are loaded.
            var cs = await Db.Checksheets
                .AsNoTracking()
                .Where(cs => cs.Id == id.Value)
                .Select(cs => new
                {
                    cs.Id,
                    cs.TagNo,
                    cs.DisplayedTagNo,
                    cs.Description,
                    cs.Area,
                    cs.Location,
                    cs.Status,
                    cs.IsDeleted,
                    cs.IsTransferred
                })
                .FirstOrDefaultAsync();

            // An Id whose checksheet no longer exists hides the banner.
            if (cs == null)
            {
                _lastPreview = null;
                return;
            }

            // Counted separately, so the banner shows a number without loading the photos.
            var photosCount = await Db.Photos
                .OfType<ChecksheetPhoto>()
                .AsNoTracking()
                .CountAsync(p => p.ChecksheetId == id.Value);

            _lastPreview = new LastChecksheetPreview
            {
                Id = cs.Id,
                TagNo = cs.TagNo,
                DisplayedTagNo = cs.DisplayedTagNo,
                Description = cs.Description,
                Area = cs.Area,
                Location = cs.Location,
                Status = cs.Status,
                IsDeleted = cs.IsDeleted,
                IsTransferred = cs.IsTransferred,
                PhotosCount = photosCount
            };
        }
        catch (Exception ex)
        {
            // On error the message is only logged, and _lastPreview keeps whatever value it had.
            Console.WriteLine($"LoadLastOpenedPreviewAsync error: {ex.Message}");
        }
    }

    private string GetBannerClass()
    {
        // Shared layout classes; the prefix in front of them picks the background and border for
        // the selected, hovered or plain state.
        const string baseClasses = "tw-border tw-rounded-lg tw-mb-2 tw-px-4 tw-py-2 tw-min-h-[50px] tw-flex tw-items-center tw-gap-4 tw-w-full tw-shadow-sm";
        if (_bannerSelected)
        {
            return "!tw-bg-completed-color/25 tw-border-completed-color/40 " + baseClasses;
        }
        if (_bannerHover)
        {
            return "tw-bg-green-50 tw-border-green-200 " + baseClasses;
        }
        return "tw-bg-white tw-border-gray-200 " + baseClasses;
    }

    private async Task QuickSelect(Guid id)
    {
        try
        {
            // Loads the row to add it to the entity list; an unknown Id changes nothing.
            var cs = await Db.Checksheets.AsNoTracking().FirstOrDefaultAsync(cs => cs.Id == id);
            if (cs == null) return;
            // Adding an Id that is already selected leaves the set unchanged, and the parent is
            // notified only when the entity list grows.
            _selectedChecksheetIds.Add(id);
            var current = _selectedChecksheets.ToList();
            var alreadyInList = current.Any(x => x.Id == id);
            if (!alreadyInList)
            {
                current.Add(cs);
                _selectedChecksheets = current;
                await SelectedChecksheetsChanged.InvokeAsync(current);
            }
            StateHasChanged();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"QuickSelect error: {ex.Message}");
        }
    }

    private void QuickOpen(Guid id)
    {
        // Recording the Id lets the grid scroll back near this row and show it in the banner when
        // the user returns.
        InspectionStateService.LastOpenedChecksheetId = id;
        Navigation.NavigateTo($"/checksheet/{id}");
    }

    private async Task QuickToggleSelection(Guid id, bool isChecked)
    {
        if (isChecked)
        {
            await QuickSelect(id);
        }
        else
        {
            // Removes the Id even if its entity is not in the list; the parent is notified only
            // when an entity was removed.
            _selectedChecksheetIds.Remove(id);
            var current = _selectedChecksheets.ToList();
            var existing = current.FirstOrDefault(x => x.Id == id);
            if (existing != null)
            {
                current.Remove(existing);
                _selectedChecksheets = current;
                await SelectedChecksheetsChanged.InvokeAsync(current);
            }
            StateHasChanged();
        }
    }

    /// <summary>
    /// "Return to last opened" logic.
    /// Computes desired Skip from current filter/sort state and rebinds grid directly.
    /// Clears LastOpenedChecksheetId afterwards.
    /// </summary>
    private async Task RestoreScrollToLastOpenedIfAny()
    {
        try
        {
            var targetId = InspectionStateService.LastOpenedChecksheetId;
            if (!targetId.HasValue || GridRef == null) return;

            var state = GridRef.GetState() ?? new GridState<Checksheet>();
            var query = BuildFilteredQuery(state.FilterDescriptors);

            if (state.SortDescriptors?.Any() == true)
            {
                bool first = true;
                foreach (var sort in state.SortDescriptors)
                {
                    if (first)
                    {
                        query = sort.SortDirection == ListSortDirection.Ascending
                            ? query.ApplySortAscending(sort.Member)
                            : query.ApplySortDescending(sort.Member);
                        first = false;
                    }
                    else
                    {
                        query = sort.SortDirection == ListSortDirection.Ascending
                            ? query.ApplyThenByAscending(sort.Member)
                            : query.ApplyThenByDescending(sort.Member);
                    }
                }
            }

            var ids = await query.AsNoTracking().Select(cs => cs.Id).ToListAsync();
            int index = ids.FindIndex(id => id == targetId.Value);
            if (index < 0) return;

            int pageSize = 50;
            state.Skip = Math.Max(index - (pageSize / 2), 0);

            await InvokeAsync(async () =>
            {
                await GridRef!.SetStateAsync(state);
                GridRef.Rebind();
                _pendingSafariFix = true;
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"RestoreScrollToLastOpenedIfAny error: {ex.Message}");
        }
        finally
        {
            // Always clear (one-time use)
            InspectionStateService.LastOpenedChecksheetId = null;
        }
    }

    /// <summary>
    /// Computes the correct Skip based on filters, sorts, and target ID and writes it into the given grid state.
    /// This avoids state timing issues with Telerik's async binding.
    /// Clears LastOpenedChecksheetId afterwards.
    /// </summary>
    private async Task SetSkipForTargetAsync(GridState<Checksheet> state, Guid targetId)
    {
        try
        {
            // Rebuilds the grid's query from the state's filters, then applies its sorts: the
            // first as the primary order and the rest as ThenBy.
            var query = BuildFilteredQuery(state.FilterDescriptors);

            if (state.SortDescriptors?.Any() == true)
            {
                bool first = true;
                foreach (var sort in state.SortDescriptors)
                {
                    if (first)
                    {
                        query = sort.SortDirection == ListSortDirection.Ascending
                            ? query.ApplySortAscending(sort.Member)
                            : query.ApplySortDescending(sort.Member);
                        first = false;
                    }
                    else
                    {
                        query = sort.SortDirection == ListSortDirection.Ascending
                            ? query.ApplyThenByAscending(sort.Member)
                            : query.ApplyThenByDescending(sort.Member);
                    }
                }
            }

            // Loads every matching Id in the grid's order to find the target's position.
            var ids = await query.AsNoTracking().Select(cs => cs.Id).ToListAsync();
            int index = ids.FindIndex(id => id == targetId);
            // A target missing from the filtered view leaves Skip unchanged, and the finally block
            // still clears the stored Id.
            if (index < 0) return;

            int pageSize = 50;
            // Centres the target in a 50-row page. Example: index 80 gives Skip 55, and index 10
            // gives max(-15, 0) = 0.
            state.Skip = Math.Max(index - (pageSize / 2), 0);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"SetSkipForTargetAsync error: {ex.Message}");
        }
        finally
        {
            // Always clear (one-time use)
            InspectionStateService.LastOpenedChecksheetId = null;
        }
    }

    /// <summary>
    /// Static entry point for JavaScript; it calls the delegate set by the most recently
    /// initialized instance.
    /// </summary>
    [JSInvokable]
    public static async Task ShowStatusFilter() => await ShowStatusFilterAction();

    /// <summary>
    /// Static entry point for JavaScript that forwards to CheckAll on the most recently initialized
    /// instance.
    /// </summary>
    [JSInvokable]
    public static async Task SelectAllChecksheets(bool isChecked) => await CheckAllAction(isChecked);


    /// <summary>
    /// Triggered when the grid state changes (filters, sorting, paging, column changes).
    /// Persists the current state to InspectionStateService so it can be restored when navigating back.
    /// </summary>
    private async Task OnGridStateChanged(GridStateEventArgs<Checksheet> args)
    {
        // Overwrites the saved state on every change, so the last filters, sorts and position are
        // what a return visit restores.
        InspectionStateService.ChecksheetGridState = args.GridState;
    }

    /// <summary>
    /// Chooses the grid's starting state: the saved one unless a clear filter was requested;
    /// otherwise the default filter when the grid starts with no filters.
    /// </summary>
    private async Task OnGridStateInit(GridStateEventArgs<Checksheet> args)
    {
        // If user requested fresh start (clicked Refresh in header), always use default state.
        // Otherwise, restore persisted state when it exists (e.g. returning from a checksheet page).
        if (InspectionStateService.ChecksheetGridState is not null && !IsClearFilter)
        {
            args.GridState = InspectionStateService.ChecksheetGridState;
        }
        else if (args.GridState.FilterDescriptors is null or { Count: 0 })
        {
            // A starting state that already has filters is kept as it is.
            args.GridState = CreateDefaultFilter();
        }

        // Loads the Area list for the filter if no catalog change has loaded it yet.
        if (!_allAreas.Any())
        {
            await LoadDistinctAreasAsync();
        }
    }

    /// <summary>
    /// Set by the reference capture after the first render.
    /// </summary>
    private Telerik.Blazor.Components.TelerikGrid<Checksheet> GridRef { get; set; }
    private int TotalCount { get; set; }
    private ICollection<Checksheet> Checksheets { get; set; }
    /// <summary>
    /// Read by the Area combo box as its data.
    /// </summary>
    public IEnumerable<string> Areas => _allAreas;

    /// <summary>
    /// Set through UpdateTrashView. BuildFilteredQuery requires IsDeleted to equal it, so the grid
    /// lists either deleted or non-deleted rows, never both.
    /// </summary>
    public bool IsViewingTrashcan { get; set; }
    public bool IsViewingTransferred { get; set; }

    private bool SelectedAll { get; set; }
    /// <summary>
    /// Value shown in the Area filter combo box; null or empty means no Area filter.
    /// </summary>
    public string Area { get; set; }
    /// <summary>
    /// Static delegates set in OnInitializedAsync, shared by all instances; they back the
    /// JSInvokable entry points.
    /// </summary>
    private static Func<Task> ShowStatusFilterAction { get; set; }
    private static Func<bool, Task> CheckAllAction { get; set; }

    // Responsive state
    public bool IsWideWindow { get; set; }

    private void HandleResize(bool isWideWindow, WindowDimensions dimensions)
    {
        IsWideWindow = isWideWindow;
        // Resize events are handed to the renderer through InvokeAsync so the re-render runs on
        // its dispatcher.
        InvokeAsync(StateHasChanged);
    }

    private void UpdatePhotoStatus(object recipient, PhotoTakenMessage message)
    {
        // Only the Id of the message's checksheet is used.
        var checksheetId = message.Value.Id;

        // Reload + compute fresh for THIS specific checksheet only.
        // This fixes stale Photos collection / selection mismatch while keeping cards updated correctly.
        var cs = GridData.FirstOrDefault(ics => ics.Id == checksheetId);
        // The cache entry is set or added for this id even when the row is not on the page, so
        // later GetPhotoCount calls read the fresh count. The Register call hands the message to
        // this method on the renderer's dispatcher, where the grid's other uses of Db run too.
        var count = Db.Photos.OfType<ChecksheetPhoto>().AsNoTracking().Count(p => p.ChecksheetId == checksheetId);

        // Update the badge cache with fresh DB count
        _currentPagePhotoCounts[checksheetId] = count;

        if (cs != null)
        {
            // Read without attaching cs: the context may already track another instance of it.
            cs.Photos = Db.Photos.OfType<ChecksheetPhoto>().AsNoTracking()
                          .Where(p => p.ChecksheetId == checksheetId)
                          .ToList();
        }

        // Keeps the banner's count in step with the grid's count for the same checksheet.
        if (_lastPreview != null && _lastPreview.Id == checksheetId)
        {
            _lastPreview.PhotosCount = count;
        }

        // Queues a re-render so both the grid cell and the banner show the new count.
        InvokeAsync(StateHasChanged);
    }

    private async Task UpdateFilteredChecksheets()
    {
        if (GridRef is not null)
        {
            GridRef.Rebind();
            _pendingSafariFix = true;
        }
        else
        {
            StateHasChanged();
        }
    }

    private async Task UpdateTrashView(bool isViewingTrashcan)
    {
        IsViewingTrashcan = isViewingTrashcan;
        // Clears the selection, because the selected ids belong to the view being left and would
        // not match rows in the new one.
        await CheckAll(false);

        if (GridRef is not null)
        {
            GridRef.Rebind(); // Forces grid to reload → triggers OnRead
            _pendingSafariFix = true;
        }
    }

    private async Task UpdateTransferredView(bool isViewingTransferred)
    {
        IsViewingTransferred = isViewingTransferred;
        // The transferred view is handled like the trash view: the selection is cleared first,
        // then the grid rebinds with the new flag.
        await CheckAll(false);

        if (GridRef is not null)
        {
            GridRef.Rebind(); // Forces grid to reload → triggers OnRead
            _pendingSafariFix = true;
        }
    }

    private async Task OpenFilterSelectionWindow()
    {
        // The dialog returns a grid state to apply, or null.
        var result = await DialogService.OpenAsync<GridState<Checksheet>>(typeof(StatusFilterToolbar));

        // A null result, such as a cancelled dialog, leaves the grid unchanged.
        if (result != null)
        {
            await GridRef.SetStateAsync(result);
            GridRef.Rebind();
        }
    }

    private void Checksheet_OnDoubleClick(GridRowClickEventArgs args)
    {
        // Ignores the double click while the checkbox flag is set, so a fast toggle does not
        // navigate.
        if (_checkboxClicked)
            return;

        var checksheet = args.Item as Checksheet;
        // Stores the Id before navigating so the grid can scroll back to this row and show it in
        // the banner.
        InspectionStateService.LastOpenedChecksheetId = checksheet!.Id;
        Navigation.NavigateTo($"/checksheet/{checksheet.Id}");
    }

    private async Task ViewPhotos(Checksheet checksheet)
    {
        // Checks the database, not the cached count, so a photo taken since the last read still
        // opens the photos window.
        if (await Db.Photos.OfType<ChecksheetPhoto>().AsNoTracking().AnyAsync(p => p.ChecksheetId == checksheet.Id))
        {
            // Opens the photos page for this workpack and checksheet through the windows service.
            WindowsManagementService.OpenWindow($"/photos/{CatalogId}/{checksheet.Id}");
        }
        else if (await Dialogs.ConfirmAsync("Do you want to take some photos?", "No photos"))
        {
            // Starts the camera only when there are no photos and the user confirms.
            StartCamera(checksheet);
        }
    }

    private void StartCamera(Checksheet checksheet)
    {
        WindowsManagementService.StartCamera(checksheet, Navigation.Uri);
    }

    private GridState<Checksheet> CreateDefaultFilter()
    {
        // All seven listed statuses are enabled, so the group below gets one equality per status.
        var filters = new Dictionary<ChecksheetStatus, bool>
        {
            [ChecksheetStatus.NotStarted] = true,
            [ChecksheetStatus.InProgress] = true,
            [ChecksheetStatus.Completed] = true,
            [ChecksheetStatus.ReviewInProgress] = true,
            [ChecksheetStatus.ReviewCompleted] = true,
            [ChecksheetStatus.ApprovalInProgress] = true,
            [ChecksheetStatus.ApprovalCompleted] = true
        };

        // Both flags are false, so the second loop adds no descriptor. Deleted and transferred
        // rows are still limited by the view flags in BuildFilteredQuery.
        var flagFilters = new Dictionary<string, bool>
        {
            ["IsTransferred"] = false,
            ["IsDeleted"] = false
        };

        // The status equalities are joined by Or, so a row passes if its Status equals any of the
        // enabled statuses.
        var filterGroup = new CompositeFilterDescriptor
        {
            LogicalOperator = FilterCompositionLogicalOperator.Or
        };

        foreach (var status in filters.Keys.Where(status => filters[status]))
        {
            filterGroup.FilterDescriptors.Add(new FilterDescriptor
            {
                Member = "Status",
                Operator = FilterOperator.IsEqualTo,
                Value = status
            });
        }

        foreach (var flag in flagFilters.Keys.Where(flag => flagFilters[flag]))
        {
            filterGroup.FilterDescriptors.Add(new FilterDescriptor
            {
                Member = flag,
                Operator = FilterOperator.IsEqualTo,
                Value = true
            });
        }


        // The returned state holds only this one filter group; sorts and Skip are left at their
        // defaults.
        return new GridState<Checksheet>
        {
            FilterDescriptors = new List<IFilterDescriptor> { filterGroup }
        };
    }
}

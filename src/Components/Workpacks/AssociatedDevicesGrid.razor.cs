using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Services.IO;
using LorraTix.Services.UI;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.DataSource;
using Telerik.DataSource.Extensions;
// ReSharper disable InconsistentNaming

namespace LorraTix.Components.Workpacks
{
    /// <summary>
    /// Grid displaying all devices associated with a workpack
    /// </summary>
    public class AssociatedDevicesGrid : ComponentBase, IDisposable
    {
        #region Services and Parameters

        [Inject] private IJSRuntime JS { get; set; } = default!;
        [Inject] private WindowSizeService WindowSizeService { get; set; } = default!;
        [Inject] private IPathService PathService { get; set; } = default!;
        [Inject] private IDbContextFactory<InspectionContext> DbFactory { get; set; } = default!;

        [CascadingParameter] public DialogFactory Dialogs { get; set; } = default!;

        [Parameter] public bool IsHidden { get; set; } = false;
        [Parameter] public Guid CatalogId { get; set; } = Guid.Empty;

        [Parameter] public EventCallback<IEnumerable<AssociatedDevice>> SelectedDevicesChanged { get; set; }
        [Parameter] public IEnumerable<AssociatedDevice>? InitialSelectedDevices { get; set; }

        #endregion

        #region Rendering

        private const string LabelCellClass = "tw-w-40 tw-font-bold tw-border tw-px-4 tw-py-2";
        private const string ValueCellClass = "tw-border tw-px-4 tw-py-2";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", "associated-devices-grid-root");
            builder.AddAttribute(2, "class", "tw-flex-1 tw-min-h-0 tw-h-full");
            // The grid stays in the DOM while hidden, so its selection and scroll position are
            // kept instead of being rebuilt.
            builder.AddAttribute(3, "hidden", IsHidden);

            builder.OpenComponent<TelerikGrid<AssociatedDevice>>(4);
            builder.AddComponentParameter(5, "Class", "font-size");
            builder.AddComponentParameter(6, "Sortable", true);
            builder.AddComponentParameter(7, "SelectionMode", GridSelectionMode.Multiple);
            builder.AddComponentParameter(8, "FilterMode", GridFilterMode.FilterRow);
            builder.AddComponentParameter(9, "SelectedItems", SelectedDevices);
            builder.AddComponentParameter(10, "SelectedItemsChanged",
                EventCallback.Factory.Create<IEnumerable<AssociatedDevice>>(this, OnSelectedItemsChanged));
            builder.AddComponentParameter(11, "Height", "100%");
            // Virtual scrolling loads PageSize rows at a time and sizes the scrollbar from
            // RowHeight times Total. For example, 50 rows at 50 px is 2500 px per page, and a
            // Total of 1000 gives a 50000 px scroll area.
            builder.AddComponentParameter(12, "ScrollMode", GridScrollMode.Virtual);
            builder.AddComponentParameter(13, "RowHeight", 50m);
            builder.AddComponentParameter(14, "PageSize", 50);
            builder.AddComponentParameter(15, "OnRead",
                EventCallback.Factory.Create<GridReadEventArgs>(this, OnGridRead));
            builder.AddComponentParameter(16, "OnRowClick",
                EventCallback.Factory.Create<GridRowClickEventArgs>(this, OpenDevice));
            builder.AddComponentParameter(17, "GridColumns", (RenderFragment)RenderGridColumns);
            builder.CloseComponent();

            builder.CloseElement();

            builder.OpenComponent<TelerikWindow>(18);
            builder.AddComponentParameter(19, "Width", "min(100%, 800px)");
            builder.AddComponentParameter(20, "Class", "tw-max-h-[85vh]");
            builder.AddComponentParameter(21, "Centered", true);
            builder.AddComponentParameter(22, "Draggable", false);
            builder.AddComponentParameter(23, "Resizable", false);
            builder.AddComponentParameter(24, "Modal", true);
            builder.AddComponentParameter(25, "Visible", _isDetailsWindowVisible);
            builder.AddComponentParameter(26, "VisibleChanged",
                EventCallback.Factory.Create<bool>(this, value => _isDetailsWindowVisible = value));
            builder.AddComponentParameter(27, "WindowTitle", (RenderFragment)(title =>
            {
                title.OpenElement(0, "strong");
                title.AddContent(1, _selectedDevice!.Certificate);
                title.CloseElement();
            }));
            builder.AddComponentParameter(28, "WindowActions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<WindowAction>(0);
                actions.AddComponentParameter(1, "Name", "Close");
                actions.CloseComponent();
            }));
            builder.AddComponentParameter(29, "WindowContent", (RenderFragment)RenderDeviceDetails);
            builder.CloseComponent();
        }

        private void RenderGridColumns(RenderTreeBuilder columns)
        {
            columns.OpenComponent<GridCheckboxColumn>(0);
            columns.AddComponentParameter(1, "Width", "50px");
            columns.AddComponentParameter(2, "Resizable", false);
            // Only the checkbox toggles selection, so a row click is left to OnRowClick and opens
            // the details window instead.
            columns.AddComponentParameter(3, "CheckBoxOnlySelection", true);
            // There is no header checkbox, so every selection comes from ticking a single row.
            columns.AddComponentParameter(4, "SelectAll", false);
            columns.CloseComponent();

            RenderFilterColumn(columns, "Certificate", "160px");
            RenderFilterColumn(columns, "Description", "400px");
            RenderFilterColumn(columns, "Manufacturer", "150px");
            RenderFilterColumn(columns, "Model", "150px");
        }

        private void RenderFilterColumn(RenderTreeBuilder columns, string field, string narrowWidth)
        {
            // Each call reuses sequence numbers 10 to 14, so the diff tells columns apart only by
            // their order. Keep the calls in a fixed order.
            columns.OpenComponent<GridColumn>(10);
            columns.AddComponentParameter(11, "DefaultFilterOperator", FilterOperator.Contains);
            // The width is read at render time. HandleResize re-renders, which switches all filter
            // columns between auto and their narrow width.
            columns.AddComponentParameter(12, "Width", IsWideWindow ? "auto" : narrowWidth);
            columns.AddComponentParameter(13, "Field", field);
            columns.AddComponentParameter(14, "Title", field);
            columns.CloseComponent();
        }

        private void RenderDeviceDetails(RenderTreeBuilder content)
        {
            // Nothing is rendered in the window body until a row has been clicked.
            if (_selectedDevice == null)
            {
                return;
            }

            content.OpenElement(0, "table");
            content.AddAttribute(1, "class", "tw-w-full tw-border-collapse");
            content.OpenElement(2, "tbody");

            RenderDetailRow(content, "Description", _selectedDevice.Description, false);
            RenderDetailRow(content, "Manufacturer", _selectedDevice.Manufacturer, true);
            RenderDetailRow(content, "Model", _selectedDevice.Model, false);
            RenderDetailRow(content, "Certificate", _selectedDevice.Certificate, true);
            RenderDetailRow(content, "Ex Rating", _selectedDevice.ExRating, false);
            RenderDetailRow(content, "Group", _selectedDevice.Group, true);
            RenderDetailRow(content, "Tmax", _selectedDevice.Tmax, false);
            RenderDetailRow(content, "Ip", _selectedDevice.Ip, true);

            content.CloseElement();
            content.CloseElement();
        }

        private static void RenderDetailRow(RenderTreeBuilder content, string label, object? value, bool shaded)
        {
            content.OpenElement(10, "tr");
            if (shaded)
            {
                content.AddAttribute(11, "class", "tw-bg-gray-100");
            }

            content.OpenElement(12, "td");
            content.AddAttribute(13, "class", LabelCellClass);
            content.AddContent(14, label);
            content.CloseElement();

            content.OpenElement(15, "td");
            content.AddAttribute(16, "class", ValueCellClass);
            content.AddContent(17, value);
            content.CloseElement();

            content.CloseElement();
        }

        #endregion

        #region Lifecycle Methods

        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();
            await WindowSizeService.InitializeAsync();
            WindowSizeService.OnResize += HandleResize;

            // Seeding is skipped for a null or empty list, so the selection starts empty.
            if (InitialSelectedDevices?.Any() == true)
            {
                // Store the keys of pre-selected devices so they can be restored after page changes
                foreach (var seeded in InitialSelectedDevices)
                {
                    // Devices are identified by certificate and catalog, so two rows sharing both
                    // values count as one selection.
                    _selectedDeviceKeys.Add((seeded.Certificate, seeded.CatalogId));
                }

                // Seed the component with the initial selections
                _selectedDevices = InitialSelectedDevices.ToList();
            }
        }

        /// <summary>
        /// Initialize grid-specific JS behaviors (scroll clamping, etc.)
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Add scroll-clamping once when the component first mounts
            if (firstRender)
            {
                try
                {
                    await JS.InvokeVoidAsync(
                        "attachIOSGridScrollClamp",
                        "#associated-devices-grid-root");
                }
                catch { /* JS not loaded or component removed */ }

                // The first render only attaches scroll clamping. The grid fix is deferred to the
                // next render, when rows have been read in.
                _pendingSafariFix = true;   // Let the next render pass run the grid fix
            }
            // Run the grid fix only when the fresh data/rows are on the page
            else if (_pendingSafariFix)
            {
                try
                {
                    await JS.InvokeVoidAsync(
                        "telerikGridSafariFix",
                        "#associated-devices-grid-root");
                }
                catch { /* JS not loaded or component removed */ }

                // Clearing the flag makes the fix run once per component lifetime.
                _pendingSafariFix = false;
            }

            await base.OnAfterRenderAsync(firstRender);
        }

        #endregion
        
        #region Window Size Handling

        /// <summary>
        /// Determines if the window is considered wide based on the current UI state
        /// </summary>
        public bool IsWideWindow { get; set; }

        /// <summary>
        /// Handle window resize events
        /// </summary>
        private void HandleResize(bool isWideWindow, Models.UI.WindowDimensions dimensions)
        {
            IsWideWindow = isWideWindow;
            // InvokeAsync runs the re-render on the renderer's dispatcher, since the resize event
            // may be raised outside it.
            InvokeAsync(StateHasChanged);
        }

        #endregion
        
        #region Filter field getters
        
        private IEnumerable<AssociatedDevice> _selectedDevices = new List<AssociatedDevice>();

        // Two-way binding property
        public IEnumerable<AssociatedDevice> SelectedDevices
        {
            get => _selectedDevices;
            set
            {
                // This is a reference comparison, so a new sequence with the same items still
                // raises the change event.
                if (_selectedDevices == value) return;

                _selectedDevices = value;
                SelectedDevicesChanged.InvokeAsync(value);
            }
        }

        // Tracks keys of selected devices that may not be visible in the current grid page
        private readonly HashSet<(string Certificate, Guid CatalogId)> _selectedDeviceKeys = new();
        private List<AssociatedDevice> GridData { get; set; } = new();

        // Limit concurrent OnRead processing to avoid state races
        private static readonly SemaphoreSlim _onReadSemaphore = new SemaphoreSlim(1, 1);

        // Persist selection across pages by tracking keys (Certificate + CatalogId)
        // This allows paging without losing visibility on selected rows off-page

        private async Task OnGridRead(GridReadEventArgs args)
        {
            // The semaphore is static, so every instance of this grid shares it and only one read
            // runs at a time across all of them. The release in the finally block keeps a failed
            // query from blocking later reads.
            await _onReadSemaphore.WaitAsync();

            try
            {
                // A new context is created for each read and disposed when the read ends, so no
                // tracked state is carried between pages.
                await using var db = await DbFactory.CreateDbContextAsync();

            var query = db.AssociatedDevices
                .AsNoTracking()
                .Where(device => device.CatalogId == CatalogId);

            // Execute the DataSource pipeline on the server (EF Core translates it to SQL)
            var result = await query.ToDataSourceResultAsync(args.Request);

            // Shape and hand data back to the grid
            args.Data = result.Data;
            // Total counts every matching row after filtering, not just this page, which is what
            // virtual scrolling needs to size the scroll area.
            args.Total = result.Total;

            // Update in-memory current page
            GridData = result.Data.OfType<AssociatedDevice>().ToList();

            // After reading a page, restore visible portion of selection without
            // altering the logical selection recorded in _selectedDeviceKeys
            await RestoreSelectionForCurrentPage();
            }
            finally
            {
                _onReadSemaphore.Release();
            }
        }

        /// <summary>
        /// The selected rows on the loaded page replace their earlier instances in the selection,
        /// so the grid shows them ticked. Devices selected off the page are kept, so the parent is
        /// told about the whole key set, not the visible slice.
        /// </summary>
        private async Task RestoreSelectionForCurrentPage()
        {
            // Build the selection from the cumulative keys, preferring the loaded page's rows
            var selection = KeptSelection(GridData);

            // Only update if different to avoid redundant change events
            if (!_selectedDevices.SequenceEqual(selection))
            {
                _selectedDevices = selection;
                await SelectedDevicesChanged.InvokeAsync(selection);
                StateHasChanged();
            }
        }

        // Handle two-way binding update
        private async Task OnSelectedItemsChanged(IEnumerable<AssociatedDevice>? selectedItems)
        {
             // A null selection from the grid is treated as an empty one, which unticks every
             // visible row.
             var selectedList = selectedItems?.ToList() ?? new List<AssociatedDevice>();

			// Compute visibility-aware updates of the cumulative key set
			var visibleKeys = GridData
				.Select(d => (d.Certificate, d.CatalogId))
				.ToHashSet();

			// Only keys of rows the grid reports as selected are added. Because the grid only
			// knows loaded rows, this set cannot contain anything from other pages.
			var newKeys = selectedList
				.Select(d => (d.Certificate, d.CatalogId))
				.ToHashSet();

			// Remove only keys that are currently visible but not in the new selection
			_selectedDeviceKeys.RemoveWhere(k => visibleKeys.Contains(k) && !newKeys.Contains(k));

			// Add keys for the new selection
			foreach (var k in newKeys)
			{
				_selectedDeviceKeys.Add(k);
			}

            // The local selection and the parent both get the grid's list plus the devices still
            // selected off the page.
            selectedList = KeptSelection(selectedList);
            _selectedDevices = selectedList;
            await SelectedDevicesChanged.InvokeAsync(selectedList);
            StateHasChanged();
        }

        /// <summary>
        /// The devices of the kept keys: the given rows first, then those selected on other pages,
        /// one per key.
        /// </summary>
        private List<AssociatedDevice> KeptSelection(IEnumerable<AssociatedDevice> rows) =>
            rows.Concat(_selectedDevices)
                .Where(d => _selectedDeviceKeys.Contains((d.Certificate, d.CatalogId)))
                .DistinctBy(d => (d.Certificate, d.CatalogId))
                .ToList();
        #endregion

        #region Window Handling
        
        private AssociatedDevice? _selectedDevice = null;
        private bool _isDetailsWindowVisible = false;

        private void OpenDevice(GridRowClickEventArgs args)
        {
            // If the clicked item is not an AssociatedDevice, this is null and the window opens
            // with an empty body.
            _selectedDevice = args.Item as AssociatedDevice;
            _isDetailsWindowVisible = true;
        }

        #endregion

        public void Dispose()
        {
            // Unsubscribe from window resize events and start removing the resize listener
            try
            {
                WindowSizeService.OnResize -= HandleResize;
                WindowSizeService.RemoveResizeListenerAsync();
            }
            catch (Exception) { /* Component may be partially disposed */ }
        }

        // Needed so that OnAfterRenderAsync can run the Safari fix once
        // the data has been bound and the DOM shows the first page.
        private bool _pendingSafariFix;
    }
}

/*
 * Shows the documents of one workpack, picked by CatalogId, in a Telerik grid with virtual
 * scrolling, loading each page from the database in OnGridRead. Selection that spans pages is kept
 * as a set of ids. Each read and each checkbox change rebuilds the selected Document list from
 * those ids, and the parent hears of it through SelectedDocumentsChanged. Grid state (filters,
 * sorting, scroll) is saved to InspectionStateService on every state change and on dispose, then
 * restored at init and on first render. A double-click opens the row's file through
 * DocumentsWindowsService, and window resizes switch the column widths.
 */
using System.Threading;
using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Models.UI;
using LorraTix.Services.IO;
using LorraTix.Services.Navigation;
using LorraTix.Services.UI;
using LorraTix.Utilities;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using Sentry;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.DataSource;
using Telerik.DataSource.Extensions;
namespace LorraTix.Components.Workpacks
{
    public class DocumentsGrid : ComponentBase, IDisposable
    {
        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private InspectionStateService InspectionStateService { get; set; }
        [Inject] private IPathService PathService { get; set; }
        [Inject] private WindowSizeService WindowSizeService { get; set; }
        [Inject] private DocumentsWindowsService DocumentsWindowsService { get; set; }
        [Inject] private IDbContextFactory<InspectionContext> DbFactory { get; set; }
        /// <summary>
        /// The list handed to the grid as SelectedItems. After a read it also holds documents from
        /// pages that are not loaded, so it can be longer than the visible selection.
        /// </summary>
        private IEnumerable<Document> _selectedDocuments = new List<Document>();
        /// <summary>
        /// Set after the first render and by HandleRefreshRequested. The next render runs the
        /// Safari script once and then clears it.
        /// </summary>
        private bool _pendingSafariFix;
        private List<Document> GridData { get; set; } = new List<Document>();
        private TelerikGrid<Document> GridRef { get; set; }
        private int TotalCount { get; set; }
        public List<string> DocTypes { get; set; } = new List<string>();
        public string DocType { get; set; }
        /// <summary>
        /// Cross-page selection is kept as ids. _selectedDocuments holds a Document for each of
        /// them, the instance from the loaded page where there is one.
        /// </summary>
        private HashSet<string> _selectedDocumentIds = new HashSet<string>();
        private readonly DocumentEqualityComparer _documentComparer = new DocumentEqualityComparer();
        public bool IsWideWindow { get; set; }
        private IEnumerable<IFilterDescriptor> _lastFilters;
        private GridState<Document> _lastGridState;
        private bool _checkboxClicked = false;

        [CascadingParameter] public DialogFactory Dialogs { get; set; }
        [Parameter] public bool IsHidden { get; set; } = false;
        [Parameter] public Guid CatalogId { get; set; }
        [Parameter] public List<Document> SelectedDocuments { get; set; }
        [Parameter] public EventCallback<IEnumerable<Document>> SelectedDocumentsChanged { get; set; }
        private bool _notifiedSelection = false;

        /// <summary>
        /// This is static, so every instance of this component shares it. Reads are serialized,
        /// including the back-to-back rebinds on first render, so GridData and the selection are
        /// never rebuilt by two reads at once.
        /// </summary>
        private static readonly SemaphoreSlim _onReadSemaphore = new SemaphoreSlim(1, 1);
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The hidden attribute only hides the root element. The grid component stays in the
            // render tree, together with its state and reference.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", "documents-grid-root");
            builder.AddAttribute(2, "class", "tw-flex-1 tw-min-h-0 tw-h-full");
            builder.AddAttribute(3, "hidden", IsHidden);
            builder.OpenComponent<TelerikGrid<Document>>(5);
            builder.AddAttribute(6, "Class", "font-size");
            builder.AddAttribute(7, "Sortable", true);
            builder.AddAttribute(8, "SelectionMode", GridSelectionMode.Multiple);
            builder.AddAttribute(9, "FilterMode", GridFilterMode.FilterRow);
            // Virtual scrolling uses the fixed 50px row height. The grid asks OnGridRead for 50
            // rows at a time, so GridData holds only the current page and any selection outside it
            // lives only in _selectedDocumentIds.
            builder.AddAttribute(10, "ScrollMode", GridScrollMode.Virtual);
            builder.AddAttribute(11, "RowHeight", 50m);
            builder.AddAttribute(12, "PageSize", 50);
            builder.AddAttribute(13, "Height", "100%");
            // Rows are also marked as selected by id in OnRowRender, which does not depend on
            // these instances.
            builder.AddAttribute(14, "SelectedItems", _selectedDocuments);
            builder.AddAttribute(15, "SelectedItemsChanged", EventCallback.Factory.Create<IEnumerable<Document>>(this, OnSelectedItemsChanged));
            builder.AddAttribute(16, "OnRead", EventCallback.Factory.Create<GridReadEventArgs>(this, OnGridRead));
            builder.AddAttribute(17, "OnRowRender", (Action<GridRowRenderEventArgs>)OnRowRender);
            builder.AddAttribute(18, "OnStateInit", EventCallback.Factory.Create<GridStateEventArgs<Document>>(this, OnGridStateInit));
            builder.AddAttribute(19, "OnStateChanged", EventCallback.Factory.Create<GridStateEventArgs<Document>>(this, OnGridStateChanged));
            builder.AddAttribute(20, "OnRowDoubleClick", EventCallback.Factory.Create<Telerik.Blazor.Components.GridRowClickEventArgs>(this, OpenDocument));
            builder.AddAttribute(21, "GridColumns", (RenderFragment)(columns =>
            {
                columns.OpenComponent<GridCheckboxColumn>(22);
                columns.AddAttribute(23, "Width", "50px");
                columns.AddAttribute(24, "Resizable", false);
                // Only the checkbox changes selection, so a row double-click opens a document
                // without changing what is selected. No select-all box is shown.
                columns.AddAttribute(25, "CheckBoxOnlySelection", true);
                columns.AddAttribute(26, "SelectAll", false);
                columns.CloseComponent();

                columns.OpenComponent<GridColumn>(28);
                columns.AddAttribute(29, "Field", "Type");
                columns.AddAttribute(30, "Width", "120px");
                columns.AddAttribute(31, "FilterCellTemplate", (RenderFragment<FilterCellTemplateContext>)(context => cell =>
                {
                    cell.OpenComponent<TelerikComboBox<string, string>>(32);
                    // These are the distinct types of the workpack, loaded once in
                    // OnInitializedAsync. A type added later is not offered until the component is
                    // created again.
                    cell.AddAttribute(33, "Data", DocTypes);
                    cell.AddAttribute(34, "Value", DocType);
                    cell.AddAttribute(35, "Filterable", true);
                    cell.AddAttribute(36, "FilterOperator", StringFilterOperator.Contains);
                    cell.AddAttribute(37, "ValueChanged", EventCallback.Factory.Create<string>(this, async (string value) =>
                    {
                        DocType = value;
                        (context.FilterDescriptor.FilterDescriptors[0] as FilterDescriptor).Value = DocType;
                        // A null or empty choice removes the column filter rather than filtering
                        // on an empty value.
                        if (string.IsNullOrEmpty(DocType))
                        {
                            await context.ClearFilterAsync();
                        }
                        else
                        {
                            await context.FilterAsync();
                        }
                    }));
                    cell.CloseComponent();
                }));
                columns.CloseComponent();

                columns.OpenComponent<GridColumn>(39);
                columns.AddAttribute(40, "DefaultFilterOperator", FilterOperator.Contains);
                // IsWideWindow comes from HandleResize. Wide windows let the columns size
                // themselves, and narrow ones get fixed widths.
                columns.AddAttribute(41, "Width", IsWideWindow ? "auto" : "160px");
                columns.AddAttribute(42, "Field", "NoIssued");
                columns.AddAttribute(43, "Title", "Name");
                columns.CloseComponent();

                columns.OpenComponent<GridColumn>(45);
                columns.AddAttribute(46, "DefaultFilterOperator", FilterOperator.Contains);
                columns.AddAttribute(47, "Field", "Description");
                columns.AddAttribute(48, "Width", IsWideWindow ? "auto" : "400px");
                columns.CloseComponent();
            }));
            // GridRef stays null until the first render completes. HandleRefreshRequested and
            // Dispose check it for that reason.
            builder.AddComponentReferenceCapture(49, component => GridRef = (TelerikGrid<Document>)component);
            builder.CloseComponent();
            builder.CloseElement();
        }
        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();
            await WindowSizeService.InitializeAsync();
            // This subscription is undone in Dispose.
            WindowSizeService.OnResize += HandleResize;
            using var initDb = await DbFactory.CreateDbContextAsync();
            DocTypes = await initDb.Documents
                .AsNoTracking()
                .Where(doc => doc.WorkpackId == this.CatalogId)
                .Select(doc => doc.Type)
                .Distinct()
                .ToListAsync();

            // Ids are taken only when the parameter has items. With none, the id set stays empty,
            // and KeptSelection then returns nothing until the user checks rows.
            if (SelectedDocuments?.Any() == true)
            {
                // The parameter's documents stand for their ids until a page is loaded, when
                // RestoreSelectionForCurrentPage puts the loaded rows in their place.
                _selectedDocumentIds = SelectedDocuments.Select(d => d.Id).ToHashSet();
            }

            // A copy is made, so later reads replace this list without touching the parameter's
            // list.
            _selectedDocuments = SelectedDocuments?.ToList() ?? new List<Document>();
        }
        protected override async Task OnParametersSetAsync()
        {
            await base.OnParametersSetAsync();

            if (IsHidden)
                return;
        }
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // When the grid starts hidden, none of the state restore, the rebind or the
                // scripts runs, and _pendingSafariFix stays false. The notice at the end of the
                // method still goes out on a later render.
                if (IsHidden)
                {
                    await base.OnAfterRenderAsync(firstRender);
                    return;
                }
                if (InspectionStateService.DocumentGridState != null)
                {
                    // Saved state is applied before Rebind, so the first read already uses the
                    // saved filters, sort and position.
                    await GridRef.SetStateAsync(InspectionStateService.DocumentGridState);
                }
                GridRef.Rebind();
                // When ids were preselected, a second read is issued after 50 ms. The semaphore
                // makes it wait for the first read to finish.
                if (_selectedDocumentIds.Any())
                {
                    await Task.Delay(50);
                    GridRef.Rebind();
                }
                if (_selectedDocuments != null && _selectedDocuments.Any())
                {
                    // The flag is set before the call, so the check below does not notify the
                    // parent a second time.
                    _notifiedSelection = true;
                    await SelectedDocumentsChanged.InvokeAsync(_selectedDocuments);
                }
                try
                {
                    // Failures in either script call are swallowed so rendering goes on. The flag
                    // below is set whether or not the call succeeded.
                    await JS.InvokeVoidAsync("attachIOSGridScrollClamp", "#documents-grid-root");
                }
                catch
                {
                }
                _pendingSafariFix = true;
            }
            else if (_pendingSafariFix)
            {
                try
                {
                    await JS.InvokeVoidAsync("telerikGridSafariFix", "#documents-grid-root");
                }
                catch
                {
                }
                _pendingSafariFix = false;
            }
            // This covers selections that reach a later render without having been announced, such
            // as after starting hidden.
            if (_selectedDocuments != null && !_notifiedSelection && _selectedDocuments.Any())
            {
                _notifiedSelection = true;
                await SelectedDocumentsChanged.InvokeAsync(_selectedDocuments);
            }

            await base.OnAfterRenderAsync(firstRender);
        }
        /// <summary>
        /// Public, for the parent to call. It reloads the current page from the database, and the
        /// flag makes the next render run the Safari script again. Errors are logged to the console
        /// and to Sentry instead of being thrown.
        /// </summary>
        public async Task HandleRefreshRequested()
        {
            try
            {
                GridRef?.Rebind();
                _pendingSafariFix = true;
                StateHasChanged();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in HandleRefreshRequested: {ex.Message}");
                SentrySdk.CaptureException(ex);
            }
        }
        private async Task OnGridRead(GridReadEventArgs args)
        {
            await _onReadSemaphore.WaitAsync();
            try
            {
                using var db = await DbFactory.CreateDbContextAsync();
            // Every read is limited to the current workpack, whatever the request holds.
            IQueryable<Document> query = db.Documents.AsNoTracking().Where(doc => doc.WorkpackId == this.CatalogId);
            if (args.Request.Filters?.Any() == true)
            {
                query = LorraTix.Utilities.GridFilterUtility.ApplyDocumentFiltering(query, args.Request.Filters);
              }
            // This applies the request's filtering, sorting and paging to the query and counts all
            // matching rows. Total drives the height of the virtual scroll area.
            var result = await query.ToDataSourceResultAsync(args.Request);
                args.Data = result.Data;
                args.Total = result.Total;
                TotalCount = result.Total;
                // The loaded page is kept so that selection changes can tell which ids are
                // currently visible.
                GridData = result.Data.OfType<Document>().ToList();
                await RestoreSelectionForCurrentPage();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in OnGridRead: {ex.Message}");
                SentrySdk.CaptureException(ex);
            }
            finally
            {
                // The semaphore is released even when the read fails, so later reads are never
                // blocked by an error.
                _onReadSemaphore.Release();
            }
        }
        private async Task RestoreSelectionForCurrentPage()
        {
            // Every read loads new Document instances, so selection is rebuilt by matching the
            // kept ids against the fresh rows, keeping the documents selected on other pages.
            var selection = KeptSelection(GridData);
            // For example, with ids {A,B}, a fresh page of A and C, and a previous list of old A
            // and B, the kept selection is new A then B. The id set {A,B} is unchanged, so no
            // callback is raised.
            var previousSelection = _selectedDocuments?.Select(d => d.Id).ToHashSet() ?? new HashSet<string>();
            _selectedDocuments = selection;
            var currentSelection = selection.Select(d => d.Id).ToHashSet();
            // The parent is notified only when the selected id set differs. An unchanged set, such
            // as a scroll to another page, raises no callback.
            if (!previousSelection.SetEquals(currentSelection))
            {
                await SelectedDocumentsChanged.InvokeAsync(selection);
            }

            StateHasChanged();
        }
        /// <summary>
        /// Handles checkbox changes reported by the grid for the selection it was given.
        /// </summary>
        private async Task OnSelectedItemsChanged(IEnumerable<Document> selectedItems)
        {
            var newSelection = selectedItems?.ToList() ?? new List<Document>();
            var currentlyVisibleIds = GridData.Select(d => d.Id).ToHashSet();
            var currentlySelectedIds = newSelection.Select(d => d.Id).ToHashSet();
            // Ids visible on this page but no longer checked are removed, newly checked ids are
            // added, and ids from other pages are left alone. For example, with ids {A,B}, page
            // rows A and C, and the user checking C, the grid sends A and C, nothing is removed, C
            // is added, and the result is A, C, B.
            _selectedDocumentIds.RemoveWhere(id => currentlyVisibleIds.Contains(id) && !currentlySelectedIds.Contains(id));
            _selectedDocumentIds.UnionWith(currentlySelectedIds);
            newSelection = KeptSelection(newSelection);
            _selectedDocuments = newSelection;
            // Unlike RestoreSelectionForCurrentPage, this always notifies the parent, even when
            // the id set is unchanged.
            await SelectedDocumentsChanged.InvokeAsync(newSelection);
            StateHasChanged();
        }
        /// <summary>
        /// The documents of the kept ids: the given rows first, then those selected on other
        /// pages, one per id.
        /// </summary>
        private List<Document> KeptSelection(IEnumerable<Document> rows) =>
            rows.Concat(_selectedDocuments).Where(d => _selectedDocumentIds.Contains(d.Id)).DistinctBy(d => d.Id).ToList();
        private void HandleResize(bool isWideWindow, WindowDimensions dimensions)
        {
            IsWideWindow = isWideWindow;
            // The resize event can be raised outside the renderer's synchronization context, so
            // the re-render is marshalled through InvokeAsync.
            InvokeAsync(StateHasChanged);
        }
        private async Task OpenDocument(Telerik.Blazor.Components.GridRowClickEventArgs args)
        {
            if (_checkboxClicked)
                return;

            var document = args.Item as Document;
            string path = PathService.GetDocumentPath(document.WorkpackId, document);
            // The file is checked on the file system of the process running the component. A
            // missing file ends the method after the alert, without opening a window.
            if (!System.IO.File.Exists(path))
            {
                await Dialogs.AlertAsync("The document you are trying to open does not exist." +
                    "This can happen in Transfer IWP or documents are opt-out when the IWP is built", "Document does not exist");
                return;
            }
            // The window service gets the clicked id and every document of the workpack, fetched
            // again from the database. It does not get the filtered or paged grid rows.
            DocumentsWindowsService.OpenWithDocument(document.Id, this.CatalogId ,await GetAllDocuments());
        }
        private async Task OnGridStateChanged(GridStateEventArgs<Document> args)
        {
            // Every change overwrites the saved state, so the next instance of the grid reopens
            // with the last filters, sort and scroll position.
            InspectionStateService.DocumentGridState = args.GridState;
        }
        private bool IsOnlyScrollPositionChanged(GridState<Document> currentState)
        {
            if (_lastGridState == null)
            {
                _lastGridState = currentState;
                return false;
            }
            bool scrollPositionChanged = currentState.Skip != _lastGridState.Skip;
            bool filtersAndSortingUnchanged = (AreFilterDescriptorsEqual(currentState.FilterDescriptors, _lastGridState.FilterDescriptors)) &&
                                   (AreSortDescriptorsEqual(currentState.SortDescriptors, _lastGridState.SortDescriptors));

            _lastGridState = currentState;

            return scrollPositionChanged && filtersAndSortingUnchanged;
        }
        private bool AreFilterDescriptorsEqual(IEnumerable<IFilterDescriptor> current, IEnumerable<IFilterDescriptor> previous)
        {
            if (current == null && previous == null)
                return true;

            if (current == null || previous == null)
                return false;

            return !GridFilterUtility.IsFilterChanged(current, previous);
        }
        private bool AreSortDescriptorsEqual(IEnumerable<SortDescriptor> current, IEnumerable<SortDescriptor> previous)
        {
            if (current == null && previous == null)
                return true;

            if (current == null || previous == null)
                return false;

            var currentList = current.ToList();
            var previousList = previous.ToList();

            if (currentList.Count != previousList.Count)
                return false;

            return !currentList.Where((t, i) => t.Member != previousList[i].Member || t.SortDirection != previousList[i].SortDirection).Any();
        }
        private async Task OnGridStateInit(GridStateEventArgs<Document> args)
        {
            if (InspectionStateService.DocumentGridState != null)
            {
                // When saved state exists, it replaces the grid's initial state completely.
                args.GridState = InspectionStateService.DocumentGridState;
            }

            // When no sort is set, including in a restored state, the grid sorts by NoIssued
            // ascending, which is the column titled Name.
            if (args.GridState.SortDescriptors == null || !args.GridState.SortDescriptors.Any())
            {
                args.GridState.SortDescriptors = new List<SortDescriptor>
                {
                    new SortDescriptor
                    {
                        Member = "NoIssued",
                        SortDirection = ListSortDirection.Ascending
                    }
                };
            }
        }
        private async Task<Document[]> GetAllDocuments()
        {
            using var db = await DbFactory.CreateDbContextAsync();
            // This returns the workpack's documents with no grid filters and no ordering.
            return await db.Documents.AsNoTracking().Where(doc => doc.WorkpackId == this.CatalogId).ToArrayAsync();
        }
        private void OnRowRender(GridRowRenderEventArgs args)
        {
            var doc = args.Item as Document;
            // Rows are marked by id, so a document checked on another page still shows as selected
            // when it is read again as a new instance. Items that are not documents get no class.
            if (doc != null && _selectedDocumentIds.Contains(doc.Id))
            {
                args.Class += " k-selected";
            }
        }
        public void Dispose()
        {
            try
            {
                WindowSizeService.OnResize -= HandleResize;
                WindowSizeService.RemoveResizeListenerAsync();
                if (GridRef != null)
                {
                    // Saving the state here keeps the final view even when no state-change event
                    // came after the last scroll. Errors in this method are logged and not
                    // rethrown.
                    InspectionStateService.DocumentGridState = GridRef.GetState();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in DocumentsGrid Dispose: {ex.Message}");
                SentrySdk.CaptureException(ex);
            }
        }

        /// <summary>
        /// Two documents are equal when their Ids are equal, so instances from different reads
        /// count as the same document. Null equals only null.
        /// </summary>
        public class DocumentEqualityComparer : IEqualityComparer<Document>
        {
            public bool Equals(Document x, Document y)
            {
                if (ReferenceEquals(x, y)) return true;
                if (x == null || y == null) return false;
                return x.Id == y.Id;
            }

            public int GetHashCode(Document obj)
            {
                return obj.Id.GetHashCode();
            }
        }
    }
}

/*
 * Builds one workpack page by hand in BuildRenderTree: a header with the menu toggle, the
 * new-checksheet button, two filter toggles and a documents-window button; three view tabs; an
 * optional workpack menu; three grids; and a modal new-checksheet form. On initialisation it reads
 * the catalog name and restores the document and equipment filter state from
 * InspectionStateService, reloading the selected documents and devices from the database.
 * Selections flow up from the grids through their changed callbacks into page fields and are
 * written back to the state service, so a later visit can restore them. Grid references captured
 * while rendering are used to refresh the grids after a create, a bulk edit or a transfer.
 */
using LorraTix.Components.Common;
using LorraTix.Components.Inspections;
using LorraTix.Components.Workpacks;
using LorraTix.Data;
using LorraTix.Inspection;
using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Models.Inspections;
using LorraTix.Services.Navigation;
using LorraTix.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Linq.Expressions;
using LorraTix.Inspection.Manager.Models.Workpack.Misc;
using Microsoft.EntityFrameworkCore;
using Telerik.Blazor.Components;
using Telerik.FontIcons;
using static LorraTix.Services.Navigation.InspectionStateService;

namespace LorraTix.Pages;

/// <summary>
/// One workpack: its checksheets, documents and associated equipment behind view tabs, the
/// workpack menu, the document and equipment filters, and new checksheets.
/// </summary>
[Route("/workpack/{CatalogId:guid}")]
[Route("/workpack/{CatalogId:guid}/clearFilter")]
public class WorkpackPage : ComponentBase
{
    /// <summary>
    /// Tab index i shows Views[i], and _view holds that index; the grids' IsHidden checks use 0, 1
    /// and 2, so this order must match them.
    /// </summary>
    private static readonly string[] Views = ["Checksheets", "Documents", "Equipment"];
    /// <summary>
    /// Values offered by the Grade select on the new-checksheet form; each option shows
    /// InspectionGrade.GetDisplayName of its value.
    /// </summary>
    private static readonly string[] Grades = ["D", "C", "V", "X"];

    [Parameter] public Guid CatalogId { get; set; }

    [Inject] private InspectionContext Db { get; set; } = null!;
    [Inject] private NavigationManager NavManager { get; set; } = null!;
    [Inject] private InspectionStateService InspectionStateService { get; set; } = null!;
    [Inject] private NewChecksheetService NewChecksheetService { get; set; } = null!;
    [Inject] private DocumentsWindowsService DocumentsWindowsService { get; set; } = null!;

    /// <summary>
    /// Set by AddComponentReferenceCapture when the grid is rendered, so it can only be used after
    /// the first render.
    /// </summary>
    private ChecksheetsGrid _checksheetsGrid = null!;
    private DocumentsGrid _documentsGrid = null!;
    private string _name = "";
    private bool _isClearFilter;
    /// <summary>
    /// Starts at 0, so the Checksheets tab is shown first.
    /// </summary>
    private int _view;
    /// <summary>
    /// Starts hidden; the header's left button flips it, and the menu is only rendered while it is
    /// false.
    /// </summary>
    private bool _isMenuHidden = true;
    /// <summary>
    /// The same list goes to the checksheets grid and the workpack menu; the grid's
    /// SelectedChecksheetsChanged replaces it.
    /// </summary>
    private List<Checksheet> _selectedChecksheets = [];
    private List<Document> _selectedDocuments = [];
    private List<AssociatedDevice> _selectedDevices = [];
    private bool _isDocumentFilterOn;
    private bool _isAssociatedDeviceFilterOn;
    private bool _isNewChecksheetVisible;
    private NewChecksheetData _newChecksheet = new();
    /// <summary>
    /// Set by the click handler of whichever form button was pressed, then read by
    /// CreateChecksheetAsync when the valid submit runs.
    /// </summary>
    private bool _isCopy;

    protected override async Task OnInitializedAsync()
    {
        // Both routes reach this page; for example ".../workpack/{id}/clearFilter/" loses its
        // trailing slash and matches case-insensitively, giving true, which is passed to the
        // checksheets grid.
        _isClearFilter = NavManager.Uri.TrimEnd('/').EndsWith("/clearFilter", StringComparison.OrdinalIgnoreCase);
        // Falls back to "" when no catalog has this id, so the header title is empty rather than
        // null.
        _name = await Db.Catalogs.Where(c => c.Id == CatalogId).Select(c => c.Name).FirstOrDefaultAsync() ?? "";

        // The grid restores its filters from the state service; the page holds the same values.
        _isDocumentFilterOn = InspectionStateService.IsDocumentFilterOn;
        _isAssociatedDeviceFilterOn = InspectionStateService.IsAssociatedDeviceFilterOn;
        // A null id set from the state service becomes empty, so the Contains test matches no
        // document and the selection starts empty.
        var documentIds = InspectionStateService.SelectedDocumentIdsForFilter ?? [];
        _selectedDocuments = await Db.Documents.Where(d => d.WorkpackId == CatalogId && documentIds.Contains(d.Id)).ToListAsync();
        var deviceKeys = InspectionStateService.SelectedAssociatedDeviceKeysForFilter ?? [];
        // Loads every device of the catalog and filters in memory by building a key per device;
        // matching relies on how AssociatedDeviceKey compares two instances.
        _selectedDevices = (await Db.AssociatedDevices.Where(d => d.CatalogId == CatalogId).ToListAsync())
            .Where(d => deviceKeys.Contains(new AssociatedDeviceKey { Certificate = d.Certificate, CatalogId = d.CatalogId }))
            .ToList();
    }

    /// <summary>
    /// Sequence numbers are fixed constants so Blazor's diff can pair up the same frames on each
    /// render; the tab loop reuses one sequence and relies on SetKey instead.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tw-flex tw-flex-col tw-h-full tw-w-full tw-min-h-0 tw-overflow-hidden");

        builder.OpenComponent<AppHeader>(2);
        builder.AddComponentParameter(3, "Title", _name);
        builder.AddComponentParameter(4, "LeftButtonIcon", FontIcon.Menu);
        // Each click flips the flag, and because the callback targets this component, the page
        // re-renders with the menu added or removed.
        builder.AddComponentParameter(5, "OnLeftButtonClicked", EventCallback.Factory.Create<MouseEventArgs>(this, () => _isMenuHidden = !_isMenuHidden));
        builder.AddComponentParameter(6, "data-tutorial", "workpack-menu-button");
        builder.AddComponentParameter(7, "Extras", (RenderFragment)RenderHeaderButtons);
        builder.CloseComponent();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "tw-flex tw-gap-1 tw-px-2 tw-pt-2 tw-border-b");
        builder.AddAttribute(10, "data-tutorial", "view-tabs");
        for (var i = 0; i < Views.Length; i++)
        {
            // Copies i into its own variable because a C# for-loop variable is shared by all
            // iterations; without the copy every tab's lambdas would see i after the loop (3), and
            // Views[3] would throw.
            var view = i;
            builder.OpenComponent<TelerikButton>(11);
            // All tab buttons share sequence 11, so the key keeps each one matched to its index
            // across renders.
            builder.SetKey(view);
            builder.AddComponentParameter(12, "FillMode", _view == view ? "solid" : "flat");
            builder.AddComponentParameter(13, "ThemeColor", _view == view ? "primary" : "base");
            builder.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _view = view));
            builder.AddComponentParameter(15, "ChildContent", (RenderFragment)(content => content.AddContent(16, Views[view])));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "tw-flex-1 tw-flex tw-flex-row tw-min-h-0 tw-overflow-hidden");

        // While hidden, the menu is not rendered at all, so Blazor removes it and creates a new
        // one when it is shown again.
        if (!_isMenuHidden)
        {
            builder.OpenComponent<WorkpackMenu>(19);
            builder.AddComponentParameter(20, "CatalogId", CatalogId);
            builder.AddComponentParameter(21, "SelectedChecksheets", _selectedChecksheets);
            // Bulk edit and transfer both end by reloading the checksheets and documents grids.
            builder.AddComponentParameter(22, "OnBulkEdit", EventCallback.Factory.Create(this, RefreshGridsAsync));
            builder.AddComponentParameter(23, "OnTransfer", EventCallback.Factory.Create(this, RefreshGridsAsync));
            builder.CloseComponent();
        }

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "tw-flex-1 tw-flex tw-flex-col tw-min-h-0 tw-min-w-0 tw-p-2");

        // All three grids are always rendered and only hidden with IsHidden, so their state
        // survives switching tabs.
        builder.OpenComponent<ChecksheetsGrid>(26);
        builder.AddComponentParameter(27, "CatalogId", CatalogId);
        builder.AddComponentParameter(28, "IsClearFilter", _isClearFilter);
        builder.AddComponentParameter(29, "IsHidden", _view != 0);
        builder.AddComponentParameter(30, "IsDocumentFilterOn", _isDocumentFilterOn);
        builder.AddComponentParameter(31, "SelectedDocsForFilter", _selectedDocuments);
        builder.AddComponentParameter(32, "IsAssociatedDeviceFilterOn", _isAssociatedDeviceFilterOn);
        builder.AddComponentParameter(33, "SelectedAssociatedDevicesForFilter", _selectedDevices);
        builder.AddComponentParameter(34, "SelectedChecksheets", _selectedChecksheets);
        // The grid's new selection replaces the page list, which then reaches the menu and decides
        // whether "Copy selected" is enabled.
        builder.AddComponentParameter(35, "SelectedChecksheetsChanged", EventCallback.Factory.Create<List<Checksheet>>(this, selected => _selectedChecksheets = selected));
        builder.AddComponentReferenceCapture(36, grid => _checksheetsGrid = (ChecksheetsGrid)grid);
        builder.CloseComponent();

        builder.OpenComponent<DocumentsGrid>(37);
        builder.AddComponentParameter(38, "CatalogId", CatalogId);
        builder.AddComponentParameter(39, "IsHidden", _view != 1);
        builder.AddComponentParameter(40, "SelectedDocuments", _selectedDocuments);
        // Document selection goes through OnDocumentsSelected, which also stores the ids in the
        // state service.
        builder.AddComponentParameter(41, "SelectedDocumentsChanged", EventCallback.Factory.Create<IEnumerable<Document>>(this, OnDocumentsSelected));
        builder.AddComponentReferenceCapture(42, grid => _documentsGrid = (DocumentsGrid)grid);
        builder.CloseComponent();

        // No reference is captured for this grid, so RefreshGridsAsync does not reload it.
        builder.OpenComponent<AssociatedDevicesGrid>(43);
        builder.AddComponentParameter(44, "CatalogId", CatalogId);
        builder.AddComponentParameter(45, "IsHidden", _view != 2);
        builder.AddComponentParameter(46, "InitialSelectedDevices", _selectedDevices);
        builder.AddComponentParameter(47, "SelectedDevicesChanged", EventCallback.Factory.Create<IEnumerable<AssociatedDevice>>(this, OnDevicesSelected));
        builder.CloseComponent();

        // These three closes end, in order, the grid column, the row holding the menu and grids,
        // and the outer page div.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Rendered after the outer div; the window is modal and centred, so its place in the tree
        // does not affect where it shows.
        RenderNewChecksheetWindow(builder);

        builder.OpenComponent<TutorialOverlay>(48);
        builder.CloseComponent();
    }

    /// <summary>
    /// Passed to AppHeader as its Extras fragment; being a separate fragment, it numbers its
    /// sequences from 0 again.
    /// </summary>
    private void RenderHeaderButtons(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tw-flex tw-items-center tw-gap-2");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "data-tutorial", "add-checksheet");
        builder.OpenComponent<TelerikButton>(4);
        builder.AddComponentParameter(5, "Icon", FontIcon.Plus);
        builder.AddComponentParameter(6, "Title", "New checksheet");
        builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenNewChecksheet));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "tw-flex tw-gap-1");
        builder.AddAttribute(10, "data-tutorial", "filter-buttons");
        RenderFilterToggle(builder, 11, "Document filter", _isDocumentFilterOn, ToggleDocumentFilter);
        RenderFilterToggle(builder, 12, "Equipment filter", _isAssociatedDeviceFilterOn, ToggleDeviceFilter);
        builder.CloseElement();

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "data-tutorial", "documents-window");
        builder.OpenComponent<TelerikButton>(15);
        builder.AddComponentParameter(16, "Icon", FontIcon.File);
        builder.AddComponentParameter(17, "Title", "Open selected documents in a separate window");
        // Enabled only while at least one document is selected.
        builder.AddComponentParameter(18, "Enabled", _selectedDocuments.Count > 0);
        builder.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DocumentsWindowsService.Open(CatalogId, _selectedDocuments)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The region gives each toggle its own sequence space, so calls 11 and 12 can both use inner
    /// sequences 0 to 4 without clashing.
    /// </summary>
    private void RenderFilterToggle(RenderTreeBuilder builder, int sequence, string text, bool selected, Action toggle)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<TelerikToggleButton>(0);
        builder.AddComponentParameter(1, "Selected", selected);
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, toggle));
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content => content.AddContent(4, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderNewChecksheetWindow(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TelerikWindow>(0);
        builder.AddComponentParameter(1, "Visible", _isNewChecksheetVisible);
        builder.AddComponentParameter(2, "VisibleChanged", EventCallback.Factory.Create<bool>(this, visible => _isNewChecksheetVisible = visible));
        builder.AddComponentParameter(3, "Centered", true);
        builder.AddComponentParameter(4, "Modal", true);
        builder.AddComponentParameter(5, "WindowTitle", (RenderFragment)(title => title.AddContent(0, "New checksheet")));
        builder.AddComponentParameter(6, "WindowActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<WindowAction>(0);
            actions.AddComponentParameter(1, "Name", "Close");
            actions.CloseComponent();
        }));
        builder.AddComponentParameter(7, "WindowContent", (RenderFragment)(content =>
        {
            content.OpenComponent<EditForm>(0);
            content.AddComponentParameter(1, "Model", _newChecksheet);
            content.AddComponentParameter(2, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, CreateChecksheetAsync));
            // The fragment ignores the EditContext argument and returns the
            // RenderNewChecksheetFields method as the form's content.
            content.AddComponentParameter(3, "ChildContent", (RenderFragment<EditContext>)(editContext => RenderNewChecksheetFields));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderNewChecksheetFields(RenderTreeBuilder builder)
    {
        // The validator checks _newChecksheet against its data annotations when the form submits,
        // and the summary lists any errors; OnValidSubmit only runs when there are none.
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();
        builder.OpenComponent<ValidationSummary>(1);
        builder.CloseComponent();

        // Each field gets its own region sequence (2 to 5), and its value expression lets
        // validation tie messages to the right property.
        AddTextField(builder, 2, "tagNo", "Tag No.", _newChecksheet.TagNo, value => _newChecksheet.TagNo = value, () => _newChecksheet.TagNo);
        AddTextField(builder, 3, "description", "Description", _newChecksheet.Description, value => _newChecksheet.Description = value, () => _newChecksheet.Description);
        AddTextField(builder, 4, "area", "Area", _newChecksheet.Area, value => _newChecksheet.Area = value, () => _newChecksheet.Area);
        AddTextField(builder, 5, "location", "Location", _newChecksheet.Location, value => _newChecksheet.Location = value, () => _newChecksheet.Location);

        builder.AddMarkupContent(6, "<label for=\"grade\" class=\"tw-block tw-mb-1\">Grade</label>");
        builder.OpenComponent<InputSelect<string>>(7);
        builder.AddComponentParameter(8, "id", "grade");
        builder.AddComponentParameter(9, "class", "form-control tw-mb-2");
        builder.AddComponentParameter(10, "Value", _newChecksheet.Grade);
        builder.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _newChecksheet.Grade = value));
        // InputSelect needs ValueExpression to know which model property it edits for validation.
        builder.AddComponentParameter(12, "ValueExpression", (Expression<Func<string>>)(() => _newChecksheet.Grade));
        builder.AddComponentParameter(13, "ChildContent", (RenderFragment)(options =>
        {
            foreach (var grade in Grades)
            {
                options.OpenElement(0, "option");
                options.AddAttribute(1, "value", grade);
                options.AddContent(2, InspectionGrade.GetDisplayName(grade));
                options.CloseElement();
            }
        }));
        builder.CloseComponent();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "tw-flex tw-justify-end tw-gap-2 tw-mt-2");
        // Both buttons submit, so the form is validated either way; the copy button marks the
        // submit as a copy of the one selected checksheet.
        builder.OpenComponent<TelerikButton>(16);
        // Copying needs exactly one selected checksheet, the same test CreateChecksheetAsync
        // repeats.
        builder.AddComponentParameter(17, "Enabled", _selectedChecksheets.Count == 1);
        builder.AddComponentParameter(18, "Title", "Copy the protection type and equipment data of the selected checksheet");
        builder.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _isCopy = true));
        builder.AddComponentParameter(20, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Copy selected")));
        builder.CloseComponent();
        builder.OpenComponent<TelerikButton>(21);
        builder.AddComponentParameter(22, "ThemeColor", "primary");
        builder.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _isCopy = false));
        builder.AddComponentParameter(24, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Create")));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void AddTextField(RenderTreeBuilder builder, int sequence, string id, string label, string value,
        Action<string> setValue, Expression<Func<string>> valueExpression)
    {
        builder.OpenRegion(sequence);
        // The label's for attribute matches the textbox Id, so clicking the label focuses the box.
        builder.AddMarkupContent(0, $"<label for=\"{id}\" class=\"tw-block tw-mb-1\">{label}</label>");
        builder.OpenComponent<TelerikTextBox>(1);
        builder.AddComponentParameter(2, "Id", id);
        builder.AddComponentParameter(3, "Value", value);
        builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        builder.AddComponentParameter(5, "ValueExpression", valueExpression);
        builder.AddComponentParameter(6, "Class", "tw-mb-2");
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void OpenNewChecksheet()
    {
        // A fresh model on every open keeps earlier entries from carrying over, and binds the new
        // checksheet to this workpack.
        _newChecksheet = new NewChecksheetData { CatalogId = CatalogId };
        _isNewChecksheetVisible = true;
    }

    private async Task CreateChecksheetAsync()
    {
        Checksheet checksheet;
        // The count is checked again because the selection can change after the copy button was
        // pressed; with 0 or 2 or more selected, a plain create runs instead.
        if (_isCopy && _selectedChecksheets.Count == 1)
        {
            var selectedId = _selectedChecksheets[0].Id;
            // IncludeForms loads the sections, nested sections, fields, questions and associated
            // devices, which CopyAsync receives on the reference sheet.
            var reference = await Db.Checksheets.IncludeForms().FirstAsync(cs => cs.Id == selectedId);
            checksheet = await NewChecksheetService.CopyAsync(reference, _newChecksheet);
        }
        else
        {
            checksheet = await NewChecksheetService.CreateAsync(_newChecksheet);
        }

        // The window is only closed after SaveChangesAsync returns, so a failed save leaves it
        // open with the entered values.
        Db.Checksheets.Add(checksheet);
        await Db.SaveChangesAsync();
        _isNewChecksheetVisible = false;
        // Only the checksheets grid is reloaded, as a new checksheet changes nothing in the other
        // grids.
        await _checksheetsGrid.HandleRefreshRequested();
    }

    private void ToggleDocumentFilter()
    {
        // The flag and the current selection are both written to the state service, so the grid
        // and a later visit restore the same filter.
        _isDocumentFilterOn = !_isDocumentFilterOn;
        InspectionStateService.IsDocumentFilterOn = _isDocumentFilterOn;
        InspectionStateService.SelectedDocumentIdsForFilter = _selectedDocuments.Select(d => d.Id).ToHashSet();
    }

    private void ToggleDeviceFilter()
    {
        _isAssociatedDeviceFilterOn = !_isAssociatedDeviceFilterOn;
        InspectionStateService.IsAssociatedDeviceFilterOn = _isAssociatedDeviceFilterOn;
        InspectionStateService.SelectedAssociatedDeviceKeysForFilter = _selectedDevices
            .Select(d => new AssociatedDeviceKey { Certificate = d.Certificate, CatalogId = d.CatalogId })
            .ToHashSet();
    }

    private void OnDocumentsSelected(IEnumerable<Document> documents)
    {
        // The ids are stored even while the document filter is off, so turning it on later uses
        // the current selection.
        _selectedDocuments = documents.ToList();
        InspectionStateService.SelectedDocumentIdsForFilter = _selectedDocuments.Select(d => d.Id).ToHashSet();
    }

    private void OnDevicesSelected(IEnumerable<AssociatedDevice> devices)
    {
        // The same keys the initialisation step matches against are stored here, one per selected
        // device.
        _selectedDevices = devices.ToList();
        InspectionStateService.SelectedAssociatedDeviceKeysForFilter = _selectedDevices
            .Select(d => new AssociatedDeviceKey { Certificate = d.Certificate, CatalogId = d.CatalogId })
            .ToHashSet();
    }

    private async Task RefreshGridsAsync()
    {
        // The two grids reload one after the other, and the equipment grid is not reloaded.
        await _checksheetsGrid.HandleRefreshRequested();
        await _documentsGrid.HandleRefreshRequested();
    }
}

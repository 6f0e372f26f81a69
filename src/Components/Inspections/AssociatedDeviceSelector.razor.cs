/*
 * Shows a modal window that lists the devices in the checksheet's catalog, with buttons to attach
 * or detach each one and a form to create a new catalog device. The markup is built by hand:
 * BuildRenderTree creates the window, and its content nests RenderWindowContent,
 * RenderGridColumns, RenderDeviceAction and RenderCreateDeviceFields as render fragments.
 * OnAfterRenderAsync loads the catalog rows into CatalogDevices through a short-lived database
 * context, and the inner grid binds to that list. Attaching, detaching and creating all change
 * Checksheet.AssociatedDevices, rebind the caller's grid and persist through the save manager.
 * Mode decides whether the create form is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Services.Workpack;
using LorraTix.Utilities.Workpack;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.FontIcons;

namespace LorraTix.Components.Inspections;

public class AssociatedDevicesSelector : ComponentBase
{
    [Inject] private ChecksheetSaveManager SaveManager { get; set; }
    [Inject] private IJSRuntime JS { get; set; }
    [Inject] private IDbContextFactory<InspectionContext> DbFactory { get; set; }
    [Inject] private NavigationManager NavManager { get; set; }

    /// <summary>
    /// Must have a Catalog and an AssociatedDevices list before the first render, because loading
    /// filters on Checksheet.Catalog.Id and every action cell queries AssociatedDevices.
    /// </summary>
    [Parameter] public Checksheet Checksheet { get; set; }
    /// <summary>
    /// Grid owned by the caller; every attach, detach, create or link calls Rebind on it so it
    /// reflects the checksheet's device list.
    /// </summary>
    [Parameter] public TelerikGrid<AssociatedDevice> GridToRefresh { get; set; }
    [Parameter] public bool IsVisible { get; set; }
    /// <summary>
    /// Passed to the window's VisibleChanged, and invoked with false after a create or link so the
    /// parent's two-way binding closes the window.
    /// </summary>
    [Parameter] public EventCallback<bool> IsVisibleChanged { get; set; }
    /// <summary>
    /// Must be cascaded by an ancestor; CreateDevice uses it for both of its confirmation prompts.
    /// </summary>
    [CascadingParameter] public DialogFactory Dialogs { get; set; }

    /// <summary>
    /// Holds either "" or "create"; only "create" shows the form and switches the toggle button's
    /// caption.
    /// </summary>
    private string Mode = "";
    private AssociatedDevice _selectedDevice;
    /// <summary>
    /// Model of the EditForm; after each create or link it is replaced by a new instance so the
    /// next form starts empty.
    /// </summary>
    private AssociatedDevice _newDevice = new();
    private List<AssociatedDevice> CatalogDevices = new();
    /// <summary>
    /// Reassigned by the reference capture on the inner catalog grid; CreateDevice rebinds it after
    /// the catalog changes.
    /// </summary>
    private TelerikGrid<AssociatedDevice> _assocEqGrid = new();
    /// <summary>
    /// JavaScript module imported on the first render and used by ShowCreateDeviceForm to scroll.
    /// </summary>
    private IJSObjectReference _scrollToIdModule;

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can match frames between renders; each
    /// nested lambda builder starts its own numbering.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TelerikWindow>(0);
        builder.AddComponentParameter(1, "Width", "100%");
        builder.AddComponentParameter(2, "Height", "80%");
        builder.AddComponentParameter(3, "Class", "tw-max-h-[90vh]");
        builder.AddComponentParameter(4, "Centered", true);
        builder.AddComponentParameter(5, "Visible", IsVisible);
        builder.AddComponentParameter(6, "VisibleChanged", EventCallback.Factory.Create<bool>(this, IsVisibleChanged));
        builder.AddComponentParameter(7, "Draggable", false);
        builder.AddComponentParameter(8, "Resizable", false);
        builder.AddComponentParameter(9, "Modal", true);
        builder.AddComponentParameter(10, "WindowTitle", (RenderFragment)(title =>
            title.AddMarkupContent(0, "<strong>Associated Devices</strong>")));
        // The single Close action gives the window its built-in close button, which raises
        // VisibleChanged with false.
        builder.AddComponentParameter(11, "WindowActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<WindowAction>(0);
            actions.AddComponentParameter(1, "Name", "Close");
            actions.CloseComponent();
        }));
        builder.AddComponentParameter(12, "WindowContent", (RenderFragment)RenderWindowContent);
        builder.CloseComponent();
    }

    private void RenderWindowContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tw-flex tw-flex-col tw-h-full tw-min-h-0");

        builder.OpenComponent<TelerikGrid<AssociatedDevice>>(2);
        // The grid binds to the list instance itself, so the list that OnAfterRenderAsync assigns
        // reaches the grid on the next render.
        builder.AddComponentParameter(3, "Data", CatalogDevices);
        builder.AddComponentParameter(4, "Class", "tw-flex-1 tw-min-h-0 font-size");
        builder.AddComponentParameter(5, "FilterMode", GridFilterMode.FilterRow);
        builder.AddComponentParameter(6, "GridColumns", (RenderFragment)RenderGridColumns);
        builder.AddComponentReferenceCapture(7, grid => _assocEqGrid = (TelerikGrid<AssociatedDevice>)grid);
        builder.CloseComponent();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "tw-flex tw-justify-between tw-mt-4");
        // Scroll target used by ShowCreateDeviceForm.
        builder.AddAttribute(10, "id", "createDeviceForm");
        builder.OpenComponent<TelerikButton>(11);
        builder.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowCreateDeviceForm));
        builder.AddComponentParameter(13, "ChildContent", (RenderFragment)(text =>
            text.AddContent(0, Mode == "create" ? "Attach Existing Device" : "Create New Device")));
        builder.CloseComponent();
        builder.CloseElement();

        if (Mode == "create")
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "tw-mt-4");
            builder.AddMarkupContent(16, "<h2 class=\"tw-text-xl tw-font-bold tw-mb-2\">Create New Device</h2>");
            builder.OpenComponent<EditForm>(17);
            builder.AddComponentParameter(18, "Model", _newDevice);
            builder.AddComponentParameter(19, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, CreateDevice));
            // The EditContext argument is not used; the fragment always renders the same fields
            // bound to _newDevice.
            builder.AddComponentParameter(20, "ChildContent", (RenderFragment<EditContext>)(editContext => RenderCreateDeviceFields));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderGridColumns(RenderTreeBuilder builder)
    {
        // Each column goes inside its own region, so AddGridColumn can restart its sequence
        // numbers at 0 for every call.
        AddGridColumn(builder, 0, "Certificate", "160px");
        AddGridColumn(builder, 1, "Description", "400px");
        AddGridColumn(builder, 2, "Manufacturer", "150px");
        AddGridColumn(builder, 3, "Model", "150px");

        builder.OpenComponent<GridColumn>(4);
        builder.AddComponentParameter(5, "Width", "50px");
        builder.AddComponentParameter(6, "Locked", true);
        // The grid passes each row as object; it is cast back to AssociatedDevice for the action
        // button.
        builder.AddComponentParameter(7, "Template", (RenderFragment<object>)(item =>
            actionBuilder => RenderDeviceAction(actionBuilder, item as AssociatedDevice)));
        builder.CloseComponent();
    }

    private static void AddGridColumn(RenderTreeBuilder builder, int sequence, string field, string width)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<GridColumn>(0);
        builder.AddComponentParameter(1, "Field", field);
        builder.AddComponentParameter(2, "Width", width);
        builder.AddComponentParameter(3, "Title", field);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderDeviceAction(RenderTreeBuilder builder, AssociatedDevice device)
    {
        // A row counts as attached when a checksheet device has the exact same Certificate string,
        // not the normalized value that CreateDevice compares. Attached rows get the
        // error-coloured detach button; other rows get the primary attach button.
        if (Checksheet.AssociatedDevices.Any(eq => eq.Certificate == device.Certificate))
        {
            builder.OpenComponent<TelerikButton>(0);
            builder.AddComponentParameter(1, "Icon", (FontIcon)138);
            builder.AddComponentParameter(2, "ThemeColor", "error");
            // The lambda captures this row's device, so each button acts on its own row.
            builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DetachDevice(device)));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<TelerikButton>(4);
        builder.AddComponentParameter(5, "Icon", (FontIcon)141);
        builder.AddComponentParameter(6, "ThemeColor", "primary");
        builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AttachDevice(device)));
        builder.CloseComponent();
    }

    private void RenderCreateDeviceFields(RenderTreeBuilder builder)
    {
        // Enables data-annotation validation on _newDevice; OnValidSubmit, and so CreateDevice,
        // runs only when validation passes, and ValidationSummary lists any messages.
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();
        builder.OpenComponent<ValidationSummary>(1);
        builder.CloseComponent();

        // Each field receives the current value, a setter and an expression naming the property;
        // the expression lets validation link messages to that field.
        AddTextField(builder, 2, "description", "Description", _newDevice.Description,
            value => _newDevice.Description = value, () => _newDevice.Description);
        AddTextField(builder, 3, "manufacturer", "Manufacturer", _newDevice.Manufacturer,
            value => _newDevice.Manufacturer = value, () => _newDevice.Manufacturer);
        AddTextField(builder, 4, "model", "Model", _newDevice.Model,
            value => _newDevice.Model = value, () => _newDevice.Model);
        AddTextField(builder, 5, "certificate", "Certificate", _newDevice.Certificate,
            value => _newDevice.Certificate = value, () => _newDevice.Certificate);
        AddTextField(builder, 6, "exRating", "Ex Rating", _newDevice.ExRating,
            value => _newDevice.ExRating = value, () => _newDevice.ExRating);
        AddTextField(builder, 7, "group", "Group", _newDevice.Group,
            value => _newDevice.Group = value, () => _newDevice.Group);
        AddTextField(builder, 8, "tmax", "Tmax", _newDevice.Tmax,
            value => _newDevice.Tmax = value, () => _newDevice.Tmax);
        AddTextField(builder, 9, "ip", "IP", _newDevice.Ip,
            value => _newDevice.Ip = value, () => _newDevice.Ip);

        builder.OpenComponent<TelerikButton>(10);
        builder.AddComponentParameter(11, "Class", "tw-my-1.5");
        builder.AddComponentParameter(12, "ButtonType", ButtonType.Submit);
        builder.AddComponentParameter(13, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Create Device")));
        builder.CloseComponent();
    }

    private void AddTextField(RenderTreeBuilder builder, int sequence, string id, string label, string value,
        Action<string> setValue, Expression<Func<string>> valueExpression)
    {
        builder.OpenRegion(sequence);
        // The label is built by string interpolation; every caller passes literal ids and labels.
        builder.AddMarkupContent(0, $"<label for=\"{id}\" class=\"tw-block tw-mb-1\">{label}</label>");
        builder.OpenComponent<TelerikTextBox>(1);
        builder.AddComponentParameter(2, "Id", id);
        builder.AddComponentParameter(3, "Value", value);
        // Created with this component as receiver, so each edit also re-renders the selector.
        builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        builder.AddComponentParameter(5, "ValueExpression", valueExpression);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Imported once; the reference is kept for later scroll calls.
            _scrollToIdModule = await JS.InvokeAsync<IJSObjectReference>("import", "./js/scrollToId.js");
        }
        
        // This runs after every render, not only the first. Only the first load requests a
        // render; later loads show on the next render.
        await using var context = await DbFactory.CreateDbContextAsync();
        // Rows for the checksheet's catalog only; each pass opens and disposes its own context.
        CatalogDevices = await context.AssociatedDevices
            .Where(eq => eq.CatalogId == Checksheet.Catalog.Id)
            .ToListAsync();
        if (firstRender) StateHasChanged();
        await base.OnAfterRenderAsync(firstRender);
    }

    private async Task ShowCreateDeviceForm()
    {
        // Toggles, so a second click hides the form again.
        Mode = Mode == "create" ? "" : "create";
        // Awaiting the delay yields, which lets the framework render the shown or hidden form
        // before the scroll runs.
        await Task.Delay(300);
        // Scrolls to the button row, which sits just above the form when it is open.
        await _scrollToIdModule.InvokeVoidAsync("WindowScrollToId", "createDeviceForm");
    }

    private async Task AttachDevice(AssociatedDevice device)
    {
        // Adds the catalog instance itself, rebinds the parent grid so the row appears at once,
        // and then persists the checksheet.
        Checksheet.AssociatedDevices.Add(device);
        GridToRefresh.Rebind();
        await SaveManager.SaveAsync(Checksheet);
    }

    private async Task DetachDevice(AssociatedDevice listedDevice)
    {
        // Looks up the checksheet's own entry by exact certificate, because the grid row may be a
        // different object instance; that entry is then removed.
        var device = Checksheet.AssociatedDevices.FirstOrDefault(eq => eq.Certificate == listedDevice.Certificate);
        Checksheet.AssociatedDevices.Remove(device);
        GridToRefresh.Rebind();
        await SaveManager.SaveAsync(Checksheet);
    }

    private async Task CreateDevice()
    {
        // Both sides are normalized before comparing, so two certificates that
        // NormalizeCertificate maps to the same value count as one device.
        var newCertNormalized = AssociatedDeviceHelper.NormalizeCertificate(_newDevice.Certificate);
        var duplicateDevice = CatalogDevices.FirstOrDefault(eq => 
            AssociatedDeviceHelper.NormalizeCertificate(eq.Certificate) == newCertNormalized);
            
        if (duplicateDevice != null)
        {
            // A matching certificate offers to link the existing catalog device instead of
            // creating a second one.
            var linkDuplicate = await Dialogs.ConfirmAsync(
                $"Associated Device with Certificate `{duplicateDevice.Certificate}` already exists. Would you like to link this existing device to the current checksheet?",
                "Associated Device Exists");

            if (linkDuplicate)
            {
                // Adds and saves only when the checksheet does not already hold a device with that
                // normalized certificate, so linking twice adds no second entry.
                if (!Checksheet.AssociatedDevices.Any(eq => 
                    AssociatedDeviceHelper.NormalizeCertificate(eq.Certificate) == newCertNormalized))
                {
                    Checksheet.AssociatedDevices.Add(duplicateDevice);
                    await SaveManager.SaveAsync(Checksheet);
                }
                
                // Reset and close whenever the user agrees to link, whether or not anything was
                // added.
                Mode = "";
                _newDevice = new AssociatedDevice();
                GridToRefresh.Rebind();
                _assocEqGrid.Rebind();
                // The assignment sets IsVisible to false locally and passes false to the parent in
                // one step.
                await IsVisibleChanged.InvokeAsync(IsVisible = false);
            }
        }
        else
        {
            // No duplicate was found, so the device is new; the prompt warns that a created entry
            // cannot be removed.
            var confirm = await Dialogs.ConfirmAsync(
                "Make sure the items entered are correct. The entry cannot be removed after created.",
                "Confirm");

            if (confirm)
            {
                await using var context = await DbFactory.CreateDbContextAsync();
                // The device joins the checksheet's catalog, and its certificate is trimmed before
                // the insert; null stays null.
                _newDevice.CatalogId = Checksheet.Catalog.Id;
                _newDevice.Certificate = _newDevice.Certificate?.Trim();
                context.AssociatedDevices.Add(_newDevice);
                // Inserts the catalog row first; the same instance is then added to the checksheet
                // and to CatalogDevices, so both grids show it without a reload.
                await context.SaveChangesAsync();

                Checksheet.AssociatedDevices.Add(_newDevice);
                CatalogDevices.Add(_newDevice);

                GridToRefresh.Rebind();
                _assocEqGrid.Rebind();
                // The checksheet is saved after the catalog insert, because it now refers to the
                // new device.
                await SaveManager.SaveAsync(Checksheet);

                // Replaced so the saved instance stops being the form model before the window
                // closes.
                _newDevice = new AssociatedDevice();
                await IsVisibleChanged.InvokeAsync(IsVisible = false);
            }
        }
    }
    
    public class TemporaryModel
    {
        public AssociatedDevice? ValueField { get; set; }
        public string? TextField { get; set; }
    }
}

/*
 * Shows a checksheet's associated devices in a Telerik grid, with a trash button on each row, an
 * Add button and an AssociatedDevicesSelector. The Add button sets _isSelectorVisible to true. The
 * selector gets that flag through IsVisible and reports changes back through IsVisibleChanged, so
 * either side can open or close it. Detaching a device removes it from
 * Checksheet.AssociatedDevices, refreshes the grid through the captured GridRef, then saves the
 * checksheet. The grid reads Checksheet.AssociatedDevices while rendering, so Checksheet must be
 * set before the first render.
 */
using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Services.Workpack;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using CommunityToolkit.Maui.Storage;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.FontIcons;
using Colors = Telerik.Blazor.Colors;
using SearchBoxFilterMode = Telerik.Blazor.Components.SearchBoxFilterMode;

namespace LorraTix.Components.Inspections
{
    /// <summary>
    /// Represents a Blazor component that displays a list of associated equipment (devices) for a given checksheet.
    /// Allows for attachment and detachment of devices, as well as display of device details in a grid.
    /// </summary>
    public class AssociatedEquipmentView : ComponentBase
    {
        /// <summary>
        /// Gets or sets the checksheet whose associated devices are being managed.
        /// </summary>
        [Parameter]
        public Checksheet Checksheet { get; set; }

        /// <summary>
        /// Gets or sets the Telerik grid reference for the devices list.
        /// Used to refresh the grid after changes.
        /// </summary>
        private TelerikGrid<AssociatedDevice> GridRef { get; set; }

        /// <summary>
        /// Builds the devices grid, the add button and the device selector.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Blazor uses these fixed sequence numbers to match elements between renders, so each
            // one must stay a unique constant within its builder.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "tw-flex tw-flex-col tw-h-full");
            builder.AddMarkupContent(3, "<h1 class=\"tw-text-2xl tw-font-bold tw-mb-4\">Associated Devices</h1>");

            builder.OpenComponent<TelerikGrid<AssociatedDevice>>(4);
            builder.AddComponentParameter(5, "Class", "font-size");
            // The grid is bound to the checksheet's own collection, so a removal from that list
            // shows in the grid only after the Rebind call in DetachDevice.
            builder.AddComponentParameter(6, "Data", Checksheet.AssociatedDevices);
            builder.AddComponentParameter(7, "FilterMode", GridFilterMode.None);
            builder.AddComponentParameter(8, "GridColumns", new RenderFragment(columns =>
            {
                columns.OpenComponent<GridColumn>(9);
                columns.AddComponentParameter(10, "Field", "Certificate");
                columns.AddComponentParameter(11, "Width", "160px");
                columns.AddComponentParameter(12, "Title", "Certificate");
                columns.CloseComponent();

                columns.OpenComponent<GridColumn>(14);
                columns.AddComponentParameter(15, "Field", "Description");
                columns.AddComponentParameter(16, "Width", "400px");
                columns.AddComponentParameter(17, "Title", "Description");
                columns.CloseComponent();

                columns.OpenComponent<GridColumn>(19);
                columns.AddComponentParameter(20, "Field", "Manufacturer");
                columns.AddComponentParameter(21, "Width", "150px");
                columns.AddComponentParameter(22, "Title", "Manufacturer");
                columns.CloseComponent();

                columns.OpenComponent<GridColumn>(24);
                columns.AddComponentParameter(25, "Width", "50px");
                columns.AddComponentParameter(26, "Locked", true);
                // The template gets each row item as object; the 'as' cast gives the
                // AssociatedDevice, and the click handler captures it so each trash button
                // detaches only its own row.
                columns.AddAttribute(27, "Template", new RenderFragment<object>(context => template =>
                {
                    var device = context as AssociatedDevice;
                    template.OpenComponent<TelerikButton>(28);
                    template.AddComponentParameter(29, "Icon", FontIcon.Trash);
                    template.AddComponentParameter(30, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => DetachDevice(device)));
                    template.CloseComponent();
                }));
                columns.CloseComponent();
            }));
            // Blazor fills GridRef when it applies the render output, after BuildRenderTree
            // returns, so the GridToRefresh value passed to the selector comes from the reference
            // GridRef already held at render time.
            builder.AddComponentReferenceCapture(31, component => GridRef = (TelerikGrid<AssociatedDevice>)component);
            builder.CloseComponent();

            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "tw-flex tw-justify-between tw-mt-4");
            builder.OpenComponent<TelerikButton>(36);
            builder.AddComponentParameter(37, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => { _isSelectorVisible = true; }));
            builder.AddComponentParameter(38, "ButtonType", ButtonType.Button);
            builder.AddAttribute(39, "ChildContent", new RenderFragment(content => content.AddContent(40, "Add")));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(41, "<br>");
            builder.CloseElement();

            builder.OpenComponent<AssociatedDevicesSelector>(43);
            builder.AddComponentParameter(44, "Checksheet", Checksheet);
            builder.AddComponentParameter(45, "GridToRefresh", GridRef);
            builder.AddComponentParameter(46, "IsVisible", _isSelectorVisible);
            // The selector calls this when it shows or hides itself, which keeps
            // _isSelectorVisible in step and stops the next render from reopening a closed
            // selector.
            builder.AddComponentParameter(47, "IsVisibleChanged",
                EventCallback.Factory.Create<bool>(this, visible => { _isSelectorVisible = visible; }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Detaches a device from the current checksheet and refreshes the grid.
        /// </summary>
        /// <param name="device">The device to detach from the checksheet.</param>
        private async Task DetachDevice(AssociatedDevice device)
        {
            // The order is: update the in-memory list, redraw the grid, then persist. If SaveAsync
            // throws, the device has already left the list and the grid.
            Checksheet.AssociatedDevices.Remove(device);
            GridRef.Rebind();
            await SaveManager.SaveAsync(Checksheet); // Persist changes using your save manager
        }

        [Inject] private ChecksheetSaveManager SaveManager { get; set; }
        [Inject] IDbContextFactory<InspectionContext> DbFactory { get; set; }
        [Inject] private NavigationManager NavManager { get; set; }
        private AssociatedDevice _newDevice = new AssociatedDevice();

        private AssociatedDevice _selectedDevice;
        /// <summary>
        /// Starts false, so the selector is hidden until Add is clicked.
        /// </summary>
        private bool _isSelectorVisible;
    }
}

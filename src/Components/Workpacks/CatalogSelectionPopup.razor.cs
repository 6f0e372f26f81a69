/*
 * Shows a modal that lists the catalogs (labelled workpacks) in the same project group as the
 * current one, so the user can pick one for a merge. OnParametersSetAsync opens a fresh context
 * from the factory and loads the current catalog's name, a count of every other catalog, and the
 * same-group list excluding the current catalog. BuildRenderTree draws those results as a header,
 * a split ratio bar and a single-column Telerik grid. A row click stores the selection, which
 * enables "Start merge". Either that button or a row double click raises OnCatalogSelected with
 * the chosen Id, while Cancel only asks the parent, which owns Visible, to hide the popup.
 */
using LorraTix.Inspection.Manager.Models.Workpack;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Telerik.Blazor;
using Telerik.Blazor.Components;

namespace LorraTix.Components.Workpacks
{
	public class CatalogSelectionPopup : ComponentBase
	{
		/// <summary>
		/// Replaced on every parameter set; it starts empty so a render that happens before the
		/// query finishes shows a count of 0 and an empty grid.
		/// </summary>
		public List<Catalog> Catalogs { get; set; } = new List<Catalog>();
		/// <summary>
		/// Set by a single row click and cleared after a reload if its Id is no longer listed; it
		/// is the only thing that enables "Start merge".
		/// </summary>
		private Catalog? _selectedCatalog;

		[Parameter]
		public Guid CurrentCatalogId { get; set; }

		[Parameter]
		public int ProjectGroupId { get; set; }

		[Parameter]
		public EventCallback<Guid> OnCatalogSelected { get; set; }

		[Parameter]
		public bool Visible { get; set; }

		[Parameter]
		public EventCallback<bool> VisibleChanged { get; set; }

		[Inject]
		private IDbContextFactory<LorraTix.Inspection.Manager.Data.InspectionContext> DbFactory { get; set; }

		/// <summary>
		/// Counts catalogs in all project groups except the current one, so it is at least
		/// Catalogs.Count and gives the "other groups" figure by subtraction.
		/// </summary>
		private int _totalWorkpacks;
		private string? _currentWorkpackName;

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "div");
			// Visible only switches the class; the markup stays in the tree, so the grid and the
			// stored selection survive while the popup is hidden.
			builder.AddAttribute(1, "class", Visible
				? "tw-fixed tw-inset-0 tw-z-50 tw-flex tw-items-center tw-justify-center md:tw-p-4 tw-bg-black/50"
				: "tw-hidden");

			builder.OpenElement(2, "div");
			builder.AddAttribute(3, "class", "tw-w-full tw-h-[calc(100%-48px)] tw-mt-12 md:tw-mt-0 md:tw-h-auto md:tw-max-w-2xl tw-bg-white md:tw-rounded-lg tw-shadow-lg tw-overflow-hidden tw-flex tw-flex-col");

			// Header
			builder.OpenElement(4, "div");
			builder.AddAttribute(5, "class", "tw-p-4 tw-border-b tw-flex tw-justify-between tw-items-center");
			builder.OpenElement(6, "div");
			builder.AddAttribute(7, "class", "tw-flex tw-flex-col");
			builder.AddMarkupContent(8, "<h3 class=\"tw-text-lg tw-font-semibold\">Merge workpack</h3>");
			// FirstOrDefaultAsync yields null when no catalog has CurrentCatalogId, in which case
			// the "Merging into" line is left out.
			if (!string.IsNullOrEmpty(_currentWorkpackName))
			{
				builder.OpenElement(9, "div");
				builder.AddAttribute(10, "class", "tw-flex tw-items-center tw-gap-2 tw-mt-1");
				builder.AddMarkupContent(11, "<span class=\"tw-text-sm tw-text-gray-400\">Merging into</span>");
				builder.OpenElement(12, "span");
				builder.AddAttribute(13, "class", "tw-text-sm tw-font-medium tw-bg-completed-color/10 tw-text-completed-color tw-px-2.5 tw-py-1 tw-rounded-md");
				builder.AddContent(14, _currentWorkpackName);
				builder.CloseElement();
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.CloseElement();

			// Body
			builder.OpenElement(16, "div");
			builder.AddAttribute(17, "class", "tw-p-4 tw-flex-1 tw-overflow-auto");

			builder.OpenElement(18, "div");
			builder.AddAttribute(19, "class", "tw-mb-4 tw-text-gray-600 tw-bg-gray-100 tw-p-3 tw-rounded");
			builder.AddMarkupContent(20, "<p>Only workpacks from the same project group are shown to ensure compatibility during merging.</p>");

			builder.OpenElement(21, "div");
			builder.AddAttribute(22, "class", "tw-mt-3");

			builder.OpenElement(23, "div");
			builder.AddAttribute(24, "class", "tw-flex tw-justify-between tw-items-center tw-mb-2");

			builder.OpenElement(25, "div");
			builder.AddAttribute(26, "class", "tw-flex tw-items-center tw-gap-2");
			builder.AddMarkupContent(27, "<div class=\"tw-w-3 tw-h-3 tw-rounded-full tw-bg-completed-color\"></div>");
			builder.AddMarkupContent(28, "<span class=\"tw-text-sm tw-font-medium\">Same project group</span>");
			builder.OpenElement(29, "span");
			builder.AddAttribute(30, "class", "tw-text-sm tw-bg-green-100 tw-text-green-800 tw-px-2 tw-py-0.5 tw-rounded-full");
			builder.AddContent(31, Catalogs.Count);
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(33, "div");
			builder.AddAttribute(34, "class", "tw-flex tw-items-center tw-gap-2");
			builder.OpenElement(35, "span");
			builder.AddAttribute(36, "class", "tw-text-sm tw-bg-not-started-color/50 tw-text-not-started-color tw-px-2 tw-py-0.5 tw-rounded-full");
			// For example, 10 other catalogs in total with 4 in this group gives 6.
			builder.AddContent(37, _totalWorkpacks - Catalogs.Count);
			builder.CloseElement();
			builder.AddMarkupContent(39, "<span class=\"tw-text-sm tw-font-medium\">Other project groups</span><div class=\"tw-w-3 tw-h-3 tw-rounded-full tw-bg-gray-300\"></div>");
			builder.CloseElement();

			builder.CloseElement();

			builder.OpenElement(41, "div");
			builder.AddAttribute(42, "class", "tw-h-3 tw-bg-gray-100 tw-rounded-full tw-overflow-hidden tw-flex");
			// Integer division truncates: 1 of 3 gives 33 and the other bar 67, so the two widths
			// always add to 100. With no other catalogs, the same-group share is 0 and the grey
			// segment fills the bar.
			int samePercent = _totalWorkpacks > 0 ? Catalogs.Count * 100 / _totalWorkpacks : 0;
			int otherPercent = 100 - samePercent;
			builder.OpenElement(43, "div");
			builder.AddAttribute(44, "class", "tw-h-full tw-bg-completed-color tw-transition-all tw-duration-500");
			builder.AddAttribute(45, "style", "width: " + samePercent + "%");
			builder.CloseElement();
			builder.OpenElement(47, "div");
			builder.AddAttribute(48, "class", "tw-h-full tw-bg-not-started-color tw-transition-all tw-duration-500");
			builder.AddAttribute(49, "style", "width: " + otherPercent + "%");
			builder.CloseElement();
			builder.CloseElement();

			builder.CloseElement();
			builder.CloseElement();

			builder.OpenComponent<TelerikGrid<Catalog>>(51);
			builder.AddComponentParameter(52, "Data", Catalogs);
			builder.AddComponentParameter(53, "SelectionMode", GridSelectionMode.Single);
			// A single click only records the row; nothing is raised until "Start merge".
			builder.AddComponentParameter(54, "OnRowClick", EventCallback.Factory.Create<GridRowClickEventArgs>(this, args =>
			{
				_selectedCatalog = (Catalog)args.Item;
			}));
			// A double click skips the button and raises OnCatalogSelected at once, whatever row
			// is stored.
			builder.AddComponentParameter(55, "OnRowDoubleClick", EventCallback.Factory.Create<GridRowClickEventArgs>(this, SelectCatalog));
			builder.AddComponentParameter(56, "Class", "tw-border-none");
			// One column bound to Name with its header hidden, so the grid reads as a plain list.
			builder.AddComponentParameter(57, "GridColumns", (RenderFragment)(columns =>
			{
				columns.OpenComponent<GridColumn>(58);
				columns.AddComponentParameter(59, "Field", "Name");
				columns.AddComponentParameter(60, "HeaderClass", "tw-hidden");
				columns.AddComponentParameter(61, "OnCellRender", (Action<GridCellRenderEventArgs>)DisableTextWrap);
				columns.CloseComponent();
			}));
			builder.CloseComponent();

			builder.CloseElement();

			// Footer
			builder.OpenElement(63, "div");
			builder.AddAttribute(64, "class", "tw-p-4 tw-bg-gray-50 tw-flex tw-justify-end tw-gap-2 tw-border-t");

			builder.OpenComponent<TelerikButton>(65);
			// Only reports false to the parent; the stored selection is kept for the next time the
			// popup opens.
			builder.AddComponentParameter(66, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => VisibleChanged.InvokeAsync(false)));
			builder.AddComponentParameter(67, "ThemeColor", "base");
			builder.AddAttribute(68, "ChildContent", (RenderFragment)(content => content.AddContent(69, "Cancel")));
			builder.CloseComponent();

			builder.OpenComponent<TelerikButton>(71);
			// Relies on the Enabled flag below, which is false whenever no row is stored.
			builder.AddComponentParameter(72, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnCatalogSelected.InvokeAsync(_selectedCatalog!.Id)));
			builder.AddComponentParameter(73, "ButtonType", ButtonType.Button);
			builder.AddComponentParameter(74, "ThemeColor", "primary");
			builder.AddComponentParameter(75, "Enabled", _selectedCatalog != null);
			builder.AddAttribute(76, "ChildContent", (RenderFragment)(content => content.AddContent(77, "Start merge")));
			builder.CloseComponent();

			builder.CloseElement();

			builder.CloseElement();
			builder.CloseElement();
		}

		/// <summary>
		/// Runs on every parameter change, not only the first, so the three queries repeat each
		/// time the parent re-renders with new values. The context is disposed when the method
		/// returns.
		/// </summary>
		protected override async Task OnParametersSetAsync()
		{
			// Create DbContext from factory
			using var db = await DbFactory.CreateDbContextAsync();

			_currentWorkpackName = await db.Catalogs
				.Where(c => c.Id == CurrentCatalogId)
				.Select(c => c.Name)
				.FirstOrDefaultAsync();

			// Not filtered by group, unlike the list below, which is what makes the ratio bar
			// compare this group with all the others.
			_totalWorkpacks = await db.Catalogs
			.Where(c => c.Id != CurrentCatalogId)
			.CountAsync();

			// Filters through the Project navigation's GroupId and excludes the current catalog,
			// so a catalog can never be merged with itself.
			Catalogs = await db.Catalogs
				.Where(c => c.Project.GroupId == ProjectGroupId &&
				       c.Id != CurrentCatalogId)
				.ToListAsync();

			// A row selected earlier stays selected only while it is still listed.
			_selectedCatalog = Catalogs.FirstOrDefault(c => c.Id == _selectedCatalog?.Id);
		}

		/// <summary>
		/// The grid is bound to Catalogs, so each row item is a Catalog and its Id is passed on.
		/// </summary>
		private async Task SelectCatalog(GridRowClickEventArgs args)
		{
			var catalog = args.Item as Catalog;
			await OnCatalogSelected.InvokeAsync(catalog.Id);
		}

		private void DisableTextWrap(GridCellRenderEventArgs args)
		{
			// Overwrites each Name cell's class so long names break onto new lines instead of
			// widening the popup.
			args.Class = "!tw-break-words";
		}
	}
}

/*
 * Shows a donut chart of how one workpack's checksheets split by status, with extra slices for
 * transferred and deleted ones and the workpack's checksheet count in the title.
 * OnParametersSetAsync resets Data and the total. It then queries through a fresh database context
 * and fills the list. BuildRenderTree hands that same list to the chart series. ModelData turns a
 * status name into the spaced label and the capital-letter short form that the chart shows.
 */
using System.Text.RegularExpressions;
using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.Misc;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using Telerik.Blazor;
using Telerik.Blazor.Components;

namespace LorraTix.Components
{
	public class CompletionStatusComponent : ComponentBase
	{
		[Parameter] public Guid CatalogId { get; set; }
		[Inject] private IDbContextFactory<InspectionContext> DbFactory { get; set; } = null!;

		/// <summary>
		/// Each parameter change fills a new list, so a call still awaiting its queries fills a list
		/// the chart no longer shows.
		/// </summary>
		public List<ModelData> Data = [];

		/// <summary>
		/// Counts every row of the workpack, deleted and transferred ones included, and is shown
		/// only in the chart title.
		/// </summary>
		private int _totalChecksheets { get; set; }

		/// <summary>
		/// Sequence numbers stay fixed per source position so the renderer can match frames between
		/// renders, and gaps in the numbering are harmless.
		/// </summary>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenComponent<TelerikChart>(0);
			builder.AddComponentParameter(1, "Width", "100%");
			builder.AddAttribute(2, "ChildContent", (RenderFragment)(chartBuilder =>
			{
				chartBuilder.OpenComponent<ChartTitle>(3);
				chartBuilder.AddComponentParameter(4, "Text", "Total Checksheets " + _totalChecksheets.ToString());
				chartBuilder.CloseComponent();

				chartBuilder.OpenComponent<ChartLegend>(6);
				chartBuilder.AddComponentParameter(7, "Visible", true);
				chartBuilder.AddComponentParameter(8, "Position", ChartLegendPosition.Bottom);
				chartBuilder.CloseComponent();

				chartBuilder.OpenComponent<ChartSeriesItems>(10);
				chartBuilder.AddAttribute(11, "ChildContent", (RenderFragment)(itemsBuilder =>
				{
					itemsBuilder.OpenComponent<ChartSeries>(12);
					itemsBuilder.AddComponentParameter(13, "Type", ChartSeriesType.Donut);
					// The chart reads slice size from Value, fill from Color and legend text from
					// Category, by property name on ModelData.
					itemsBuilder.AddComponentParameter(14, "Data", Data);
					itemsBuilder.AddComponentParameter(15, "ColorField", "Color");
					itemsBuilder.AddComponentParameter(16, "Field", "Value");
					itemsBuilder.AddComponentParameter(17, "CategoryField", "Category");
					itemsBuilder.AddComponentParameter(18, "HoleSize", (double?)70);
					itemsBuilder.AddAttribute(19, "ChildContent", (RenderFragment)(seriesBuilder =>
					{
						seriesBuilder.OpenComponent<ChartSeriesTooltip>(20);
						seriesBuilder.AddComponentParameter(21, "Visible", true);
						seriesBuilder.AddAttribute(22, "Template", (RenderFragment<ChartSeriesTooltipTemplateContext>)(item => tooltipBuilder =>
						{
							tooltipBuilder.AddContent(23, item.FormattedValue);
						}));
						seriesBuilder.CloseComponent();

						seriesBuilder.OpenComponent<ChartSeriesLabels>(25);
						seriesBuilder.AddComponentParameter(26, "Position", ChartSeriesLabelsPosition.OutsideEnd);
						seriesBuilder.AddComponentParameter(27, "Visible", true);
						seriesBuilder.AddComponentParameter(28, "Background", "transparent");
						// A client-side label template that shows ShortCategory and the count, so
						// a category named InProgress with 4 checksheets is labelled "IP - 4".
						seriesBuilder.AddComponentParameter(29, "Template", "#= dataItem.ShortCategory # - #= value #");
						seriesBuilder.CloseComponent();
					}));
					itemsBuilder.CloseComponent();
				}));
				chartBuilder.CloseComponent();
			}));
			builder.CloseComponent();
		}

		protected override async Task OnParametersSetAsync()
		{
			// Replaced before the empty-id return, so an empty CatalogId shows no slices and no total.
			var data = Data = [];
			_totalChecksheets = 0;
			if (CatalogId == Guid.Empty)
				return;

			await using var db = await DbFactory.CreateDbContextAsync();

			var query = db.Checksheets.Where(ics => ics.WorkpackId == CatalogId);

			var totalChecksheets = await query.CountAsync();
			// A later parameter change has replaced the list, and its own call sets the total.
			if (data != Data)
				return;
			_totalChecksheets = totalChecksheets;
			// Only checksheets that are neither deleted nor transferred are grouped, one slice per
			// status present, so a status with no rows gets no slice.
			var statusSlices = await query
				.Where(ics => !ics.IsDeleted && !ics.IsTransferred)
				.GroupBy(ics => ics.Status)
				.Select(group => new ModelData
				{
					Category = group.Key.ToString(),
					Value = group.Count(),
					Color = group.Key.GetColorCode()
				}).ToListAsync();

			data.AddRange(statusSlices);


			// Counted on the unfiltered query, so a checksheet that is both transferred and
			// deleted counts here and in the deleted slice, and the slices can add up to more than
			// the total.
			var transferredCount = await query
				.CountAsync(ics => ics.IsTransferred);

			// The transferred and deleted slices are always appended, even with a count of zero.
			data.Add(new ModelData
			{
				Category = "Transferred",
				Value = transferredCount,
				Color = "#b4b4b4"
			});

			var deletedCount = await query
				.CountAsync(ics => ics.IsDeleted);

			data.Add(new ModelData
			{
				Category = "Deleted",
				Value = deletedCount,
				Color = "#717171"
			});

			await base.OnParametersSetAsync();
		}

		public class ModelData
		{
			private string _category = string.Empty;

			public string Category
			{
				get
				{
					if (!string.IsNullOrEmpty(_category))
					{
						// Inserts a space before each capital letter except the first and appends
						// the short form, so "InProgress" becomes "In Progress (IP)".
						return Regex.Replace(_category, "(?<!^)([A-Z])", " $1") + $" ({ShortCategory})";
					}

					return string.Empty;
				}
				set => _category = value;
			}

			public string ShortCategory
			{
				get
				{
					if (!string.IsNullOrEmpty(_category))
					{
						// Keeps only the capital letters, so "InProgress" gives "IP", and a name
						// with no capitals gives an empty string.
						return string.Concat(_category.Where(char.IsUpper).ToArray());
					}

					return string.Empty;
				}
			}

			public int Value { get; set; }
			public string? Color { get; set; }
		}
	}
}

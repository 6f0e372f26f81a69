/*
 * Lets a user settle conflicts between two workpack catalogs and then merge them into a new
 * workpack. On load it takes the merge service's list of resolve options and flattens each option
 * into one grid row per checksheet side, grouped by conflict. Double-clicking a two-sided row
 * opens a view-only side-by-side comparison, and its buttons write resolve actions back onto that
 * option, after which the grid is rebuilt. Merging is refused while any option side is still
 * NotResolved; otherwise the service merge runs on a background task while a loader shows its
 * progress messages. When every option is auto-resolved, the page asks for a name and merges if
 * one is given.
 */
using System.Linq.Expressions;
using LorraTix.Components.Inspections;
using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.ADHD;
using LorraTix.Inspection.Manager.Models.Workpack.Misc;
using LorraTix.Models.Inspections;
using LorraTix.Services.Workpack;
using LorraTix.Shared;
using LorraTix.Utilities;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.Blazor.Components.Grid.Filtering;
using Telerik.DataSource;
using Telerik.FontIcons;

namespace LorraTix.Pages;

[Route("/merge")]
public class MergeWorkpackPage : ComponentBase
{
	[CascadingParameter]
	public DialogFactory Dialogs { get; set; } = null!;

	/// <summary>
	/// Detail rows for the left and right comparison panels, loaded on double-click and cascaded
	/// into each panel's form.
	/// </summary>
	private AdhdDetail[]? _adhdDetails1;
	private AdhdDetail[]? _adhdDetails2;
	/// <summary>
	/// Non-null only while the comparison view is open; resolving either side or going back clears
	/// it and the grid shows again.
	/// </summary>
	private ChecksheetResolveOption? _selectedOption;

	/// <summary>
	/// Runs before OnInitializedAsync, so _originalMergeResult is set before the all-auto check
	/// there.
	/// </summary>
	protected override void OnInitialized()
	{
		_originalMergeResult = WorkpackMergeService.MergeResult;
		_flattenedMergeResult = FlattenMergeResult(_originalMergeResult);

		// Hide auto resolved entries by default
		if (!_showAuto)
			_flattenedMergeResult = _flattenedMergeResult
				.Where(entry => entry.ResolveAction == ResolveAction.NotResolved).ToList();

		// A timestamp to the minute is appended to both catalog names as the default name, which
		// the user can edit in the text box.
		_mergedWorkpackName =
			$"Merged_{WorkpackMergeService.Catalog1.Name}_{WorkpackMergeService.Catalog2.Name}_{DateTime.Now:yyyyMMddHHmm}";
	}

	protected override async Task OnInitializedAsync()
	{
		await base.OnInitializedAsync();

		// All is also true for an empty list, so a merge with no options goes straight to the name
		// prompt.
		if (_originalMergeResult.All(result => result.IsAuto))
		{
			// ask the user to enter a name for the merged workpack
			_mergedWorkpackName = await Dialogs.PromptAsync("No conflicts, enter a name for the workpack", "No conflicts",
				_mergedWorkpackName);

			// A blank or whitespace answer skips the merge. The merge is started without being
			// awaited, and its finally block re-renders the page when it ends.
			if (!string.IsNullOrWhiteSpace(_mergedWorkpackName)) _ = MergeWorkpacks();
		}
	}

	private bool IsLoading { get; set; } = false;
	private string LoadingText { get; set; } = "";

	private string _mergedWorkpackName = "";
	private bool _showAuto = false;

	private void ToggleResolvedEntries()
	{
		// Re-flattening is needed because FlattenMergeResult reads _showAuto to decide whether
		// auto options get rows.
		_showAuto = !_showAuto;
		_flattenedMergeResult = FlattenMergeResult(_originalMergeResult);
	}

	/// <summary>
	/// The clicked side gets the chosen action and the other side gets its counterpart, e.g. "Use
	/// This" on panel 1 sets Checksheet1 to Unchanged and Checksheet2 to Remove, while "make this
	/// blank" on panel 2 sets Checksheet2 to MakeBlank and Checksheet1 to Unchanged.
	/// </summary>
	private void ResolveActionHandler(Checksheet checksheet, ResolveAction action)
	{
		if (_selectedOption == null) return;

		// Matching is by object identity, so the checksheet passed in must be the same instance
		// the option holds, as RenderChecksheetPanel passes.
		if (ReferenceEquals(checksheet, _selectedOption.Checksheet1))
		{
			_selectedOption.Checksheet1ResolveAction = action;
			_selectedOption.Checksheet2ResolveAction =
				action == ResolveAction.Unchanged ? ResolveAction.Remove : ResolveAction.Unchanged;
		}
		else if (ReferenceEquals(checksheet, _selectedOption.Checksheet2))
		{
			_selectedOption.Checksheet2ResolveAction = action;
			_selectedOption.Checksheet1ResolveAction =
				action == ResolveAction.Unchanged ? ResolveAction.Remove : ResolveAction.Unchanged;
		}

		// Grid rows copy ResolveAction when they are built, so they must be rebuilt for the new
		// action and its row colour to show.
		_flattenedMergeResult = FlattenMergeResult(_originalMergeResult);
		_selectedOption = null;
		StateHasChanged();
	}

	#region Layout

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// The loader is rendered on every pass and shown or hidden only through IsLoading, so
		// progress updates just re-render with new text.
		builder.OpenComponent<TelerikLoaderContainer>(0);
		builder.AddComponentParameter(1, "Visible", IsLoading);
		builder.AddComponentParameter(2, "Text", LoadingText);
		builder.AddComponentParameter(3, "LoaderPosition", LoaderPosition.Start);
		builder.AddComponentParameter(4, "LoaderType", LoaderType.ConvergingSpinner);
		builder.CloseComponent();

		builder.OpenElement(5, "div");
		builder.AddAttribute(6, "class", "tw-flex tw-flex-col tw-h-full tw-w-full tw-overflow-hidden");

		builder.OpenComponent<AppHeader>(7);
		builder.AddComponentParameter(8, "Title", "Merge workpacks");
		builder.AddComponentParameter(9, "LeftButtonIcon", FontIcon.ChevronLeft);
		builder.AddComponentParameter(10, "OnLeftButtonClicked", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
		builder.CloseComponent();

		var option = _selectedOption;
		// The comparison view needs both sides; with no selection or a one-sided option the grid
		// view is shown instead.
		if (option is { Checksheet1: not null, Checksheet2: not null })
		{
			builder.OpenElement(11, "div");
			builder.AddAttribute(12, "class", "tw-flex-1 tw-max-h-full tw-min-h-0");
			builder.OpenElement(13, "div");
			builder.AddAttribute(14, "class", "tw-flex tw-flex-row tw-justify-around tw-mt-4 tw-h-full tw-min-h-0");
			// Each panel receives the other side's number so its button names the checksheet that
			// will be removed.
			builder.AddContent(15, RenderChecksheetPanel(option.Checksheet1, _adhdDetails1, 2));
			builder.AddContent(16, RenderChecksheetPanel(option.Checksheet2, _adhdDetails2, 1));
			builder.CloseElement();
			builder.CloseElement();
		}
		else
		{
			builder.OpenElement(20, "div");
			builder.AddAttribute(21, "class", "tw-flex-1 tw-h-full tw-min-h-0");

			builder.OpenElement(22, "div");
			builder.AddAttribute(23, "class", "tw-flex");

			builder.OpenComponent<TelerikButton>(24);
			builder.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleResolvedEntries));
			builder.AddComponentParameter(26, "ChildContent", (RenderFragment)(content =>
				content.AddContent(0, _showAuto ? "Hide Auto Resolved entries" : "Show Auto Resolved entries")));
			builder.CloseComponent();

			builder.OpenComponent<TelerikTextBox>(27);
			builder.AddComponentParameter(28, "Value", _mergedWorkpackName);
			builder.AddComponentParameter(29, "ValueChanged",
				EventCallback.Factory.Create<string>(this, value => _mergedWorkpackName = value));
			builder.AddComponentParameter(30, "ValueExpression", (Expression<Func<string>>)(() => _mergedWorkpackName));
			builder.CloseComponent();

			builder.OpenComponent<TelerikButton>(31);
			builder.AddComponentParameter(32, "Class", "header-button");
			builder.AddComponentParameter(33, "Icon", FontIcon.Save);
			builder.AddComponentParameter(34, "Title", "Merge");
			builder.AddComponentParameter(35, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, MergeWorkpacks));
			builder.AddComponentParameter(36, "ThemeColor", "primary");
			builder.AddComponentParameter(37, "Size", "md");
			builder.AddComponentParameter(38, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Merge")));
			builder.CloseComponent();

			builder.CloseElement();

			builder.OpenComponent<TelerikGrid<MergeEntry>>(39);
			builder.AddComponentParameter(40, "Data", _flattenedMergeResult);
			builder.AddComponentParameter(41, "Class", "tw-h-full");
			builder.AddComponentParameter(42, "Groupable", true);
			builder.AddComponentParameter(43, "OnStateInit",
				EventCallback.Factory.Create<GridStateEventArgs<MergeEntry>>(this, OnStateInitHandler));
			builder.AddComponentParameter(44, "OnRowDoubleClick",
				EventCallback.Factory.Create<GridRowClickEventArgs>(this, OnRowDoubleClickHandler));
			builder.AddComponentParameter(45, "OnRowRender", (Action<GridRowRenderEventArgs>)OnRowRenderHandler);
			builder.AddComponentParameter(46, "GridColumns", (RenderFragment)RenderGridColumns);
			builder.CloseComponent();

			builder.CloseElement();
		}

		builder.CloseElement();
	}

	/// <summary>
	/// Builds one half-width panel with the two resolve buttons and a read-only ChecksheetForm that
	/// gets the given detail rows as a cascading value.
	/// </summary>
	private RenderFragment RenderChecksheetPanel(Checksheet checksheet, AdhdDetail[]? adhdDetails, int otherNumber) => builder =>
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "tw-w-1/2 tw-p-2");

		builder.OpenElement(2, "div");
		builder.AddAttribute(3, "class", "tw-flex tw-mb-2 tw-space-x-2");

		builder.OpenComponent<TelerikButton>(4);
		builder.AddComponentParameter(5, "OnClick",
			EventCallback.Factory.Create<MouseEventArgs>(this, () => ResolveActionHandler(checksheet, ResolveAction.Unchanged)));
		builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(content =>
			content.AddContent(0, $"Use This and Remove Checksheet {otherNumber}")));
		builder.CloseComponent();

		builder.OpenComponent<TelerikButton>(7);
		builder.AddComponentParameter(8, "OnClick",
			EventCallback.Factory.Create<MouseEventArgs>(this, () => ResolveActionHandler(checksheet, ResolveAction.MakeBlank)));
		builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(content =>
			content.AddContent(0, "Keep both and make this blank checksheet")));
		builder.CloseComponent();

		builder.CloseElement();

		builder.OpenElement(10, "div");
		builder.AddAttribute(11, "class", "tw-overflow-y-auto tw-h-full");
		builder.OpenComponent<CascadingValue<AdhdDetail[]?>>(12);
		builder.AddComponentParameter(13, "Value", adhdDetails);
		builder.AddComponentParameter(14, "ChildContent", (RenderFragment)(content =>
		{
			content.OpenComponent<ChecksheetForm>(0);
			content.AddComponentParameter(1, "Checksheet", checksheet);
			content.AddComponentParameter(2, "IsViewOnly", true);
			content.CloseComponent();
		}));
		builder.CloseComponent();
		builder.CloseElement();

		builder.CloseElement();
	};

	/// <summary>
	/// A fixed-width column of status dots comes first, then text columns bound by property path
	/// into MergeEntry.
	/// </summary>
	private static void RenderGridColumns(RenderTreeBuilder builder)
	{
		builder.OpenComponent<GridCommandColumn>(0);
		builder.AddComponentParameter(1, "Resizable", false);
		builder.AddComponentParameter(2, "Width", "70px");
		builder.AddComponentParameter(3, "Title", "");
		builder.AddComponentParameter(4, "ChildContent", (RenderFragment<object>)RenderStatusButtons);
		builder.CloseComponent();

		AddColumn(builder, 5, "Checksheet.TagNo", "150px", "Tag No");
		AddColumn(builder, 6, "Checksheet.Description", "auto", "Description");
		AddColumn(builder, 7, "Checksheet.Area", "230px", "Area");
		AddColumn(builder, 8, "Checksheet.Location", "400px", "Location");
		AddColumn(builder, 9, "ResolveAction", "150px", "Resolve Action");
	}

	private static void AddColumn(RenderTreeBuilder builder, int sequence, string field, string width, string title)
	{
		// The region scopes the inner sequence numbers 0 to 3, so repeated calls don't clash with
		// each other or with the caller's numbers.
		builder.OpenRegion(sequence);
		builder.OpenComponent<GridColumn>(0);
		builder.AddComponentParameter(1, "Field", field);
		builder.AddComponentParameter(2, "Width", width);
		builder.AddComponentParameter(3, "Title", title);
		builder.CloseComponent();
		builder.CloseRegion();
	}

	private static RenderFragment RenderStatusButtons(object dataItem) => builder =>
	{
		var checksheet = ((MergeEntry)dataItem).Checksheet;

		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "tw-flex tw-flex-row");

		// One dot for most statuses, two for review stages and three for approval stages, so the
		// number of dots shows how far the checksheet has progressed.
		var buttonCount = checksheet.Status switch
		{
			ChecksheetStatus.ReviewInProgress or ChecksheetStatus.ReviewCompleted => 2,
			ChecksheetStatus.ApprovalInProgress or ChecksheetStatus.ApprovalCompleted => 3,
			_ => 1
		};

		for (var i = 0; i < buttonCount; i++)
		{
			// Deleted takes precedence over transferred, and either one replaces the status-based
			// colour class on every dot.
			var statusClass = checksheet.IsDeleted
				? "status-button-deleted"
				: checksheet.IsTransferred
					? "status-button-transferred"
					: "status-button-" + StringCaseConverters.PascalToSnakeCase(checksheet.Status.ToString());

			builder.OpenComponent<TelerikButton>(2);
			builder.AddComponentParameter(3, "Class", statusClass + " tw-w-4");
			builder.AddComponentParameter(4, "Size", "sm");
			builder.AddComponentParameter(5, "Icon", FontIcon.Circle);
			builder.AddComponentParameter(6, "FillMode", "flat");
			builder.CloseComponent();
		}

		builder.CloseElement();
	};

	#endregion

	#region Merge Result

	private List<ChecksheetResolveOption> _originalMergeResult = null!;
	private List<MergeEntry> _flattenedMergeResult = null!;

	/// <summary>
	/// Each option gives up to two rows, one per non-null checksheet, tagged 1 or 2 so a
	/// double-click can find the option again. Both rows of a conflict share its GroupKey, and all
	/// auto options share the group "Auto".
	/// </summary>
	private List<MergeEntry> FlattenMergeResult(List<ChecksheetResolveOption> mergeResult)
	{
		var result = new List<MergeEntry>();
		// The filter works on a new list and never edits the options list itself.
		var filteredResult = new List<ChecksheetResolveOption>(mergeResult);

		// filter out auto resolved entries if _showAuto is false
		if (!_showAuto) filteredResult = filteredResult.Where(option => !option.IsAuto).ToList();

		foreach (var option in filteredResult)
		{
			string groupKey = option.IsAuto ? "Auto" : option.GroupKey;

			if (option.Checksheet1 != null)
			{
				result.Add(new MergeEntry
				{
					ChecksheetId = option.Checksheet1Id,
					Checksheet = option.Checksheet1,
					ResolveAction = option.Checksheet1ResolveAction,
					GroupKey = groupKey,
					ChecksheetNumber = 1
				});
			}

			if (option.Checksheet2 != null)
			{
				result.Add(new MergeEntry
				{
					ChecksheetId = option.Checksheet2Id,
					Checksheet = option.Checksheet2,
					ResolveAction = option.Checksheet2ResolveAction,
					GroupKey = groupKey,
					ChecksheetNumber = 2
				});
			}
		}

		return result;
	}


	private async Task GoBack()
	{
		// With a comparison open, Back just closes it and keeps all progress, without asking.
		if (_selectedOption != null)
		{
			_selectedOption = null;
			return;
		}

		if (await Dialogs.ConfirmAsync("You will lose all merge progress. Exit merging?", "Are you sure?"))
			NavManager.NavigateTo("/", false, false);
	}

	private async Task MergeWorkpacks()
	{
		// check if all left are resolved
		if (_originalMergeResult.Any(option =>
				option.Checksheet1ResolveAction == ResolveAction.NotResolved ||
				option.Checksheet2ResolveAction == ResolveAction.NotResolved))
		{
			await Dialogs.AlertAsync("All conflicts must be resolved before merging.", "Unresolved conflicts");
			return;
		}

		try
		{
			IsLoading = true;
			LoadingText = "Merging workpack...";

			// The Progress instance is created on the render context, so its callbacks run there;
			// InvokeAsync then queues a re-render to show the new message.
			var progress = new Progress<string>(message =>
			{
				LoadingText = message;
				InvokeAsync(StateHasChanged);
			});

			// Task.Run keeps the merge off the render context so the loader can update while it
			// runs.
			await Task.Run(() => WorkpackMergeService.MergeWorkpacksAsync(_originalMergeResult, _mergedWorkpackName, progress));

			await Dialogs.AlertAsync("Workpacks merged successfully!", "Merge Complete");
			NavManager.NavigateTo("/", false, false);
		}
		catch (Exception ex)
		{
			// On failure the page stays open with all choices intact, so the merge can be retried.
			await Dialogs.AlertAsync("An error occurred during merging: " + ex.Message, "Merge Failed");
		}
		finally
		{
			IsLoading = false;
			// Also when started from OnInitializedAsync, where no event handler renders afterwards.
			await InvokeAsync(StateHasChanged);
		}
	}

	#endregion

	private static void OnStateInitHandler(GridStateEventArgs<MergeEntry> args)
	{
		// Rows start grouped by GroupKey so both sides of a conflict sit together and auto options
		// gather under one group.
		args.GridState = new GridState<MergeEntry>
		{
			GroupDescriptors = new List<GroupDescriptor>
			{
				new()
				{
					Member = "GroupKey",
					MemberType = typeof(object)
				}
			}
		};
	}

	private static void OnRowRenderHandler(GridRowRenderEventArgs args)
	{
		var item = (MergeEntry)args.Item;

		// NotResolved and any other action get no class. The leading "!" makes the background
		// utility important so it wins over the grid's own row styling.
		args.Class = item.ResolveAction switch
		{
			ResolveAction.Unchanged => "!tw-bg-completed-color/50",
			ResolveAction.Remove => "!tw-bg-red-200",
			ResolveAction.MakeBlank => "!tw-bg-completed-color/25",
			_ => string.Empty
		};
	}

	private void OnRowDoubleClickHandler(GridRowClickEventArgs args)
	{
		var entry = (MergeEntry)args.Item;

		// find the original option from _originalMergeResult
		var originalOption = _originalMergeResult.FirstOrDefault(option =>
			(option.Checksheet1Id == entry.ChecksheetId && entry.ChecksheetNumber == 1) ||
			(option.Checksheet2Id == entry.ChecksheetId && entry.ChecksheetNumber == 2));

		// A one-sided option (shown with the auto entries) has nothing to compare.
		if (originalOption is { Checksheet1: not null, Checksheet2: not null })
		{
			_selectedOption = originalOption;

			// Details are matched on the checksheet's workpack as catalog and its dossier id as
			// text, and are read without change tracking since the panels only display them.
			_adhdDetails1 = Db.AdhdDetails.AsNoTracking()
				.Where(adhd => adhd.CatalogId == originalOption.Checksheet1.WorkpackId
				               && adhd.DossierId == originalOption.Checksheet1.DossierId.ToString())
				.ToArray();

			_adhdDetails2 = Db.AdhdDetails.AsNoTracking()
				.Where(adhd => adhd.CatalogId == originalOption.Checksheet2.WorkpackId
				               && adhd.DossierId == originalOption.Checksheet2.DossierId.ToString())
				.ToArray();
		}

		StateHasChanged();
	}

	#region Services and grid row type

	[Inject]
	private InspectionContext Db { get; set; } = null!;

	[Inject]
	private NavigationManager NavManager { get; set; } = null!;

	[Inject]
	private WorkpackMergeService WorkpackMergeService { get; set; } = null!;

	/// <summary>
	/// One grid row per checksheet side, holding a copy of that side's resolve action from the time
	/// of flattening.
	/// </summary>
	public class MergeEntry
	{
		public Guid ChecksheetId { get; set; }
		public Checksheet Checksheet { get; set; } = null!;
		public ResolveAction ResolveAction { get; set; }
		public string GroupKey { get; set; } = null!;
		public int ChecksheetNumber { get; set; }
	}

	#endregion
}

/*
 * Provides the toolbar and filter dialog for a checksheet grid. The dialog shows one toggle per
 * checksheet status, in a fixed order and colour. Confirm closes it with a grid state whose filter
 * ORs the selected statuses together, while Cancel closes it with null. Next to the dialog, the
 * component renders buttons for column visibility, selection-only view, trashcan and transferred
 * views. The column and selection buttons do not change local state; they report the requested
 * value to the parent, which must pass the new value back in. The trashcan and transferred buttons
 * flip local properties that notify the parent, and each button is hidden while the other view is
 * active.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Telerik.Blazor.Components;
using Telerik.DataSource;
using Telerik.FontIcons;

using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.Misc;
using LorraTix.Inspection.Manager.Extensions;
using LorraTix.Utilities;

namespace LorraTix.Components.Workpacks
{
	public class StatusFilterToolbar : DialogBase
	{
		/// <summary>
		/// Sets the order of the toggles in the dialog and the order of the equality filters that
		/// CreateStatusFilter builds.
		/// </summary>
		private static readonly ChecksheetStatus[] StatusOrder = {
			ChecksheetStatus.NotStarted,
			ChecksheetStatus.InProgress,
			ChecksheetStatus.ReviewInProgress,
			ChecksheetStatus.ApprovalInProgress,
			ChecksheetStatus.Completed,
			ChecksheetStatus.ReviewCompleted,
			ChecksheetStatus.ApprovalCompleted
		};

		[Parameter]
		public bool IsWideWindow { get; set; }
		
		[Parameter]
		public bool IsAllColumnsVisible { get; set; }
		
		[Parameter]
		public EventCallback<bool> VisibilityChanged { get; set; }

		[Parameter]
		public EventCallback<bool> OnViewingTrashcanChanged { get; set; }
		
		[Parameter]
		public EventCallback<bool> OnViewingTransferredChanged { get; set; }
		
		[Parameter]
		public bool IsShowingSelection { get; set; }
		
		[Parameter]
		public int SelectedCount { get; set; }
		
		[Parameter]
		public EventCallback<bool> ShowSelectionChanged { get; set; }
		
		private bool _isViewingTrashcan;
		/// <summary>
		/// The setter returns early on an unchanged value, so OnViewingTrashcanChanged only fires
		/// on a real transition.
		/// </summary>
		public bool IsViewingTrashcan
		{
			get => _isViewingTrashcan;
			set
			{
				if (_isViewingTrashcan == value)
				{
					return;
				}
				
				_isViewingTrashcan = value;
				OnViewingTrashcanChanged.InvokeAsync(value);
			}
		}
		
		private bool _isViewingTransferred;
		/// <summary>
		/// Like IsViewingTrashcan, this notifies the parent only when the value actually changes.
		/// </summary>
		public bool IsViewingTransferred
		{
			get => _isViewingTransferred;
			set
			{
				if (_isViewingTransferred == value)
				{
					return;
				}
				
				_isViewingTransferred = value;
				OnViewingTransferredChanged.InvokeAsync(value);
			}
		}

		public bool IsNotStartedVisible { get; set; } = true;
		public bool IsInProgressVisible { get; set; } = true;
		public bool IsCompletedVisible { get; set; } = true;
		
		/// <summary>
		/// Every status starts selected, so confirming the dialog without changing anything
		/// produces a filter that matches all seven listed statuses.
		/// </summary>
		public Dictionary<ChecksheetStatus, bool> StatusFilters { get; set; } = new()
		{
			{ ChecksheetStatus.NotStarted, true },
			{ ChecksheetStatus.InProgress, true },
			{ ChecksheetStatus.ReviewInProgress, true },
			{ ChecksheetStatus.ApprovalInProgress, true },
			{ ChecksheetStatus.Completed, true },
			{ ChecksheetStatus.ReviewCompleted, true },
			{ ChecksheetStatus.ApprovalCompleted, true },
		};

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenComponent<TelerikDialog>(0);
			builder.AddComponentParameter(1, "Width", "320px");
			builder.AddComponentParameter(2, "Title", "Filters");
			builder.AddComponentParameter(3, "Visible", IsVisible);
			builder.AddComponentParameter(4, "VisibleChanged", EventCallback.Factory.Create<bool>(this, (bool value) =>
			{
				IsVisible = value;
			}));
			builder.AddComponentParameter(5, "DialogContent", (RenderFragment)(content =>
			{
				content.OpenElement(0, "div");
				content.AddAttribute(1, "class", "tw-flex tw-flex-col tw-gap-y-1.5");
				foreach (var status in StatusOrder)
				{
					// The CSS class suffix is derived from the enum name by
					// StringCaseConverters.PascalToSnakeCase, so each status toggle gets its own
					// selector.
					var toggleClass = "status-toggle-" + StringCaseConverters.PascalToSnakeCase(status.ToString());
					content.OpenComponent<TelerikToggleButton>(2);
					content.AddComponentParameter(3, "Class", "tw-h-12 tw-flex tw-items-center tw-gap-2 " + toggleClass);
					content.AddComponentParameter(4, "Selected", StatusFilters[status]);
					// The foreach variable is a fresh copy on each iteration, so each toggle's
					// handler updates only its own status entry.
					content.AddComponentParameter(5, "SelectedChanged", EventCallback.Factory.Create<bool>(this, (bool value) =>
					{
						StatusFilters[status] = value;
					}));
					content.AddComponentParameter(6, "ChildContent", (RenderFragment)(toggle =>
					{
						toggle.OpenElement(0, "span");
						toggle.AddAttribute(1, "class", "tw-inline-block tw-w-3 tw-h-3 tw-rounded-full tw-flex-shrink-0 status-dot");
						toggle.AddAttribute(2, "style", GetDotStyle(status));
						toggle.CloseElement();
						toggle.OpenElement(3, "span");
						toggle.AddAttribute(4, "class", "status-text");
						toggle.AddAttribute(5, "style", GetStatusTextStyle(status));
						toggle.AddContent(6, StringExtensions.IndentPascalCase(status.ToString()));
						toggle.CloseElement();
					}));
					content.CloseComponent();
				}
				content.CloseElement();
			}));
			builder.AddComponentParameter(6, "DialogButtons", (RenderFragment)(buttons =>
			{
				buttons.OpenComponent<TelerikButton>(0);
				buttons.AddComponentParameter(1, "Icon", FontIcon.X);
				buttons.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
				{
					Close(null);
				}));
				buttons.AddComponentParameter(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Cancel")));
				buttons.CloseComponent();

				buttons.OpenComponent<TelerikButton>(4);
				buttons.AddComponentParameter(5, "Icon", FontIcon.Check);
				buttons.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
				{
					Close(CreateFilter());
				}));
				buttons.AddComponentParameter(7, "ThemeColor", "primary");
				buttons.AddComponentParameter(8, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Confirm")));
				buttons.CloseComponent();
			}));
			builder.CloseComponent();

			// The column toggle only appears on narrow windows. Its icon and red theme signal that
			// some columns are currently hidden.
			if (!IsWideWindow)
			{
				builder.OpenComponent<TelerikButton>(7);
				builder.AddComponentParameter(8, "Icon", IsAllColumnsVisible ? FontIcon.Columns : FontIcon.EyeSlash);
				builder.AddComponentParameter(9, "ThemeColor", IsAllColumnsVisible ? "base" : "error");
				builder.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleColumns));
				builder.CloseComponent();
			}

			builder.OpenComponent<TelerikButton>(11);
			builder.AddComponentParameter(12, "Icon", FontIcon.CheckboxChecked);
			// Asks the parent to switch to the opposite of the current IsShowingSelection value.
			// The button label only changes after the parent passes the new value back in.
			builder.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowSelectionChanged.InvokeAsync(!IsShowingSelection)));
			builder.AddComponentParameter(14, "ChildContent", (RenderFragment)(text =>
				text.AddContent(0, IsShowingSelection ? "Show All" : $"Show Selected ({SelectedCount})")));
			builder.CloseComponent();

			// While the transferred view is active, the trashcan button is hidden, and the
			// transferred button below is hidden while viewing the trashcan. In each view, the
			// visible button's "Go Back" label leaves that view.
			if (!IsViewingTransferred)
			{
				builder.OpenComponent<TelerikButton>(15);
				builder.AddComponentParameter(16, "Icon", IsViewingTrashcan ? FontIcon.ArrowLeft : FontIcon.Trash);
				builder.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
				{
					IsViewingTrashcan = !IsViewingTrashcan;
				}));
				builder.AddComponentParameter(18, "ChildContent", (RenderFragment)(text =>
					text.AddContent(0, IsViewingTrashcan ? "Go Back" : "Trashcan")));
				builder.CloseComponent();
			}

			if (!IsViewingTrashcan)
			{
				builder.OpenComponent<TelerikButton>(19);
				builder.AddComponentParameter(20, "Icon", IsViewingTransferred ? FontIcon.ArrowLeft : FontIcon.Share);
				builder.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
				{
					IsViewingTransferred = !IsViewingTransferred;
				}));
				builder.AddComponentParameter(22, "ChildContent", (RenderFragment)(text =>
					text.AddContent(0, IsViewingTransferred ? "Go Back" : "Transferred")));
				builder.CloseComponent();
			}
		}

		private GridState<Checksheet> CreateFilter()
		{
			return new GridState<Checksheet>
			{
				FilterDescriptors = new List<IFilterDescriptor>
				{
					CreateStatusFilter(),
				},
			};
		}

		/// <summary>
		/// Builds an OR composite of one Status == value descriptor per selected status, in
		/// StatusOrder order. For example, with only NotStarted and Completed selected, the result
		/// is Status == NotStarted OR Status == Completed. The ContainsKey check skips any status
		/// that has no entry in StatusFilters.
		/// </summary>
		private IFilterDescriptor CreateStatusFilter()
		{
			var filter = new CompositeFilterDescriptor()
			{
				LogicalOperator = FilterCompositionLogicalOperator.Or,
			};
			
			foreach (var descriptor in StatusOrder
				.Where(status => StatusFilters.ContainsKey(status) && StatusFilters[status])
				.Select(status => new FilterDescriptor
				{
					Member = nameof(Checksheet.Status),
					Operator = FilterOperator.IsEqualTo,
					Value = status,
				})
			)
			{
				filter.FilterDescriptors.Add(descriptor);
			}

			return filter;
		}

		/// <summary>
		/// Sends the negated current visibility to the parent and does not change
		/// IsAllColumnsVisible itself.
		/// </summary>
		private void ToggleColumns()
		{
			VisibilityChanged.InvokeAsync(!IsAllColumnsVisible);
		}

		/// <summary>
		/// The seven listed statuses get fixed hex colours. Any other enum value falls back to the
		/// GetColorCode extension.
		/// </summary>
		private static string GetStatusColor(ChecksheetStatus status)
		{
			return status switch
			{
				ChecksheetStatus.NotStarted => "#404040", // Grey
				ChecksheetStatus.InProgress => "#f59e42", // Orange
				ChecksheetStatus.Completed => "#a5d608", // Light Green
				ChecksheetStatus.ReviewInProgress => "#c3672e",
				ChecksheetStatus.ReviewCompleted => "#83ab40", // Mid Green
				ChecksheetStatus.ApprovalInProgress => "#804e1a",
				ChecksheetStatus.ApprovalCompleted => "#546e29", // Dark Green
				_ => status.GetColorCode()
			};
		}

		private static string GetStatusTextStyle(ChecksheetStatus status) => $"color: {GetStatusColor(status)}";
		private static string GetDotStyle(ChecksheetStatus status) => $"background-color: {GetStatusColor(status)}";
	}
}

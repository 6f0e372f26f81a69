using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Messages;
using LorraTix.Services.IO;
using LorraTix.Services.Navigation;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using Document = LorraTix.Inspection.Manager.Models.Workpack.Document;
using Checksheet = LorraTix.Inspection.Manager.Models.Workpack.Checksheet;
using Telerik.Blazor.Components;

namespace LorraTix.Components.Inspections
{
	/// <summary>
	/// Represents a Blazor component that displays a hierarchical list of documents and their sections.
	/// Supports opening documents in a windowed context and listens for document attachment/deletion events.
	/// </summary>
	public class DocumentList : ComponentBase
	{
		/// <summary>
		/// Gets or sets the list of documents to display in the panel bar, including their sections.
		/// </summary>
		public System.Collections.Generic.List<Document> Data { get; set; }

		/// <summary>
		/// Gets or sets the current checksheet associated with this document list.
		/// </summary>
		public Checksheet Checksheet { get; set; }

		/// <summary>
		/// Gets or sets the checksheet ID to load documents for.
		/// </summary>
		[Parameter] public Guid ChecksheetId { get; set; } = Guid.Empty;

		/// <summary>
		/// Gets the dialog service for showing Telerik dialogs.
		/// </summary>
		[CascadingParameter] public Telerik.Blazor.DialogFactory Dialogs { get; set; }

		[Inject]
		private DocumentsWindowsService DocumentsWindowsService { get; set; }
		
		[Inject]
		private IDbContextFactory<InspectionContext> DbFactory { get; set; }
		
		[Inject]
		private IPathService PathService { get; set; }

		/// <summary>
		/// Builds the header and the panel bar of documents and their sections.
		/// </summary>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.AddMarkupContent(0, "<div class=\"top-row ps-3 navbar navbar-dark\"><div class=\"container-fluid\"><a class=\"navbar-brand\" style=\"color:#717171\">Documents</a></div></div>");
			builder.OpenComponent<TelerikPanelBar>(1);
			builder.AddComponentParameter(2, "Class", "scrollable-pane");
			// Data stays null until the first OnParametersSetAsync call finishes, so the panel bar
			// can render once with no items.
			builder.AddComponentParameter(3, "Data", Data);
			builder.AddComponentParameter(4, "OnItemClick",
				EventCallback.Factory.Create<PanelBarItemClickEventArgs>(this, OnDocumentClick));
			builder.AddAttribute(5, "PanelBarBindings", new RenderFragment(bindings =>
			{
				bindings.OpenComponent<PanelBarBinding>(6);
				bindings.AddComponentParameter(7, "TextField", "NoIssued");
				bindings.AddAttribute(8, "HeaderTemplate", new RenderFragment<object>(context => header =>
				{
					// NoIssued is read without a null check, so every root item must be a
					// Document.
					var document = context as Document;
					header.OpenElement(9, "span");
					header.AddAttribute(10, "class", "k-link");
					header.OpenElement(12, "span");
					header.AddAttribute(13, "class", "tw-flex tw-items-center tw-gap-1");
					header.OpenElement(15, "span");
					header.AddContent(17, document.NoIssued);
					header.CloseElement();
					// This is an exact, case-sensitive match: only the lowercase value shows the
					// attachment badge, while sorting ignores case.
					if (document.Type == "external_doc")
					{
						header.AddMarkupContent(18, "<span class=\"tw-inline-flex tw-items-center tw-gap-1 tw-text-xs tw-bg-blue-100 tw-text-blue-700 tw-px-2 tw-py-0.5 tw-rounded tw-font-medium\"><svg class=\"tw-w-3 tw-h-3\" fill=\"currentColor\" viewBox=\"0 0 16 16\"><path d=\"M4.5 3a2.5 2.5 0 0 1 5 0v9a1.5 1.5 0 0 1-3 0V5a.5.5 0 0 1 1 0v7a.5.5 0 0 0 1 0V3a1.5 1.5 0 1 0-3 0v9a2.5 2.5 0 0 0 5 0V5a.5.5 0 0 1 1 0v7a3.5 3.5 0 1 1-7 0V3z\"></path></svg></span>");
					}
					header.CloseElement();
					header.CloseElement();
				}));
				bindings.CloseComponent();

				bindings.OpenComponent<PanelBarBinding>(20);
				// Level 1 describes the children of each document: their text comes from Name and
				// their nested items from Sections.
				bindings.AddComponentParameter(21, "Level", 1);
				bindings.AddComponentParameter(22, "TextField", "Name");
				bindings.AddComponentParameter(23, "ItemsField", "Sections");
				bindings.CloseComponent();
			}));
			builder.CloseComponent();
		}

		protected override async Task OnParametersSetAsync()
		{
			await using var db = await DbFactory.CreateDbContextAsync();
			// FirstAsync throws when no checksheet has this Id, including the default Guid.Empty.
			Checksheet = await db.Checksheets
				.AsNoTracking()
				.FirstAsync(c => c.Id == ChecksheetId);

			// Only documents in the same workpack that are also linked to this checksheet are
			// kept. They are untracked because the context is disposed when this method returns.
			var allDocuments = await db.Documents
				.AsNoTracking()
				.Where(d => d.WorkpackId == Checksheet.WorkpackId)
				.Where(doc => doc.Checksheet.Any(cs => cs.Id == ChecksheetId))
				.ToListAsync();
			
			// Sort: CERT first, then INSTR/DOC alphabetically, then EXTERNAL_DOC at the bottom
			Data = allDocuments
				.OrderBy(d => GetDocumentTypeSortOrder(d.Type))
				.ThenBy(d => d.Type, StringComparer.OrdinalIgnoreCase)
				.ThenBy(d => d.NoIssued, StringComparer.OrdinalIgnoreCase)
				.ToList();
			
			await base.OnParametersSetAsync();
		}

		/// <summary>
		/// Gets the sort order for document types: CERT = 0, INSTR/DOC/etc. = 1, EXTERNAL_DOC = 2.
		/// This ensures CERT documents appear first, then other documents alphabetically, and external documents at the bottom.
		/// </summary>
		private static int GetDocumentTypeSortOrder(string? type)
		{
			// A null type maps to 1. For example, "Cert" gives 0, "instr" gives 1 and
			// "EXTERNAL_DOC" gives 2. Ties are then broken by type name, then NoIssued.
			return type?.ToLowerInvariant() switch
			{
				"cert" => 0,           // CERT first
				"external_doc" => 2,   // EXTERNAL_DOC at bottom
				_ => 1                  // All other types (instr, doc, etc.) in the middle
			};
		}

		/// <summary>
		/// Handles the click event on a document item and opens it in a window if it exists.
		/// </summary>
		/// <param name="args">Event arguments containing the clicked item.</param>
		private async Task OnDocumentClick(PanelBarItemClickEventArgs args)
		{
			// Clicks on items that are not a Document are ignored.
			var document = args.Item as Document;
			if (document == null)
				return;

			var documentPath = PathService.GetDocumentPath(document.WorkpackId, document);
			
            // File.Exists returns false, rather than throwing, for a null or invalid path or a
            // denied location, so those cases also show the alert.
            if (!File.Exists(documentPath))
            {
                await Dialogs.AlertAsync("The document you are trying to open does not exist." +
                        "This can happen in Transfer IWP or documents are opt-out when the IWP is built",
                        "Document does not exist");
                return;
			}
			// The full sorted list is passed along with the clicked document's Id.
			DocumentsWindowsService.OpenWithDocument(document.Id, Checksheet.WorkpackId, Data, Checksheet.Id);
		}

		/// <summary>
		/// Registers messenger handlers for document attachment and deletion events on initialization.
		/// </summary>
		protected override void OnInitialized()
		{
			base.OnInitialized();
			// The messenger holds this recipient weakly. Messages for other checksheets are
			// ignored.
			WeakReferenceMessenger.Default.Register<DocumentAttachedMessage>(this, (_, msg) =>
			{
				if (msg.ChecksheetId == ChecksheetId)
					_ = InvokeAsync(async () =>
					{
						// The lifecycle method is called directly only to reload Data, and that
						// does not render by itself, which is why StateHasChanged follows.
						await OnParametersSetAsync();
						StateHasChanged();
					});
			});

			WeakReferenceMessenger.Default.Register<DocumentDeletedMessage>(this, (_, msg) =>
			{
				if (msg.ChecksheetId == ChecksheetId)
					_ = InvokeAsync(async () =>
					{
						await OnParametersSetAsync();
						StateHasChanged();
					});
			});
		}
	}
}

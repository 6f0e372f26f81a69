/*
 * Renders an inspection checksheet as a Blazor form and routes its sign-off, unsign, review and
 * history actions to the auditor service. BuildRenderTree shows at most one state banner for a
 * transferred, trashed or signed sheet, then a separate review banner. Below them it places the
 * sections inside a cascading EditForm whose fieldset is disabled when editing is not allowed,
 * followed by a history window and the remove-signature dialog. Each action handler awaits the
 * auditor call, refreshes field visibility where the form content may have changed, raises
 * OnLockStateChanged for the parent, then re-renders. A messenger subscription registered in
 * OnInitialized and removed in Dispose keeps ProtectionType in step with messages sent elsewhere.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.Data;
using LorraTix.Inspection.Manager.Models.Workpack.Misc;
using LorraTix.Messages.Inspection;
using LorraTix.Models.UI;
using LorraTix.Services.Workpack;
using LorraTix.Utilities.Workpack;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.FontIcons;

namespace LorraTix.Components.Inspections;

/// <summary>
/// Implements IDisposable so the messenger registration made in OnInitialized is removed when the
/// component leaves the render tree.
/// </summary>
public class ChecksheetForm : ComponentBase, IDisposable
{
    /// <summary>
    /// Performs the sign, unsign, reset and review-creation operations that the handlers here
    /// await; this component only decides when to call them and what to do afterwards.
    /// </summary>
    [Inject]
    private ChecksheetAuditorService Auditor { get; set; } = null!;

    /// <summary>
    /// A factory rather than a single injected context, so each query can get its own short-lived
    /// context that is disposed after use.
    /// </summary>
    [Inject]
    private IDbContextFactory<Inspection.Manager.Data.InspectionContext> DbFactory { get; set; } = null!;

    /// <summary>
    /// Cascaded from an ancestor; the handlers dereference it with ! when asking for confirmation,
    /// so an ancestor must supply it before sign-off or review removal is attempted.
    /// </summary>
    [CascadingParameter]
    public DialogFactory? Dialogs { get; set; }

    /// <summary>
    /// The same instance is used as the EditForm model, cascaded to child components, passed to
    /// every auditor call and updated by the messenger handler.
    /// </summary>
    [Parameter]
    public Checksheet Checksheet { get; set; } = null!;
    /// <summary>
    /// Disables the fieldset and hides the signed-sheet banner with its unsign and review buttons;
    /// it does not hide the transferred, trashed or review banners.
    /// </summary>
    [Parameter]
    public bool IsViewOnly { get; set; }
    /// <summary>
    /// Raised after each sign, unsign, review reset or review creation, before this component
    /// re-renders, so the parent can refresh.
    /// </summary>
    [Parameter]
    public EventCallback OnLockStateChanged { get; set; }

    /// <summary>
    /// Drives the remove-signature dialog; it is set by the Clear Signature button and cleared by
    /// Cancel, by the dialog's own close, or after an unsign completes.
    /// </summary>
    private bool IsUnsignWindowVisible { get; set; }
    /// <summary>
    /// This disables only the "Remove Signature and Changes" button; plain unsign stays available
    /// whatever the status.
    /// </summary>
    private bool IsRemoveWorkEnabled => !(Checksheet.Status == ChecksheetStatus.Completed); // if the checksheet is signed don't allow them to remove the work.
    /// <summary>
    /// Data for the history window, set by ShowHistory when a section reports a history button
    /// click; it is null until then.
    /// </summary>
    public InspectionHistoryData History { get; set; }
    private bool _isHistoryVisible;

    private bool _isClearSignatureVisible;

    /// <summary>
    /// Each read of this property creates a new context, so a caller should take it once into a
    /// using variable, as SignChecksheet does, so that it is disposed.
    /// </summary>
    private Inspection.Manager.Data.InspectionContext Db => this.DbFactory.CreateDbContext();

    /// <summary>
    /// The sequence numbers passed to the builder are fixed per call site so the renderer's diff
    /// can match frames between renders; reusing or reordering them would make it match the wrong
    /// elements.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Transferred wins over deleted, and deleted wins over locked, so at most one of these
        // three banners renders even when several flags are set.
        if (Checksheet.IsTransferred)
        {
            builder.AddMarkupContent(0, "<div class=\"tw-sticky tw-top-0 tw-text-center tw-rounded tw-bg-blue-600 tw-z-[50] tw-p-2 tw-mx-2 tw-mt-2\"><span class=\"tw-text-base sm:tw-text-xl tw-p-1 tw-text-white\">\r\n            This checksheet has been transferred. Changes are not permitted.\r\n        </span></div>");
        }
        else if (Checksheet.IsDeleted)
        {
            builder.AddMarkupContent(1, "<div class=\"tw-sticky tw-top-0 tw-text-center tw-rounded tw-bg-red-600 tw-z-[50] tw-p-2 tw-mx-2 tw-mt-2\"><span class=\"tw-text-base sm:tw-text-xl tw-p-1 tw-text-white\">\r\n            This checksheet is in the trashcan. Recover it to make changes.\r\n        </span></div>");
        }
        else if (Checksheet.IsLocked && !IsViewOnly)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "tw-sticky tw-top-0 tw-text-center tw-rounded tw-bg-[#d6742a] tw-z-[50] tw-p-2 tw-mx-2 tw-mt-2");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "tw-flex tw-flex-col tw-items-center tw-gap-2 lg:tw-flex-row lg:tw-justify-center");
            builder.AddMarkupContent(6, "<span class=\"tw-text-base sm:tw-text-xl tw-p-1\">\r\n                Checksheet has been signed and changes are prevented.\r\n            </span>\r\n            ");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "tw-flex tw-flex-col sm:tw-flex-row tw-gap-2 tw-w-full sm:tw-w-auto");

            builder.OpenComponent<TelerikButton>(9);
            builder.AddComponentParameter(10, "Icon", (FontIcon)138);
            builder.AddComponentParameter(11, "Class", "tw-flex-1 sm:tw-flex-none");
            builder.AddComponentParameter(12, "ThemeColor", "primary");
            builder.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { IsUnsignWindowVisible = true; }));
            builder.AddAttribute(14, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(15, "\r\n                    Clear Signature\r\n                ")));
            builder.CloseComponent();

            // Create review is offered only while the Sign-Off section has fewer than three filled
            // fields; with two filled fields SignatureCount returns 2 and the button shows, with
            // three it is hidden.
            if (SignatureCount() < 3)
            {
                builder.OpenComponent<TelerikButton>(16);
                builder.AddComponentParameter(17, "Icon", (FontIcon)138);
                builder.AddComponentParameter(18, "Class", "tw-flex-1 sm:tw-flex-none");
                builder.AddComponentParameter(19, "ThemeColor", "primary");
                builder.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateReview));
                builder.AddAttribute(21, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(22, "\r\n                        Create review\r\n                    ")));
                builder.CloseComponent();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // This check is independent of the chain above, so a signed sheet that is also in review
        // can show both banners; the review banner is hidden for trashed or transferred sheets.
        if (Checksheet.Status.IsInReview() && !Checksheet.IsDeleted && !Checksheet.IsTransferred)
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "tw-sticky tw-top-0 tw-text-center tw-rounded tw-bg-white tw-border tw-border-gray-300 tw-z-[50] tw-p-2 tw-mx-2 tw-mt-2");
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "tw-flex tw-flex-col tw-items-center tw-gap-2 lg:tw-flex-row lg:tw-justify-center");
            builder.AddMarkupContent(27, "<span class=\"tw-text-base sm:tw-text-xl tw-p-1\">\r\n                You are reviewing a checksheet\r\n            </span>\r\n            ");
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "tw-flex tw-w-full sm:tw-w-auto");

            builder.OpenComponent<TelerikButton>(30);
            builder.AddComponentParameter(31, "Icon", (FontIcon)138);
            builder.AddComponentParameter(32, "Class", "tw-flex-1 sm:tw-flex-none");
            builder.AddComponentParameter(33, "ThemeColor", "error");
            builder.AddComponentParameter(34, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveReview));
            builder.AddAttribute(35, "ChildContent", (RenderFragment)(content =>
            {
                content.AddMarkupContent(36, "\r\n                    Remove current ");
                // The wording depends on the stage: ReviewInProgress says review, and any other
                // in-review status says approval.
                content.AddContent(37, Checksheet.Status == ChecksheetStatus.ReviewInProgress ? "review" : "approval");
                content.AddMarkupContent(38, " data\r\n                ");
            }));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Cascading the checksheet lets nested components read it without passing it through each
        // level.
        builder.OpenComponent<CascadingValue<Checksheet>>(39);
        builder.AddComponentParameter(40, "Value", Checksheet);
        builder.AddComponentParameter(41, "ChildContent", (RenderFragment)(cascade =>
        {
            cascade.OpenComponent<EditForm>(42);
            cascade.AddComponentParameter(43, "Model", Checksheet);
            cascade.AddComponentParameter(44, "class", "p-3 tw-text-xs sm:tw-text-base");
            cascade.AddAttribute(45, "ChildContent", (RenderFragment<EditContext>)(context => form =>
            {
                form.OpenElement(46, "fieldset");
                // A disabled fieldset makes the browser disable every native input inside it,
                // which blocks editing for locked, view-only, trashed or transferred sheets in one
                // place.
                form.AddAttribute(47, "disabled", Checksheet.IsLocked || IsViewOnly || Checksheet.IsDeleted || Checksheet.IsTransferred);
                // Sections render in ItemNo order, whatever their order in the collection.
                foreach (var section in Checksheet.Sections.OrderBy(section => section.ItemNo))
                {
                    form.OpenComponent<ChecksheetSectionComponent>(48);
                    form.AddComponentParameter(49, "Section", section);
                    form.AddComponentParameter(50, "Checksheet", Checksheet);
                    // Sign requests from any section come back to SignChecksheet together with the
                    // signing inspector.
                    form.AddComponentParameter(51, "OnSign", EventCallback.Factory.Create<Inspector>(this, SignChecksheet));
                    form.AddComponentParameter(52, "IsLocked", Checksheet.IsLocked);
                    form.AddComponentParameter(53, "HistoryButtonClicked", EventCallback.Factory.Create<InspectionHistoryData>(this, ShowHistory));
                    form.CloseComponent();
                }
                form.CloseElement();
            }));
            cascade.CloseComponent();
        }));
        builder.CloseComponent();

        builder.AddMarkupContent(54, "\r\n\r\n");
        builder.OpenComponent<InspectionHistoryView>(55);
        builder.AddComponentParameter(56, "Data", History);
        builder.AddComponentParameter(57, "Visible", _isHistoryVisible);
        // Two-way binding: closing the window from inside writes back to the flag, so the next
        // render keeps it closed.
        builder.AddComponentParameter(58, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => { _isHistoryVisible = value; }));
        builder.CloseComponent();

        builder.AddMarkupContent(59, "\r\n\r\n");
        builder.OpenComponent<TelerikDialog>(60);
        builder.AddComponentParameter(61, "Visible", IsUnsignWindowVisible);
        builder.AddComponentParameter(62, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => { IsUnsignWindowVisible = value; }));
        builder.AddComponentParameter(63, "Width", "min(512px, 90vw)");
        builder.AddComponentParameter(64, "Title", "Remove signature");
        builder.AddAttribute(65, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenElement(66, "p");
            content.AddMarkupContent(67, "\r\n            You are about to unsign ");
            content.AddContent(68, Checksheet.TagNo);
            content.AddMarkupContent(69, "\r\n            <br>\r\n            <br> ");
            content.AddMarkupContent(70, "<span class=\"tw-text-red-500\">* This cannot be undone.</span>");
            content.CloseElement();
        }));
        builder.AddAttribute(71, "DialogButtons", (RenderFragment)(buttons =>
        {
            buttons.OpenComponent<TelerikButton>(72);
            // Plain unsign keeps the entered work; the next button passes true so the form is also
            // reset.
            buttons.AddComponentParameter(73, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UnsignSelectedChecksheet(false)));
            buttons.AddAttribute(74, "ChildContent", (RenderFragment)(label => label.AddContent(75, "Remove Signature")));
            buttons.CloseComponent();

            buttons.AddMarkupContent(76, "\r\n        ");
            buttons.OpenComponent<TelerikButton>(77);
            buttons.AddComponentParameter(78, "ThemeColor", "error");
            buttons.AddComponentParameter(79, "Enabled", IsRemoveWorkEnabled);
            buttons.AddComponentParameter(80, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UnsignSelectedChecksheet(true)));
            buttons.AddAttribute(81, "ChildContent", (RenderFragment)(label => label.AddContent(82, "Remove Signature and Changes")));
            buttons.CloseComponent();

            buttons.AddMarkupContent(83, "\r\n        ");
            buttons.OpenComponent<TelerikButton>(84);
            buttons.AddComponentParameter(85, "ThemeColor", "primary");
            buttons.AddComponentParameter(86, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { IsUnsignWindowVisible = false; }));
            buttons.AddAttribute(87, "ChildContent", (RenderFragment)(label => label.AddContent(88, "Cancel")));
            buttons.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // The component itself is the recipient; WeakReferenceMessenger holds it weakly, and
        // Dispose unregisters it explicitly.
        WeakReferenceMessenger.Default.Register<ProtectionTypeChangedMessage>(this, OnProtectionTypeChanged);
    }
    /// <summary>
    /// Runs whenever a ProtectionTypeChangedMessage is sent: it copies the new type onto the
    /// checksheet, recomputes field visibility and then re-renders.
    /// </summary>
    private void OnProtectionTypeChanged(object recipient, ProtectionTypeChangedMessage message)
    {
        Checksheet.ProtectionType = message.Value;
        InspectionQuestionHelper.UpdateFieldVisibility(this.Checksheet);
        this.StateHasChanged();
    }
    /// <summary>
    /// Does nothing for trashed or transferred sheets. Otherwise it asks for up to two
    /// confirmations, one for NC answers and one for missing photos, and returns early if either is
    /// declined; signing happens only after both checks pass.
    /// </summary>
    private async Task SignChecksheet(Inspector inspector)
    {
        if ((!Checksheet.IsDeleted) && (!Checksheet.IsTransferred))
        {
            // Check to see if there is an option set to NC, if so show ask for confirmation before continuing.
            var fail = Checksheet.Sections.FirstOrDefault(section => section.Name == "Inspection Questions")?.Sections?.Any(subSection => subSection.Fields.Any(field => !field.IsHidden && field.Value == "NC")) == true;
            // fail is true only when an "Inspection Questions" section exists and a visible field
            // in one of its subsections holds exactly "NC"; a missing section or null Sections
            // yields false through the == true comparison.
            if (fail)
            {
                bool confirmed = await Dialogs!.ConfirmAsync(
                    "The checksheet contains unchecked inspections. Are you sure you want to sign-off?",
                    "Are you sure?"
                );
                if (!confirmed) { return; }
            }

            // Check if a photo was taken, if not send an alert.
            using var db = this.Db;
            // The count runs in the database with tracking off, since only a number is needed; the
            // cast lets the query filter on the checksheet-specific foreign key.
            var photoCount = db.Photos.AsNoTracking().Count(photo => ((ChecksheetPhoto)photo).ChecksheetId == this.Checksheet.Id);
            if (photoCount == 0)
            {
                bool confirmed = await Dialogs!.ConfirmAsync(
                    "You have not taken any photos. Are you sure you want to sign-off?",
                    "Are you sure?"
                );
                if (!confirmed) { return; }
            }

            // The parent is notified before this component re-renders, so it can react to the new
            // lock state first.
            await this.Auditor.SignChecksheetAsync(Checksheet, inspector);
            await this.OnLockStateChanged.InvokeAsync();
            this.StateHasChanged();
        }
    }

    /// <summary>
    /// Asks for confirmation first, then resets the form contents through the auditor and
    /// recomputes field visibility from the reset values.
    /// </summary>
    private async Task RemoveReview()
    {
        bool confirmed = await Dialogs!.ConfirmAsync(
            "This cannot be undone. Are you sure?",
            "Remove review contents"
            );

        if (!confirmed) { return; }
        await this.Auditor.ResetFormAsync(Checksheet);
        InspectionQuestionHelper.UpdateFieldVisibility(this.Checksheet);
        await this.OnLockStateChanged.InvokeAsync();
        this.StateHasChanged();
    }

    /// <summary>
    /// Unsigns first and only then resets the work if asked; the dialog is closed after both calls
    /// finish, so it stays open while they run.
    /// </summary>
    private async Task UnsignSelectedChecksheet(bool removeWork = false)
    {
        await this.Auditor.UnsignChecksheetAsync(Checksheet);
        if (removeWork) // optional to remove the work contents.
        {
            await this.Auditor.ResetFormAsync(Checksheet);    
        }
        InspectionQuestionHelper.UpdateFieldVisibility(this.Checksheet);
        IsUnsignWindowVisible = false;
        await this.OnLockStateChanged.InvokeAsync();

        this.StateHasChanged();
    }

    /// <summary>
    /// Counts the fields in the first section named "Sign-Off" whose value is not the empty string,
    /// and returns 0 when that section is missing; a null value counts as filled, because only an
    /// exact empty string is skipped.
    /// </summary>
    private int SignatureCount()
    {
        // -=-=- We need to find the first checksheet section that has the name "Sign-Off" when found we will count each on set fields

        var foundSection = Checksheet.Sections.FirstOrDefault(section => section.Name == "Sign-Off");
        if (foundSection != null)
        {
            return foundSection.Fields.Count(field => field.Value != string.Empty);
        }
        return 0;
    }


    /// <summary>
    /// Called from the signed-sheet banner: the auditor creates the review section, then the parent
    /// is notified and this component re-renders.
    /// </summary>
    private async Task CreateReview()
    {
        await this.Auditor.CreateReviewSectionAsync(Checksheet);
        await this.OnLockStateChanged.InvokeAsync();
        this.StateHasChanged();
    }
    /// <summary>
    /// Sets the data before making the window visible; because the callback was created with this
    /// component as receiver, Blazor re-renders it afterwards, so no explicit StateHasChanged is
    /// needed.
    /// </summary>
    private void ShowHistory(InspectionHistoryData data)
    {
        this.History = data;
        _isHistoryVisible = true;
    }
    /// <summary>
    /// Unregisters every message this component registered for, so no handler runs after disposal.
    /// </summary>
    public void Dispose()
    {
        WeakReferenceMessenger.Default.UnregisterAll(this);
    }
}

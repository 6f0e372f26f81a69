/*
 * Code-behind for a menu that acts on the checksheets a parent passes in: it bulk-signs, unsigns,
 * deletes or recovers them, or opens a tutorial. Each bulk action first waits for pending saves of
 * every selected checksheet, then uses the state manager's tracked entity or loads one. It changes
 * that entity through the auditor or directly, and raises OnBulkEdit so the parent can refresh.
 * IsBulkEditEnabled decides which sign and unsign buttons apply, based on the one status the whole
 * selection must share. Exceptions in the bulk actions go to Sentry instead of propagating.
 */
using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.Extensions;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.Misc;
using LorraTix.Services.Navigation;
using LorraTix.Services.UI;
using LorraTix.Services.Workpack;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Sentry;
using Telerik.Blazor.Components;
using Telerik.FontIcons;

namespace LorraTix.Components.Inspections
{
    public partial class WorkpackMenu : ComponentBase
    {
        [Parameter] public Guid CatalogId { get; set; }
        [Parameter] public IEnumerable<Checksheet> SelectedChecksheets { get; set; }
        [Parameter] public EventCallback OnBulkEdit { get; set; }
        [Parameter] public EventCallback OnTransfer { get; set; }

        [Inject] protected TutorialService? TutorialService { get; set; }
        [Inject] protected SignatureService SignatureService { get; set; }
        [Inject] protected ChecksheetAuditorService Auditor { get; set; }
        [Inject] protected ChecksheetStateManager StateManager { get; set; }
        [Inject] protected IDbContextFactory<InspectionContext> DbFactory { get; set; }
        [Inject] protected NavigationManager NavManager { get; set; }
        [CascadingParameter] public Telerik.Blazor.DialogFactory Dialogs { get; set; }
        [CascadingParameter] public DialogService DialogService { get; set; }

        private bool IsBulkUnsignOptionsVisible { get; set; }
        private EventCallback<bool> BulkUnsignOptionsVisibleChanged { get; set; }
        private bool IsRemoveWorkEnabled { get; set; }
        /// <summary>
        /// Recover and untransfer modes are judged from the first selected checksheet only; an
        /// empty selection yields false for both.
        /// </summary>
        private bool IsSelectedForRecover => SelectedChecksheets.FirstOrDefault()?.IsDeleted == true;
        private bool IsSelectedForUntransfer => SelectedChecksheets.FirstOrDefault()?.IsTransferred == true;
        private string BulkMode { get; set; }
        
        private void ShowBulkUnsignOptions()
        {
            IsBulkUnsignOptionsVisible = true;
            // The remove-work option is offered only when the first selected checksheet is not
            // Completed.
            IsRemoveWorkEnabled = SelectedChecksheets.First().Status != ChecksheetStatus.Completed;
        }

        /// <summary>
        /// Holds the most recent bulk-sign task so Dispose can still report a fault that occurs
        /// after the component goes away.
        /// </summary>
        private Task _bulkEditTask;
        
        /// <summary>
        /// Signs all selected checksheets to a new status
        /// </summary>
        /// <param name="status">The target checksheet status</param>
        /// <returns>A task representing the asynchronous operation</returns>
        private async Task BulkSignChecksheet(ChecksheetStatus status)
        {
            try
            {
                BulkMode = status.ToString().IndentPascalCase();

                // A null result means the signer dialog was dismissed, so nothing is signed.
                var signature = await DialogService.OpenAsync<Inspector>(typeof(SignAsSelector));
                if (signature is null)
                {
                    return;
                }

                bool confirm = await Dialogs.ConfirmAsync(
                    $"You are about to sign {signature.Name} for {SelectedChecksheets.Count()} checksheets.",
                    "Confirm " + BulkMode);

                if (!confirm)
                {
                    return;
                }
                // The task is stored before awaiting so that Dispose can see it while it is still
                // running.
                _bulkEditTask = PerformBulkSignAsync(status, signature);
                await _bulkEditTask;
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
            }
        }

        /// <summary>
        /// Does actual bulk signing process
        /// </summary>
        private async Task PerformBulkSignAsync(ChecksheetStatus status, Inspector signature)
        {
            foreach (var selectedChecksheet in SelectedChecksheets)
            {
                // Waiting here means signing reads each checksheet only after any save already in
                // flight for it has finished.
                await StateManager.WaitForPendingSaves(selectedChecksheet.Id);
            }

            // Checksheets already at the target status are skipped. For example, if three are
            // selected, one is already ReviewCompleted, and the target is ReviewCompleted, only
            // two are signed.
            var checksheetsToSign = SelectedChecksheets.Where(checksheet => checksheet.Status != status);

            foreach (var selectedChecksheet in checksheetsToSign)
            {
                // The tracked instance is preferred so the change lands in the entity the state
                // manager already holds. The checksheet is loaded only when nothing is tracked.
                var trackedChecksheet = await StateManager.GetTrackedChecksheet(selectedChecksheet.Id) ?? 
                                        await StateManager.LoadChecksheetAsync(selectedChecksheet.Id);
        
                await Auditor.SignChecksheetAsync(trackedChecksheet, signature);
    
                // Only sync the data you actually sign
                trackedChecksheet.Status = status;
                // The status is mirrored onto the parent's object so the list reflects it without
                // reloading.
                selectedChecksheet.Status = status;
            }

            await OnBulkEdit.InvokeAsync();
    
            IsBulkUnsignOptionsVisible = false;
            // Going through InvokeAsync runs the re-render on the component's dispatcher.
            await InvokeAsync(StateHasChanged);
        }
        
        private async Task UnsignSelectedChecksheet(bool removeWork = false)
        {
            try
            {
                foreach (var selectedChecksheet in SelectedChecksheets)
                {
                    await StateManager.WaitForPendingSaves(selectedChecksheet.Id);
                }

                // Unlike signing, there is no status filter here: every selected checksheet is
                // unsigned. When removeWork is true, its form is also reset.
                foreach (var selectedChecksheet in SelectedChecksheets)
                {
                    var trackedChecksheet = await StateManager.GetTrackedChecksheet(selectedChecksheet.Id) ?? 
                                           await StateManager.LoadChecksheetAsync(selectedChecksheet.Id);
                    await Auditor.UnsignChecksheetAsync(trackedChecksheet);
        
                    if (removeWork)
                    {
                        await Auditor.ResetFormAsync(trackedChecksheet);
                    }
                }

                await OnBulkEdit.InvokeAsync();
        
                IsBulkUnsignOptionsVisible = false;
                StateHasChanged();
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
            }
        }

        /// <summary>
        /// Returns true only when the selection is non-empty, not in recover or untransfer mode,
        /// and all items share one status. For example, if all items are ReviewCompleted, the
        /// ApprovalCompleted button and unsign are enabled. If all are ApprovalCompleted, only
        /// unsign is enabled.
        /// </summary>
        private bool IsBulkEditEnabled(bool isUnsign, ChecksheetStatus buttonStatus)
        {
            if (!SelectedChecksheets.Any() || IsSelectedForRecover || IsSelectedForUntransfer)
            {
                return false;
            }

            // Max gives a candidate status. The following check then disables every button if any
            // item differs from it.
            var currentStatus = SelectedChecksheets.Max(c => c.Status);

            if (SelectedChecksheets.Any(ics => ics.Status != currentStatus))
            {
                return false;
            }

            return currentStatus switch
            {
                ChecksheetStatus.Completed => buttonStatus == ChecksheetStatus.ReviewCompleted || isUnsign,
                ChecksheetStatus.ReviewCompleted => buttonStatus == ChecksheetStatus.ApprovalCompleted || isUnsign,
                ChecksheetStatus.ApprovalCompleted => isUnsign,
                ChecksheetStatus.ReviewInProgress => buttonStatus == ChecksheetStatus.ReviewCompleted,
                ChecksheetStatus.ApprovalInProgress => buttonStatus == ChecksheetStatus.ApprovalCompleted,
                _ => false
            };
        }

        private void GoToSelectionPage()
        {
            // The false argument keeps this a client-side navigation to the root rather than a
            // full page reload.
            NavManager.NavigateTo("/", false);
        }

        private async Task BulkDeleteRecoverBaseOnSelection()
        {
            try
            {   
                foreach (var selectedChecksheet in SelectedChecksheets)
                {
                    await StateManager.WaitForPendingSaves(selectedChecksheet.Id);
                }

                // This toggles by mode. If the first item is deleted, every selected item is
                // recovered; otherwise every selected item is marked deleted.
                var isDeleted = !IsSelectedForRecover;
        
                foreach (var selectedChecksheet in SelectedChecksheets)
                {
                    var trackedChecksheet = await StateManager.GetTrackedChecksheet(selectedChecksheet.Id) ?? 
                                           await StateManager.LoadChecksheetAsync(selectedChecksheet.Id);
                    trackedChecksheet.IsDeleted = isDeleted;
                    selectedChecksheet.IsDeleted = isDeleted;
                }
        
                // A single SaveChangesAsync on the state manager's context commits all the
                // deletion flags together, after every item has been updated.
                await StateManager.Context.SaveChangesAsync();
                await OnBulkEdit.InvokeAsync();
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
            }
        }

        private async Task StartWorkpackTutorial()
        {
           // Starts the tutorial named "workpack", with true as the second argument.
           await TutorialService.StartTutorialAsync("workpack", true);
        }

        public void Dispose()
        {
            // handle any exceptions
            _bulkEditTask?.ContinueWith(t => 
            {
                if (t.IsFaulted)
                {
                    SentrySdk.CaptureException(t.Exception);
                }
            });
        }
    }
}

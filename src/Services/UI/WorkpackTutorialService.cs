/*
 * Defines the eleven-step guided tour of the workpack view, in the same provider shape as the
 * other tutorials. TutorialRegistry keys it by TutorialId, and TutorialService loads
 * GetTutorialSteps into Steps and advances by list position. Skip goes to the step named by
 * GetFinalStepId, and completion is persisted under GetCompletionKey. Three of the middle steps
 * have no target element and show as centred explanations. The class keeps no fields, so the same
 * content comes back from every call.
 */
using LorraTix.Services.Navigation;

namespace LorraTix.Services.UI;

/// <summary>
/// TutorialRegistry's constructor creates and registers an instance of this stateless provider.
/// </summary>
public class WorkpackTutorialService : ITutorialContentProvider
{
    /// <summary>
    /// This is the key in TutorialRegistry: passing "workpack" to StartTutorialAsync loads these
    /// steps, while a misspelt id silently loads the "main" tutorial through the LoadTutorialSteps
    /// fallback.
    /// </summary>
    public string TutorialId => "workpack";
    public string DisplayName => "Workpack Management Tutorial";

    public List<TutorialStep> GetTutorialSteps()
    {
        // The collection expression converts to a new List<TutorialStep> on every call, so
        // StartTutorialAsync gets fresh step objects each time. A TutorialStep kept from an
        // earlier call is not found by Steps.IndexOf, which compares references, and gets index
        // -1; NextStepAsync with -1 then moves to Steps[0], since -1 is below Count - 1.
        return
        [
            new TutorialStep
            {
                // Order matters for both Next and Skip: with 11 entries at indexes 0 to 10, Next
                // from the completion step at 9 reaches the restart hint at 10, and Next from 10
                // completes the tutorial. Skip from any index jumps to 10, passing over 9. Among
                // the first ten steps, only the welcome step sets ShowPrevious false, and
                // OnStepActivated is left null on every step.
                Id = "workpack-welcome",
                Title = "Welcome to Workpack View!",
                Description = "Let's explore the complete inspection workflow: from creating checksheets to bulk operations, transfers, and approval processes.",
                TargetSelector = "", // Center screen
                Position = TutorialPosition.Center,
                ShowNext = true,
                ShowPrevious = false,
                ShowSkip = true
            },
            new TutorialStep
            {
                Id = "workpack-menu-button",
                Title = "Workpack Menu",
                Description = "This menu contains powerful bulk operations for signing, transferring, and managing multiple checksheets at once. We'll explore these in detail.",
                TargetSelector = "[data-tutorial='workpack-menu-button']",
                Position = TutorialPosition.Bottom,
                ShowNext = true,
                ShowPrevious = true,
                ShowSkip = true
            },
            new TutorialStep
            {
                Id = "add-checksheet",
                Title = "Add New Checksheet",
                Description = "Create new inspection checksheets or copy existing checksheets for this workpack. Each checksheet follows a specific workflow from creation to approval.",
                TargetSelector = "[data-tutorial='add-checksheet']",
                Position = TutorialPosition.Bottom,
                ShowNext = true,
                ShowPrevious = true,
                ShowSkip = true
            },
            new TutorialStep
            {
                Id = "filter-buttons",
                Title = "Smart Filtering",
                Description = "Filter checksheets by selected documents or equipment. First select items in the Documents or Equipment tabs, then use these filters to show only related checksheets.",
                TargetSelector = "[data-tutorial='filter-buttons']",
                Position = TutorialPosition.Bottom,
                ShowNext = true,
                ShowPrevious = true,
                ShowSkip = true
            },
            new TutorialStep
            {
                Id = "view-tabs",
                Title = "View Tabs",
                Description = "Use the tabs to switch between checksheets, documents, and associated equipment. The checksheets tab shows all checksheets for this workpack, while the documents and equipment tabs show related items.",
                TargetSelector = "[data-tutorial='view-tabs']",
                Position = TutorialPosition.Bottom,
                ShowNext = true,
                ShowPrevious = true,
                ShowSkip = true
            },
            new TutorialStep
            {
                Id = "equipment-filter-bar",
                Title = "Filtering",
                Description = "A text filter is provided on top of each column allowing you to search for items.",
                TargetSelector = "", // Center screen
                Position = TutorialPosition.Center,
                ShowNext = true,
                ShowPrevious = true,
                ShowSkip = true
            },
            new TutorialStep
            {
                Id = "documents-window",
                Title = "Documents Viewer",
                Description = "Open selected documents in a separate window for easy reference during inspections. Select documents first, then click to open them.",
                TargetSelector = "[data-tutorial='documents-window']",
                Position = TutorialPosition.Bottom,
                ShowNext = true,
                ShowPrevious = true,
                ShowSkip = true
            },
            new TutorialStep
            {
                Id = "bulk-signing",
                Title = "Bulk Signing Rules",
                Description = "Sign as Reviewer: Available when checksheets are 'Completed'. Sign as Approver: Available when checksheets are 'Review Completed'. All selected checksheets must be in the same status.",
                TargetSelector = "", // Center screen explanation
                Position = TutorialPosition.Center,
                ShowNext = true,
                ShowPrevious = true,
                ShowSkip = true
            },
            new TutorialStep
            {
                Id = "transfer-operations",
                Title = "Transfer Operations",
                Description = "Transfer checksheets to send them to the BelsaNo database for processing. Transferred checksheets can be untransferred if needed. Use the grid filters to view transferred items.",
                TargetSelector = "", // Center screen explanation
                Position = TutorialPosition.Center,
                ShowNext = true,
                ShowPrevious = true,
                ShowSkip = true
            },
            new TutorialStep
            {
                Id = "workpack-tutorial-complete",
                Title = "Workpack Mastery Complete!",
                Description = "You now understand the complete inspection workflow: creation, completion, review, approval, transfer, and management. Remember: bulk operations depend on checksheet status!",
                TargetSelector = "",
                Position = TutorialPosition.Center,
                ShowNext = true,
                ShowPrevious = true,
                ShowSkip = false
            },
            new TutorialStep
            {
                Id = "workpack-tutorial-restart-info",
                Title = "Need Help Later?",
                Description = "You can restart this workpack tutorial anytime from the menu. The workflow can be complex, so don't hesitate to review these steps!",
                TargetSelector = "[data-tutorial='workpack-menu-button']",
                Position = TutorialPosition.Bottom,
                ShowNext = false,
                ShowPrevious = false,
                ShowSkip = false
            }
        ];
    }
    /// <summary>
    /// This must equal the Id of the last step above; if no step matches, SkipTutorialAsync falls
    /// back to CompleteTutorialAsync, and the tour ends at once instead of showing the restart
    /// hint.
    /// </summary>
    public string GetFinalStepId() => "workpack-tutorial-restart-info";
    /// <summary>
    /// HasCompletedTutorialAsync and ShouldShowTutorialAsync read this storage key.
    /// CompleteTutorialAsync writes "true" here and ResetTutorialAsync("workpack") removes it,
    /// while CancelTutorialAsync leaves it untouched. A missing or non-boolean value counts as not
    /// completed.
    /// </summary>
    public string GetCompletionKey() => "workpack_tutorial_completed";
}

/*
 * Provides the guided tour for the protection type dialog: seven TutorialStep entries and the
 * strings TutorialService uses to key, skip and mark it done. TutorialRegistry creates an instance
 * in its constructor and indexes it by TutorialId. TutorialService copies GetTutorialSteps into
 * Steps when the tour starts and then moves through that list, reading GetFinalStepId at skip time
 * and GetCompletionKey at completion. Nothing here holds state.
 */
using System;
using System.Collections.Generic;

namespace LorraTix.Services.UI
{
    /// <summary>
    /// Tutorial content provider for protection type selection operations
    /// </summary>
    public class ProtectionTypeTutorialService : ITutorialContentProvider
    {
        /// <summary>
        /// The hyphenated id keys the registry, while the underscored completion key below keys
        /// storage; the two strings are used independently and neither is derived from the other.
        /// </summary>
        public string TutorialId => "protection-type";
        /// <summary>
        /// Label text; TutorialService exposes providers, including this one, through
        /// GetAvailableTutorials.
        /// </summary>
        public string DisplayName => "Protection Type Selector Tutorial";

        /// <summary>
        /// Gets the complete list of tutorial steps for protection type selection operations
        /// </summary>
        public List<TutorialStep> GetTutorialSteps()
        {
            // There are seven steps, at indexes 0 to 6, and GetTotalSteps returns 7. Calling
            // SkipTutorialAsync from, say, index 2 jumps straight to index 6, the restart hint,
            // passing over the completion step at index 5. NextStepAsync from index 6 finds no
            // later entry and calls CompleteTutorialAsync, which stores "true" under
            // GetCompletionKey.
            return new List<TutorialStep>
            {
                new TutorialStep
                {
                    // Five of the steps point at elements through [data-tutorial='...'] attribute
                    // selectors; TutorialService never reads TargetSelector, so a step whose
                    // element is absent still becomes CurrentStep. The restart hint targets
                    // 'protection-type-help', which no earlier step targets, and turns off Next,
                    // Previous and Skip, so leaving it depends on CompleteTutorialAsync,
                    // CancelTutorialAsync or a location change.
                    Id = "protection-type-welcome",
                    Title = "Welcome to Protection Type Selection!",
                    Description = "Learn how to properly set protection types for equipment inspections. This determines which inspection questions will be available and ensures compliance with safety standards.",
                    TargetSelector = "", // Center dialog
                    Position = TutorialPosition.Center,
                    ShowNext = true,
                    ShowPrevious = false,
                    ShowSkip = true
                },
                new TutorialStep
                {
                    Id = "simple-equipment",
                    Title = "Simple Equipment Classification",
                    Description = "Mark equipment as 'Simple' if it meets simple equipment criteria. This automatically enables intrinsic safety ('i') protection and affects which inspection questions are required.",
                    TargetSelector = "[data-tutorial='simple-equipment']",
                    Position = TutorialPosition.Bottom,
                    ShowNext = true,
                    ShowPrevious = true,
                    ShowSkip = true
                },
                new TutorialStep
                {
                    Id = "protection-toggles",
                    Title = "Protection Type Toggles",
                    Description = "Select specific protection types that apply to this equipment. Each toggle corresponds to different inspection question sets. Only protection types with available questions in your workpack are shown.",
                    TargetSelector = "[data-tutorial='protection-toggles']",
                    Position = TutorialPosition.Top,
                    ShowNext = true,
                    ShowPrevious = true,
                    ShowSkip = true
                },
                new TutorialStep
                {
                    Id = "unavailable-types",
                    Title = "Unavailable Protection Types",
                    Description = "These protection types don't have specific inspection questions in your current workpack. They're shown for reference but won't affect the inspection process.",
                    TargetSelector = "[data-tutorial='unavailable-types']",
                    Position = TutorialPosition.Top,
                    ShowNext = true,
                    ShowPrevious = true,
                    ShowSkip = true
                },
                new TutorialStep
                {
                    Id = "error-messages",
                    Title = "Validation & Error Handling",
                    Description = "The system prevents invalid combinations (like disabling 'i' for simple equipment) and warns about open defects that would prevent protection type changes.",
                    TargetSelector = "[data-tutorial='error-messages']",
                    Position = TutorialPosition.Top,
                    ShowNext = true,
                    ShowPrevious = true,
                    ShowSkip = true
                },
                new TutorialStep
                {
                    Id = "protection-type-tutorial-complete",
                    Title = "Protection Type Mastery Complete!",
                    Description = "You now understand how to properly configure protection types for equipment inspections. This ensures the right safety questions are asked during inspections.",
                    TargetSelector = "",
                    Position = TutorialPosition.Center,
                    ShowNext = true,
                    ShowPrevious = true,
                    ShowSkip = false
                },
                new TutorialStep
                {
                    Id = "protection-type-tutorial-restart-info",
                    Title = "Need Help Later?",
                    Description = "You can restart this protection type tutorial anytime by clicking the help button in the protection type dialog. Proper protection type selection is critical for safety compliance!",
                    TargetSelector = "[data-tutorial='protection-type-help']",
                    Position = TutorialPosition.Bottom,
                    ShowNext = false,
                    ShowPrevious = false,
                    ShowSkip = false
                }
            };
        }

        /// <summary>
        /// Gets the preference key used to store tutorial completion status
        /// </summary>
        public string GetCompletionKey() => "protection_type_tutorial_completed";

        /// <summary>
        /// Gets the final step ID where users will be redirected after skipping
        /// </summary>
        public string GetFinalStepId() => "protection-type-tutorial-restart-info";
    }
}

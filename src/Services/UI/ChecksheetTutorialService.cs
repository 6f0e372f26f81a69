/*
 * Supplies the fixed script for the checksheet screen's guided tour as a TutorialStep list, plus
 * the identifiers TutorialService needs to run it. TutorialRegistry stores the instance under
 * TutorialId. TutorialService loads the steps on start and walks them by list position. When
 * skipped, it jumps to the step named by GetFinalStepId, and when the tour completes it writes
 * "true" under GetCompletionKey. The class holds no state, so every call returns the same content.
 */
using System.Collections.Generic;

namespace LorraTix.Services.UI
{
    /// <summary>
    /// Tutorial content provider for checksheet inspection operations
    /// </summary>
    public class ChecksheetTutorialService : ITutorialContentProvider
    {
        /// <summary>
        /// This is the registry key and the id callers pass to StartTutorialAsync or
        /// ShouldShowTutorialAsync. TutorialRegistry overwrites an entry on a repeated id, and an
        /// unknown id makes TutorialService fall back to "main", so this string must match the
        /// callers' id exactly.
        /// </summary>
        public string TutorialId => "checksheet";
        public string DisplayName => "Checksheet Inspection Tutorial";

        /// <summary>
        /// Gets the complete list of tutorial steps for checksheet inspection operations
        /// </summary>
        public List<TutorialStep> GetTutorialSteps()
        {
            // Each call builds a fresh list of new TutorialStep objects. TutorialService finds the
            // current step with Steps.IndexOf, which compares references because TutorialStep does
            // not override Equals, so a step object only has a position in the list it came from.
            // Order here is the tour order: with 9 entries, NextStepAsync moves index 7 (the
            // completion step) to 8 (the restart hint), and from 8, being Count - 1, it completes
            // the tutorial instead. Step ids must differ within the list, since skip and resume
            // pick the first step whose Id matches.
            return new List<TutorialStep>
            {
                new TutorialStep
                {
                    // Ids double as persisted state: SaveCurrentStepAsync stores the current Id
                    // under a single key shared by every tutorial, and ResumeTutorialAsync looks
                    // that Id up in whichever Steps are loaded. The first step sets ShowPrevious
                    // false, and PreviousStepAsync does nothing at index 0 anyway. The last two
                    // steps set ShowSkip false. The restart hint, reached by Next or by Skip,
                    // turns off all three buttons, so leaving it depends on a caller completing or
                    // cancelling, or on a location change, which TutorialService answers by
                    // completing an active tour.
                    Id = "checksheet-welcome",
                    Title = "Welcome to Checksheet Inspection!",
                    Description = "Let's explore how to perform inspections: navigate sections, capture photos, use documents, and manage inspection grades efficiently.",
                    TargetSelector = "", // Center dialog
                    Position = TutorialPosition.Center,
                    ShowNext = true,
                    ShowPrevious = false,
                    ShowSkip = true
                },
                new TutorialStep
                {
                    Id = "back-button",
                    Title = "Save & Exit",
                    Description = "This button saves your work and returns to the workpack. Your progress is automatically saved every 10 seconds, so you won't lose work.",
                    TargetSelector = "[data-tutorial='back-button']",
                    Position = TutorialPosition.Bottom,
                    ShowNext = true,
                    ShowPrevious = true,
                    ShowSkip = true
                },
                new TutorialStep
                {
                    Id = "camera-button",
                    Title = "Take Photos",
                    Description = "Capture inspection photos directly from this interface. Photos are automatically linked to this checksheet for documentation.",
                    TargetSelector = "[data-tutorial='camera-button']",
                    Position = TutorialPosition.Bottom,
                    ShowNext = true,
                    ShowPrevious = true,
                    ShowSkip = true
                },
                new TutorialStep
                {
                    Id = "attach-document",
                    Title = "Attach Documents",
                    Description = "Attach external PDF or image files to this checksheet. Attachments are stored locally and will be appended to the checksheet when the workpack is uploaded to Tag Browser.",
                    TargetSelector = "[data-tutorial='attach-document']",
                    Position = TutorialPosition.Bottom,
                    ShowNext = true,
                    ShowPrevious = true,
                    ShowSkip = true
                },
                new TutorialStep
                {
                    Id = "navigation-panel-toggle",
                    Title = "Navigation Panel",
                    Description = "Toggle the left panel to access checksheet sections, navigation tools, and inspection grade controls. Essential for efficient inspection workflow.",
                    TargetSelector = "[data-tutorial='navigation-panel-toggle']",
                    Position = TutorialPosition.Right,
                    ShowNext = true,
                    ShowPrevious = true,
                    ShowSkip = true
                },
                new TutorialStep
                {
                    Id = "inspection-grade",
                    Title = "Inspection Grade",
                    Description = "Switch between inspection types: Detailed, Close, Visual, or Continuous Supervision. Each grade shows different inspection questions and requirements.",
                    TargetSelector = "[data-tutorial='inspection-grade']",
                    Position = TutorialPosition.Right,
                    ShowNext = true,
                    ShowPrevious = true,
                    ShowSkip = true
                },
                new TutorialStep
                {
                    Id = "document-panel-toggle",
                    Title = "Documents Panel",
                    Description = "Toggle the right panel to access reference documents, drawings, and specifications. Keep documents open while inspecting for easy reference.",
                    TargetSelector = "[data-tutorial='document-panel-toggle']",
                    Position = TutorialPosition.Left,
                    ShowNext = true,
                    ShowPrevious = true,
                    ShowSkip = true
                },
                new TutorialStep
                {
                    Id = "checksheet-tutorial-complete",
                    Title = "Inspection Mastery Complete!",
                    Description = "You now understand the complete inspection interface: navigation, documentation, photo capture, and grade management. Ready to perform thorough, efficient inspections!",
                    TargetSelector = "",
                    Position = TutorialPosition.Center,
                    ShowNext = true,
                    ShowPrevious = true,
                    ShowSkip = false
                },
                new TutorialStep
                {
                    Id = "checksheet-tutorial-restart-info",
                    Title = "Need Help Later?",
                    Description = "You can restart this inspection tutorial anytime from the main menu. Master these tools to become more efficient at inspection work!",
                    TargetSelector = "[data-tutorial='navigation-panel-toggle']",
                    Position = TutorialPosition.Right,
                    ShowNext = false,
                    ShowPrevious = false,
                    ShowSkip = false
                }
            };
        }

        /// <summary>
        /// Gets the preference key used to store tutorial completion status
        /// </summary>
        public string GetCompletionKey() => "checksheet_tutorial_completed";

        /// <summary>
        /// Gets the final step ID where users will be redirected after skipping
        /// </summary>
        public string GetFinalStepId() => "checksheet-tutorial-restart-info";
    }
}

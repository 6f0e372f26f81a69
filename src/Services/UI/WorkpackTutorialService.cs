using System.Collections.Generic;

namespace LorraTix.Services.UI
{
    using System.Collections.Generic;

    /// <summary>
    /// Tutorial content provider for workpack-related tutorials (settings)
    /// </summary>
    public class WorkpackTutorialService : ITutorialContentProvider
    {
        /// <summary>
        /// Registry key and the id passed to StartTutorialAsync. It must stay unique across
        /// providers, because a duplicate silently replaces the earlier registration.
        /// </summary>
        public string TutorialId => "workpack";
        /// <summary>
        /// Display label only; lookups and stored progress never use it.
        /// </summary>
        public string DisplayName => "Workpack Tutorial";

        /// <summary>
        /// Gets the complete list of tutorial steps for workpack operations
        /// </summary>
        public List<TutorialStep> GetTutorialSteps()
        {
            // A new list is built on every call, so each load gives TutorialService fresh step
            // objects. The order here is the order Next and Previous walk. The last two steps are
            // a Center summary, then a step showing no buttons at all. That step is reached only
            // by Next from the summary or by Skip, and leaving it takes navigation, which
            // completes the tour.
            return new List<TutorialStep>
            {
                // Settings Dialog Tutorial Steps
                new TutorialStep
                {
                    // Ids must be unique within this list, because resuming and skipping find
                    // steps by id. The first step hides Previous and uses an empty selector with
                    // Center position. The last step highlights the same show-drawings element as
                    // an earlier step.
                    Id = "settings-welcome",
                    Title = "Welcome to Workpack Settings!",
                    Description = "Let's explore the settings available for your workpack. From here you can customize inspection questions, manage nameplate data, and configure reporting options.",
                    TargetSelector = "", // Center dialog
                    Position = TutorialPosition.Center,
                    ShowNext = true,
                    ShowPrevious = false,
                    ShowSkip = true
                },
                new TutorialStep
                {
                    Id = "allow-free-text",
                    Title = "Allow Free Text",
                    Description = "Toggle this setting to allow inspectors to enter free text responses for questions that offer multiple choice options. When enabled, users can provide custom answers beyond the predefined options.",
                    TargetSelector = "[data-tutorial='allow-free-text']",
                    Position = TutorialPosition.Bottom,
                    ShowNext = true,
                    ShowPrevious = true,
                    ShowSkip = true
                },
                new TutorialStep
                {
                    Id = "show-drawings",
                    Title = "Show Drawings",
                    Description = "Control the visibility of drawing sections in inspection forms. This setting determines whether technical drawings and diagrams are displayed during inspections.",
                    TargetSelector = "[data-tutorial='show-drawings']",
                    Position = TutorialPosition.Bottom,
                    ShowNext = true,
                    ShowPrevious = true,
                    ShowSkip = true
                },
                new TutorialStep
                {
                    Id = "ip-code-requirements",
                    Title = "IP Code Requirements",
                    Description = "Define the Ingress Protection (IP) code requirements for this workpack. These ratings indicate the protection levels against dust, water, and other environmental factors that must be verified during inspections.",
                    TargetSelector = "[data-tutorial='ip-code-requirements']",
                    Position = TutorialPosition.Bottom,
                    ShowNext = true,
                    ShowPrevious = true,
                    ShowSkip = true
                },
                new TutorialStep
                {
                    Id = "nameplate-config",
                    Title = "Nameplate Configuration",
                    Description = "Set up nameplate data collection requirements. Define which nameplate fields are mandatory for inspectors to capture, ensuring consistent equipment identification across all inspections.",
                    TargetSelector = "[data-tutorial='nameplate-config']",
                    Position = TutorialPosition.Left,
                    ShowNext = true,
                    ShowPrevious = true,
                    ShowSkip = true
                },
                new TutorialStep
                {
                    Id = "settings-tutorial-complete",
                    Title = "Settings Mastery Complete!",
                    Description = "You now understand all the workpack settings and their impact on the inspection process. These configurations help customize the inspection experience for your specific requirements.",
                    TargetSelector = "",
                    Position = TutorialPosition.Center,
                    ShowNext = true,
                    ShowPrevious = true,
                    ShowSkip = false
                },
                new TutorialStep
                {
                    Id = "settings-tutorial-restart-info",
                    Title = "Need Help Later?",
                    Description = "You can restart this settings tutorial anytime from the workpack menu. Proper configuration ensures inspectors have all the information and tools they need!",
                    TargetSelector = "[data-tutorial='show-drawings']",
                    Position = TutorialPosition.Bottom,
                    ShowNext = false,
                    ShowPrevious = false,
                    ShowSkip = false
                }
            };
            }

        /// <summary>
        /// Gets the final step ID where users will be redirected after skipping
        /// </summary>
        public string GetFinalStepId() => "range-tutorial-restart-info";

        /// <summary>
        /// Gets the preference key used to store tutorial completion status
        /// </summary>
        public string GetCompletionKey() => "workpack_tutorial_completed";
    }
}

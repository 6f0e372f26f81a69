namespace LorraTix.Services.UI;

/// <summary>
/// Content for one tutorial. The final step id must match a step returned by GetTutorialSteps,
/// since reaching that step triggers completion.
/// </summary>
public interface ITutorialContentProvider
{
    /// <summary>
    /// Unique identifier for this tutorial
    /// </summary>
    string TutorialId { get; }
    
    /// <summary>
    /// Display name for the tutorial (appears in menus)
    /// </summary>
    string DisplayName { get; }
    
    /// <summary>
    /// Get the actual tutorial steps
    /// </summary>
    List<TutorialStep> GetTutorialSteps();
    
    /// <summary>
    /// Get completion preference key for this tutorial
    /// </summary>
    string GetCompletionKey();
    
    /// <summary>
    /// Get the final step ID that triggers completion
    /// </summary>
    string GetFinalStepId();
}

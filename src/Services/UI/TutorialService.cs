using CommunityToolkit.Mvvm.Messaging;
using LorraTix.Messages.Navigation;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace LorraTix.Services.UI;

/// <summary>
/// One screen of a tour. Id must be unique within a tutorial's list, because steps are looked up by
/// id (first match) when a tour is resumed or skipped.
/// </summary>
public class TutorialStep
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string TargetSelector { get; set; } = ""; // CSS selector for the element to highlight
    public TutorialPosition Position { get; set; } = TutorialPosition.Bottom;
    public bool ShowNext { get; set; } = true;
    public bool ShowPrevious { get; set; } = true;
    public bool ShowSkip { get; set; } = true;
    public Func<System.Threading.Tasks.Task>? OnStepActivated { get; set; } // Callback when step starts
}

/// <summary>
/// Holds one tutorial at a time: Steps and CurrentProvider belong to CurrentTutorialId. Progress is
/// kept under one key shared by every tutorial, so only the last saved step id survives.
/// </summary>
public class TutorialService : IDisposable
{
    /// <summary>
    /// Stores a step id, not a tutorial id. A saved id only resumes correctly while the matching
    /// tutorial's Steps are loaded.
    /// </summary>
    private const string TutorialStepKey = "tutorial_current_step";
    private const string TutorialsDisabledKey = "tutorials_disabled_globally";
    private readonly TutorialRegistry _tutorialRegistry;
    
    // Track last location for navigation monitoring
    private string? _lastNavigationLocation;

    /// <summary>
    /// Read a value from secure storage, falling back to preferences
    /// </summary>
    private static async Task<string?> GetStoredValueAsync(string key)
    {
        // A missing or empty secure value, or a SecureStorage that throws, falls through to
        // Preferences. This way a value the fallback in SetStoredValueAsync wrote is still found.
        try
        {
            var value = await SecureStorage.GetAsync(key);
            if (!string.IsNullOrEmpty(value))
                return value;
        }
        catch
        {
            // Secure storage unavailable, use preferences
        }

        return Preferences.ContainsKey(key) ? Preferences.Get(key, (string?)null) : null;
    }

    /// <summary>
    /// Write a value to secure storage, falling back to preferences
    /// </summary>
    private static async Task SetStoredValueAsync(string key, string value)
    {
        // A value goes to Preferences only when SecureStorage throws, so it sits in one store, not
        // both.
        try
        {
            await SecureStorage.SetAsync(key, value);
        }
        catch
        {
            Preferences.Set(key, value);
        }
    }

    /// <summary>
    /// Remove a value from both secure storage and preferences
    /// </summary>
    private static void RemoveStoredValue(string key)
    {
        // Both stores are cleared because the value may have been written to either.
        try
        {
            SecureStorage.Remove(key);
        }
        catch
        {
            // Secure storage unavailable
        }

        Preferences.Remove(key);
    }

    public event Action<TutorialStep>? OnStepChanged;
    public event Action? OnTutorialStarted;
    public event Action? OnTutorialCompleted;

    public TutorialStep? CurrentStep { get; private set; }
    public bool IsActive { get; private set; }
    public List<TutorialStep> Steps { get; private set; } = new();
    public string? CurrentTutorialId { get; private set; }
    public ITutorialContentProvider? CurrentProvider { get; private set; }
    
    public TutorialService(TutorialRegistry tutorialRegistry)
    {
        _tutorialRegistry = tutorialRegistry;
        // Loads steps here so ResumeTutorialAsync can match a stored step id before any tour has
        // been started.
        LoadTutorialSteps("main"); // Default to main tutorial
        
        // Register for location changed messages for safe navigation monitoring
        WeakReferenceMessenger.Default.Register<LocationChangedMessage>(this, OnLocationChanged);
    }
    
    /// <summary>
    /// Load tutorial steps for a specific tutorial
    /// </summary>
    private void LoadTutorialSteps(string tutorialId)
    {
        // An unknown id falls back to "main". If that is missing too, Steps becomes empty and
        // StartTutorialAsync shows nothing.
        CurrentProvider = _tutorialRegistry.GetProvider(tutorialId);
        if (CurrentProvider != null)
        {
            CurrentTutorialId = tutorialId;
            Steps = CurrentProvider.GetTutorialSteps();
        }
        else
        {
            // Fallback to main tutorial
            CurrentProvider = _tutorialRegistry.GetProvider("main");
            CurrentTutorialId = "main";
            Steps = CurrentProvider?.GetTutorialSteps() ?? new List<TutorialStep>();
        }
    }

    /// <summary>
    /// Check if a specific tutorial has been completed
    /// </summary>
    public async Task<bool> HasCompletedTutorialAsync(string tutorialId = "main")
    {
        try
        {
            var provider = _tutorialRegistry.GetProvider(tutorialId);
            if (provider == null) return false;

            var completed = await GetStoredValueAsync(provider.GetCompletionKey());
            // A missing, empty or non-boolean value reads as false. Only "true" in any letter case
            // counts as completed.
            return bool.TryParse(completed, out var result) && result;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Check if tutorials are globally disabled
    /// </summary>
    public async Task<bool> AreTutorialsDisabledAsync()
    {
        try
        {
            var disabled = await GetStoredValueAsync(TutorialsDisabledKey);
            return bool.TryParse(disabled, out var result) && result;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Check if any tutorial should be shown (not completed and not disabled)
    /// </summary>
    public async Task<bool> ShouldShowTutorialAsync(string tutorialId = "main")
    {
        // The global switch is checked first. Completion is only read while tutorials are enabled.
        if (await AreTutorialsDisabledAsync()) return false;
        if (await HasCompletedTutorialAsync(tutorialId)) return false;
        return true;
    }

    /// <summary>
    /// Disable all tutorials globally
    /// </summary>
    public async Task DisableAllTutorialsAsync()
    {
        try
        {
            await SetStoredValueAsync(TutorialsDisabledKey, "true");
        }
        catch
        {
            // Ignore storage errors
        }
    }

    /// <summary>
    /// Re-enable all tutorials globally
    /// </summary>
    public async Task EnableAllTutorialsAsync()
    {
        try
        {
            // Re-enable tutorials globally
            RemoveStoredValue(TutorialsDisabledKey);
        }
        catch
        {
            // Ignore storage errors
        }
    }

    /// <summary>
    /// Start a tutorial (optionally regardless of the disabled state)
    /// </summary>
    public async Task StartTutorialAsync(string tutorialId = "main", bool ignoreDisabledState = false)
    {
        // Only check if tutorials are disabled for automatic tutorials, not manual ones
        if (!ignoreDisabledState && await AreTutorialsDisabledAsync())
            return;
            
        // Load tutorial steps for the specified tutorial
        LoadTutorialSteps(tutorialId);
        
        // IsActive becomes true even when Steps is empty. In that case no step is saved and no
        // event fires.
        IsActive = true;
        CurrentStep = Steps.FirstOrDefault();
        
        if (CurrentStep != null)
        {
            // The step is saved before the events, so stored progress already matches CurrentStep
            // when handlers run.
            await SaveCurrentStepAsync();
            OnTutorialStarted?.Invoke();
            OnStepChanged?.Invoke(CurrentStep);
        }
    }

    /// <summary>
    /// Cancel any active tutorial, then start the given one
    /// </summary>
    public async Task SafeStartTutorialAsync(string tutorialId = "main", bool ignoreDisabledState = false)
    {
        // Cancel any existing tutorial first to ensure clean state
        if (IsActive)
        {
            // Cancelling writes no completion flag, so the interrupted tour still counts as
            // unfinished.
            await CancelTutorialAsync();
        }
        
        // Start the new tutorial
        await StartTutorialAsync(tutorialId, ignoreDisabledState);
    }

    /// <summary>
    /// Cancel the current tutorial without marking it as completed
    /// </summary>
    public async Task CancelTutorialAsync()
    {
        if (!IsActive)
            return;

        // Clearing CurrentProvider means a later SkipTutorialAsync goes straight to
        // CompleteTutorialAsync, which then returns early because IsActive is false.
        IsActive = false;
        CurrentStep = null;
        CurrentTutorialId = null;
        CurrentProvider = null;

        // Clear the current step but don't mark as completed
        try
        {
            RemoveStoredValue(TutorialStepKey);
        }
        catch
        {
            // Ignore storage errors
        }

        // The completion event is reused so the UI hides the tour. Listeners cannot tell a cancel
        // from a completion through this event alone.
        OnTutorialCompleted?.Invoke(); // Notify that tutorial state changed (for UI updates)
    }

    public async Task NextStepAsync()
    {
        if (CurrentStep == null) return;

        // IndexOf compares references. CurrentStep is always taken from Steps, so it is found.
        // Next on the last step completes the tour instead of moving.
        var currentIndex = Steps.IndexOf(CurrentStep);
        if (currentIndex < Steps.Count - 1)
        {
            CurrentStep = Steps[currentIndex + 1];
            await SaveCurrentStepAsync();
            OnStepChanged?.Invoke(CurrentStep);
        }
        else
        {
            await CompleteTutorialAsync();
        }
    }

    public async Task PreviousStepAsync()
    {
        if (CurrentStep == null) return;

        var currentIndex = Steps.IndexOf(CurrentStep);
        // Previous on the first step does nothing.
        if (currentIndex > 0)
        {
            CurrentStep = Steps[currentIndex - 1];
            await SaveCurrentStepAsync();
            OnStepChanged?.Invoke(CurrentStep);
        }
    }

    /// <summary>
    /// Skip jumps to the provider's final step instead of ending. The tour ends here only when no
    /// step in Steps has that id.
    /// </summary>
    public async Task SkipTutorialAsync()
    {
        // Instead of completely skipping, go to the final step
        if (CurrentProvider != null)
        {
            var finalStepId = CurrentProvider.GetFinalStepId();
            var finalStep = Steps.FirstOrDefault(s => s.Id == finalStepId);
            if (finalStep != null)
            {
                CurrentStep = finalStep;
                await SaveCurrentStepAsync();
                OnStepChanged?.Invoke(CurrentStep);
                return;
            }
        }

        // Fallback: if final step not found, complete normally
        await CompleteTutorialAsync();
    }

    public async Task CompleteTutorialAsync()
    {
        // Returns early when no tour is active, so the navigation handler and a final Next cannot
        // both write completion.
        if (!IsActive)
            return;

        IsActive = false;
        CurrentStep = null;

        try
        {
            // Mark current tutorial as completed
            if (CurrentProvider != null)
            {
                // The completion flag is written only for the running provider. CurrentProvider
                // and CurrentTutorialId stay set after completion.
                await SetStoredValueAsync(CurrentProvider.GetCompletionKey(), "true");
            }
            RemoveStoredValue(TutorialStepKey);
        }
        catch
        {
            // Ignore storage errors
        }

        OnTutorialCompleted?.Invoke();
    }

    /// <summary>
    /// Clears the stored state only. It raises no event and leaves Steps and CurrentProvider
    /// loaded.
    /// </summary>
    public async Task ResetTutorialAsync(string tutorialId = "main")
    {
        try
        {
            var provider = _tutorialRegistry.GetProvider(tutorialId);
            if (provider != null)
            {
                RemoveStoredValue(provider.GetCompletionKey());
            }
            RemoveStoredValue(TutorialStepKey);
        }
        catch
        {
            // Ignore storage errors
        }

        IsActive = false;
        CurrentStep = null;
    }

    public async Task ResumeTutorialAsync()
    {
        try
        {
            // The stored id is matched against the Steps currently loaded. A missing or unmatched
            // id starts the "main" tour from its first step, subject to the global disable.
            var stepId = await GetStoredValueAsync(TutorialStepKey);
            if (!string.IsNullOrEmpty(stepId))
            {
                CurrentStep = Steps.FirstOrDefault(s => s.Id == stepId);
                if (CurrentStep != null)
                {
                    // The step is already stored, so it is not saved again.
                    IsActive = true;
                    OnTutorialStarted?.Invoke();
                    OnStepChanged?.Invoke(CurrentStep);
                }
                else
                {
                    await StartTutorialAsync();
                }
            }
            else
            {
                await StartTutorialAsync();
            }
        }
        catch
        {
            // Any failure while resuming also starts the "main" tour.
            await StartTutorialAsync();
        }
    }

    private async Task SaveCurrentStepAsync()
    {
        if (CurrentStep != null)
        {
            try
            {
                await SetStoredValueAsync(TutorialStepKey, CurrentStep.Id);
            }
            catch
            {
                // Ignore storage errors
            }
        }
    }

    /// <summary>
    /// Get a specific step by ID
    /// </summary>
    public TutorialStep? GetStep(string stepId)
    {
        return Steps.FirstOrDefault(s => s.Id == stepId);
    }

    /// <summary>
    /// Get current step index
    /// </summary>
    public int GetCurrentStepIndex()
    {
        if (CurrentStep == null) return -1;
        return Steps.IndexOf(CurrentStep);
    }

    /// <summary>
    /// Get total number of steps
    /// </summary>
    public int GetTotalSteps()
    {
        return Steps.Count;
    }

    /// <summary>
    /// Get all available tutorials
    /// </summary>
    public IEnumerable<ITutorialContentProvider> GetAvailableTutorials()
    {
        return _tutorialRegistry.GetAllProviders();
    }

    /// <summary>
    /// Check if a specific tutorial is available
    /// </summary>
    public bool IsTutorialAvailable(string tutorialId)
    {
        return _tutorialRegistry.HasProvider(tutorialId);
    }
    
    /// <summary>
    /// Handle location change messages for navigation-safe tutorial management
    /// </summary>
    private void OnLocationChanged(object recipient, LocationChangedMessage message)
    {
        // The first message only records the location, so the initial page load never ends a tour.
        var currentLocation = message.Value.Location;
        
        // Initialize last location on first navigation
        if (_lastNavigationLocation == null)
        {
            _lastNavigationLocation = currentLocation;
            return;
        }
        
        // If tutorial is active and we're navigating away, complete tutorial
        if (IsActive && _lastNavigationLocation != currentLocation)
        {
            // Completion is not awaited; the handler returns before storage is written. Leaving
            // the page marks the tour completed, not cancelled.
            _ = Task.Run(async () =>
            {
                await CompleteTutorialAsync();
            });
        }
        
        _lastNavigationLocation = currentLocation;
    }
    
    /// <summary>
    /// Cleanup resources when service is disposed
    /// </summary>
    public void Dispose()
    {
        // Stops the messenger delivering location changes to this instance.
        WeakReferenceMessenger.Default.Unregister<LocationChangedMessage>(this);
    }
}

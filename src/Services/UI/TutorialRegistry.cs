using System.Collections.Generic;

namespace LorraTix.Services.UI;

/// <summary>
/// Registry for managing multiple tutorial services
/// </summary>
public class TutorialRegistry
{
    /// <summary>
    /// Keyed by each provider's TutorialId. A later registration with the same id replaces the
    /// earlier one without error.
    /// </summary>
    private readonly Dictionary<string, ITutorialContentProvider> _providers = new();

    /// <summary>
    /// TutorialService falls back to the "main" provider when it is given an unknown id, so
    /// MainTutorialService must stay registered here.
    /// </summary>
    public TutorialRegistry()
    {
        // Register all available tutorials
        RegisterProvider(new MainTutorialService());
        RegisterProvider(new WorkpackTutorialService());
        RegisterProvider(new ChecksheetTutorialService());
        RegisterProvider(new ProtectionTypeTutorialService());
    }

    /// <summary>
    /// Register a tutorial provider
    /// </summary>
    public void RegisterProvider(ITutorialContentProvider provider)
    {
        _providers[provider.TutorialId] = provider;
    }

    /// <summary>
    /// Get a tutorial provider by ID
    /// </summary>
    public ITutorialContentProvider? GetProvider(string tutorialId)
    {
        // An unknown id gives null instead of throwing, and callers check for it.
        return _providers.TryGetValue(tutorialId, out var provider) ? provider : null;
    }

    /// <summary>
    /// Get all registered tutorial providers
    /// </summary>
    public IEnumerable<ITutorialContentProvider> GetAllProviders()
    {
        return _providers.Values;
    }

    /// <summary>
    /// Check if a tutorial exists
    /// </summary>
    public bool HasProvider(string tutorialId)
    {
        return _providers.ContainsKey(tutorialId);
    }

    /// <summary>
    /// Get all tutorial IDs
    /// </summary>
    public IEnumerable<string> GetTutorialIds()
    {
        return _providers.Keys;
    }
}

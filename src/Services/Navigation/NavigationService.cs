/*
 * Records each location that the NavigationManager reports, so GoBack can return to the page
 * before the current one. The class is marked obsolete as an error, so any reference to it fails
 * to build.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;

namespace LorraTix.Services.Navigation;

[Obsolete("This is kept in case history tracking is required", true)]
public class NavigationService
{
    protected NavigationManager NavigationManager { get; set; } = null!;
    private readonly List<string> _pages = [];

    /// <summary>
    /// Only the first call attaches the handler; later calls keep the original manager.
    /// </summary>
    public void Start(NavigationManager navigationManager)
    {
        if (NavigationManager != null)
        {
            return;
        }

        NavigationManager = navigationManager;
        NavigationManager.LocationChanged += OnLocationChanged;
    }

    protected void Stop()
    {
        NavigationManager.LocationChanged -= OnLocationChanged;
    }


    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        _pages.Add(e.Location);
    }

    public void GoBack()
    {
        if (_pages.Count <= 1)
        {
            return;
        }

        var previousPage = _pages[^2];

        // Remove.
        _pages.RemoveRange(_pages.Count - 2, 2);

        NavigationManager.NavigateTo(previousPage);
    }
}

namespace LorraTix.Services.Workpack;

/// <summary>
/// Knows every open checksheet state manager, of every window, so that all of them can be saved
/// at once when the app exits.
/// </summary>
public class AppSaveService
{
    private readonly object _lock = new();
    private readonly List<ChecksheetStateManager> _managers = new();

    public void Register(ChecksheetStateManager manager)
    {
        lock (_lock)
        {
            if (!_managers.Contains(manager))
                _managers.Add(manager);
        }
    }

    public void Unregister(ChecksheetStateManager manager)
    {
        lock (_lock)
        {
            _managers.Remove(manager);
        }
    }

    /// <summary>
    /// Writes the pending changes of every registered manager.
    /// </summary>
    public void SaveAll()
    {
        ChecksheetStateManager[] managers;
        lock (_lock)
        {
            managers = _managers.ToArray();
        }

        foreach (var manager in managers)
        {
            manager.FlushChanges();
        }
    }
}

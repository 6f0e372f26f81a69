using LorraTix.Inspection.Manager.Models.Workpack;

namespace LorraTix.Services.Workpack;

public class SignatureService
{
    /// <summary>
    /// Null until Set is called. Each Set replaces the previous inspector without locking.
    /// </summary>
    private Inspector? _inspector;
    /// <summary>
    /// Sets the globally tracked inspector.
    /// </summary>
    /// <param name="inspector"></param>
    public void Set(Inspector inspector)
    {
        _inspector = inspector;
    }
    
    /// <summary>
    /// Gets the globally tracked inspector.
    /// </summary>
    /// <returns></returns>
    public Inspector? Get()
    {
        return _inspector;
    }
}
